/*
 * Replacement for the outside Supabase client library: the Postgrest query builder. A query becomes
 * a PostgREST-style request on /rest/v1/{table} (filters as col=op.value, order, limit, offset,
 * select), and rows are (de)serialised with Newtonsoft.Json through their [Column] names.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest
{
    public class QueryOptions
    {
        public enum DuplicateResolutionType { MergeDuplicates, IgnoreDuplicates }
        public DuplicateResolutionType DuplicateResolution { get; set; }
    }

    public static class Constants
    {
        public enum Operator { Equals, GreaterThan, LessThanOrEqual, In, Is }
        public enum Ordering { Ascending, Descending }

        internal static string Code(Operator op) => op switch
        {
            Operator.Equals => "eq",
            Operator.GreaterThan => "gt",
            Operator.LessThanOrEqual => "lte",
            Operator.In => "in",
            _ => "is",
        };
    }

    public class PostgrestException(string message, int statusCode) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    /// <summary>Maps row properties to their [Column]/[PrimaryKey] names and skips the rest.</summary>
    public class ColumnContractResolver : DefaultContractResolver
    {
        public static readonly ColumnContractResolver Instance = new();

        internal static string? ColumnName(MemberInfo m) =>
            m.GetCustomAttribute<ColumnAttribute>()?.ColumnName ?? m.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName;

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            var name = ColumnName(member);
            if (name == null) p.Ignored = true;
            else p.PropertyName = name;
            return p;
        }

        internal static JsonSerializerSettings Settings(NullValueHandling nulls = NullValueHandling.Include) =>
            new() { ContractResolver = Instance, NullValueHandling = nulls };
    }

    public class Table<TModel> where TModel : BaseModel, new()
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly Action<HttpRequestMessage> _headers;
        private readonly List<string> _query = new();
        private readonly List<string> _orders = new();
        private readonly JObject _set = new();

        internal Table(HttpClient http, string baseUrl, Action<HttpRequestMessage> headers)
        {
            _http = http;
            _baseUrl = baseUrl;
            _headers = headers;
        }

        private static string TableName =>
            typeof(TModel).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(TModel).Name.ToLowerInvariant();

        private static string Value(object? value) => value switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            System.Collections.IEnumerable list when value is not string =>
                "(" + string.Join(",", list.Cast<object?>().Select(v => "\"" + Convert.ToString(v)!.Replace("\"", "\\\"") + "\"")) + ")",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString()!,
        };

        private Table<TModel> Add(string column, string expr)
        {
            _query.Add(Uri.EscapeDataString(column) + "=" + Uri.EscapeDataString(expr));
            return this;
        }

        public Table<TModel> Select(string columns)
        {
            _query.Add("select=" + Uri.EscapeDataString(columns));
            return this;
        }

        public Table<TModel> Filter<TValue>(string column, Constants.Operator op, TValue value) =>
            Add(column, Constants.Code(op) + "." + Value(value));

        public Table<TModel> Not(string column, Constants.Operator op, string value) =>
            Add(column, "not." + Constants.Code(op) + "." + Value(value));

        public Table<TModel> Order(string column, Constants.Ordering ordering)
        {
            _orders.Add(column + (ordering == Constants.Ordering.Ascending ? ".asc" : ".desc"));
            return this;
        }

        public Table<TModel> Limit(int limit)
        {
            _query.Add("limit=" + limit);
            return this;
        }

        public Table<TModel> Range(int from, int to)
        {
            _query.Add("offset=" + from);
            _query.Add("limit=" + (to - from + 1));
            return this;
        }

        public Table<TModel> Set(Expression<Func<TModel, object>> column, object? value)
        {
            Expression body = column.Body;
            while (body is UnaryExpression u) body = u.Operand;
            var member = ((MemberExpression)body).Member;
            var name = ColumnContractResolver.ColumnName(member)
                ?? throw new ArgumentException($"{member.Name} has no column");
            _set[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return this;
        }

        public Task<ModeledResponse<TModel>> Get() => Send(HttpMethod.Get, null, null);

        /// <summary>Exactly one row; no row or several rows throw, as a PostgREST object read does.</summary>
        public async Task<TModel?> Single()
        {
            var models = (await Get()).Models;
            if (models.Count != 1)
                throw new PostgrestException($"JSON object requested, multiple (or no) rows returned ({models.Count})", 406);
            return models[0];
        }

        public Task<ModeledResponse<TModel>> Insert(TModel model) =>
            Send(HttpMethod.Post, Body(model), "return=representation");

        public Task<ModeledResponse<TModel>> Upsert(TModel model, QueryOptions? options = null) =>
            Send(HttpMethod.Post, Body(model), "return=representation,resolution=" +
                (options?.DuplicateResolution == QueryOptions.DuplicateResolutionType.IgnoreDuplicates ? "ignore-duplicates" : "merge-duplicates"));

        public Task<ModeledResponse<TModel>> Update() =>
            Send(HttpMethod.Patch, _set.ToString(Formatting.None), "return=representation");

        public async Task Delete() => await Send(HttpMethod.Delete, null, null);

        /// <summary>Null columns and a primary key the server assigns are left out, so defaults apply.</summary>
        private static string Body(TModel model)
        {
            var o = JObject.FromObject(model, JsonSerializer.Create(ColumnContractResolver.Settings(NullValueHandling.Ignore)));
            foreach (var p in typeof(TModel).GetProperties())
                if (p.GetCustomAttribute<PrimaryKeyAttribute>() is { ShouldInsert: false } pk)
                    o.Remove(pk.ColumnName);
            return o.ToString(Formatting.None);
        }

        private async Task<ModeledResponse<TModel>> Send(HttpMethod method, string? body, string? prefer)
        {
            var query = new List<string>(_query);
            if (_orders.Count > 0) query.Add("order=" + Uri.EscapeDataString(string.Join(",", _orders)));
            var url = $"{_baseUrl}/{TableName}" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            using var req = new HttpRequestMessage(method, url);
            _headers(req);
            if (prefer != null) req.Headers.Add("Prefer", prefer);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new PostgrestException(text, (int)resp.StatusCode);
            var models = string.IsNullOrWhiteSpace(text)
                ? new List<TModel>()
                : JsonConvert.DeserializeObject<List<TModel>>(text, ColumnContractResolver.Settings()) ?? new();
            return new ModeledResponse<TModel> { Models = models, Content = text };
        }
    }
}

namespace Supabase.Postgrest.Models
{
    /// <summary>
    /// Empty in this stub, unlike the library's BaseModel, which also offers members of its own
    /// such as a primary-key lookup and Update and Delete calls on the row.
    /// </summary>
    public abstract class BaseModel { }
}

namespace Supabase.Postgrest.Responses
{
    /// <summary>
    /// This stub carries only Models and the raw Content, unlike the library's response, which also
    /// gives the first row as Model and the HTTP response message.
    /// </summary>
    public class ModeledResponse<TModel>
    {
        public List<TModel> Models { get; init; } = new();
        public string? Content { get; init; }
    }
}

namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute(string columnName) : Attribute
    {
        public string ColumnName { get; } = columnName;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute(string columnName, bool shouldInsert = false) : Attribute
    {
        public string ColumnName { get; } = columnName;
        public bool ShouldInsert { get; } = shouldInsert;
    }
}
