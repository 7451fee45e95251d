/*
 * Database row types that SupabaseService maps, one per table, with the snake_case column names
 * its queries filter and order on. Times the server fills are kept as ISO text.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ElneRo.Models;

[Table("profiles")]
public class ProfileRow : BaseModel
{
    /// <summary>
    /// Passing true to PrimaryKey makes Postgrest include the id when inserting. Key columns
    /// declared without it, as in ProjectRow, are left out of the insert body.
    /// </summary>
    [PrimaryKey("id", true)] public string Id { get; set; } = "";
    [Column("name")] public string? Name { get; set; }
    [Column("pin_key")] public string? PinKey { get; set; }
    [Column("invite_code")] public string? InviteCode { get; set; }
    /// <summary>
    /// IsTester and IsAdmin are plain bools, so a profile row built in code starts with both set to
    /// false.
    /// </summary>
    [Column("is_tester")] public bool IsTester { get; set; }
    [Column("tester_key")] public string? TesterKey { get; set; }
    [Column("is_admin")] public bool IsAdmin { get; set; }
}

[Table("invite_codes")]
public class InviteCodeRow : BaseModel
{
    /// <summary>
    /// The invite code string itself is the key and is sent on insert, so no two rows can share a
    /// code.
    /// </summary>
    [PrimaryKey("code", true)] public string Code { get; set; } = "";
    [Column("is_active")] public bool IsActive { get; set; }
}

[Table("projects")]
public class ProjectRow : BaseModel
{
    /// <summary>
    /// Id starts as an empty string rather than null. Because this key has no insert flag, that
    /// placeholder is not part of an insert body.
    /// </summary>
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    [Column("icon")] public string? Icon { get; set; }
    [Column("color")] public string? Color { get; set; }
    [Column("project_group_id")] public string? ProjectGroupId { get; set; }
    /// <summary>
    /// CreatedAt and DeletedAt are plain strings, so any comparison or sort on them is by text
    /// unless a caller parses them first.
    /// </summary>
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

/// <summary>
/// ProjectGroupRow has LockedAt where the project and folder rows have DeletedAt, and it has no
/// icon column.
/// </summary>
[Table("project_groups")]
public class ProjectGroupRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    [Column("color")] public string? Color { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("locked_at")] public string? LockedAt { get; set; }
}

[Table("folders")]
public class FolderRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    /// <summary>
    /// ProjectId is nullable, so nothing in this type requires a folder to belong to a project.
    /// </summary>
    [Column("project_id")] public string? ProjectId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    [Column("icon")] public string? Icon { get; set; }
    [Column("color")] public string? Color { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

/// <summary>
/// ProjectId and FolderId are both nullable, so nothing in this type requires a room to have a
/// project, a folder or both.
/// </summary>
[Table("thread_rooms")]
public class ThreadRoomRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    [Column("project_id")] public string? ProjectId { get; set; }
    [Column("folder_id")] public string? FolderId { get; set; }
    [Column("title")] public string Title { get; set; } = "";
    [Column("pinned")] public bool Pinned { get; set; }
    [Column("favorite")] public bool Favorite { get; set; }
    /// <summary>
    /// Pinned, Favorite and IsQuickNotes are independent booleans, and nothing here stops more than
    /// one of them from being set.
    /// </summary>
    [Column("is_quick_notes")] public bool IsQuickNotes { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

[Table("memo_messages")]
public class MemoMessageRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    /// <summary>
    /// ThreadRoomId is non-nullable and defaults to an empty string, so an unset room id is written
    /// as "" and not as null.
    /// </summary>
    [Column("thread_room_id")] public string ThreadRoomId { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    [Column("checked")] public bool Checked { get; set; }
    /// <summary>
    /// SortOrder is a nullable long here but an int in SnippetRow and TagRow, so order values do
    /// not share one type across tables.
    /// </summary>
    [Column("sort_order")] public long? SortOrder { get; set; }
    [Column("has_attachment")] public bool HasAttachment { get; set; }
    /// <summary>
    /// AttachmentBytes and HasAttachment are separate columns, each set on its own.
    /// </summary>
    [Column("attachment_bytes")] public long AttachmentBytes { get; set; }
    [Column("tag_id")] public string? TagId { get; set; }
    /// <summary>
    /// TagId holds one value and TagIds is a single text column. How several ids are packed into it
    /// is left to the code that writes it.
    /// </summary>
    [Column("tag_ids")] public string? TagIds { get; set; }
    /// <summary>
    /// ParentId is nullable, so a memo without a parent is stored with NULL.
    /// </summary>
    [Column("parent_id")] public string? ParentId { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }
}

/// <summary>Tombstone the server writes when a memo row is deleted.</summary>
[Table("deleted_memos")]
public class DeletedMemoRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

[Table("timer_states")]
public class TimerStateRow : BaseModel
{
    /// <summary>
    /// The key is user_id and it is sent on insert, so the table holds at most one timer row per
    /// user.
    /// </summary>
    [PrimaryKey("user_id", true)] public string UserId { get; set; } = "";
    [Column("total_seconds")] public double TotalSeconds { get; set; }
    /// <summary>
    /// EndEpoch is nullable, so a timer row can carry no end value, while TotalSeconds and
    /// RemainingSeconds are always numbers.
    /// </summary>
    [Column("end_epoch")] public long? EndEpoch { get; set; }
    [Column("remaining_seconds")] public double RemainingSeconds { get; set; }
    [Column("paused")] public bool Paused { get; set; }
    [Column("done")] public bool Done { get; set; }
    [Column("device_id")] public string? DeviceId { get; set; }
    /// <summary>
    /// UpdatedAt is a DateTime, unlike the ISO-text timestamps of the other rows, so this column is
    /// parsed into a date when read.
    /// </summary>
    [Column("updated_at")] public DateTime UpdatedAt { get; set; }
}

[Table("snippets")]
public class SnippetRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    [Column("shortcut")] public string Shortcut { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    [Column("sort_order")] public int SortOrder { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
}

[Table("tags")]
public class TagRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string? UserId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    [Column("color")] public string Color { get; set; } = "";
    [Column("sort_order")] public int SortOrder { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
}

[Table("notepad_contents")]
public class NotepadContentRow : BaseModel
{
    /// <summary>
    /// RoomId is the key and is sent on insert, so each room has at most one notepad row. Content
    /// itself may be null.
    /// </summary>
    [PrimaryKey("room_id", true)] public string RoomId { get; set; } = "";
    [Column("content")] public string? Content { get; set; }
}

/// <summary>Results of the admin RPC functions, read with System.Text.Json.</summary>
public class AdminStats
{
    /// <summary>
    /// These classes have no base class and no Postgrest attributes. JsonPropertyName binds the
    /// snake_case keys, and a key missing from the reply leaves its property at 0 or its initial
    /// value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("total_users")] public long TotalUsers { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("total_memos")] public long TotalMemos { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("total_storage_bytes")] public long TotalStorageBytes { get; set; }
}

public class AdminGrowthStats
{
    [System.Text.Json.Serialization.JsonPropertyName("new_users_7d")] public long NewUsers7d { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("new_memos_7d")] public long NewMemos7d { get; set; }
}

/// <summary>
/// ActiveUser keeps LastActiveAt as text like the row timestamps. UserId is its only non-nullable
/// string and defaults to empty.
/// </summary>
public class ActiveUser
{
    [System.Text.Json.Serialization.JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string? Name { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("last_active_at")] public string? LastActiveAt { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("memo_count")] public long MemoCount { get; set; }
}
