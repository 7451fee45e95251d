/*
 * Order of folders and rooms lives in their CreatedAt timestamps, which the database keeps to the
 * microsecond (10 ticks). Between picks a value strictly inside a gap, Renormalized re-spaces a
 * whole group when no such value is left.
 */
using System;

namespace ElneRo.Services;

public static class ReorderTimestamp
{
    const long Micro = 10;
    static readonly TimeSpan Step = TimeSpan.FromSeconds(1);

    static DateTime Truncate(DateTime t) => new(t.Ticks - t.Ticks % Micro, t.Kind);

    /// <summary>
    /// A value after lower and before upper; an open end moves one step from the other bound, and
    /// null means the two are less than 2 µs apart, so no distinct stored value fits between.
    /// </summary>
    public static DateTime? Between(DateTime? lower, DateTime? upper)
    {
        if (lower is null && upper is null) return Truncate(DateTime.UtcNow);
        if (lower is null) return Truncate(upper!.Value - Step);
        if (upper is null) return Truncate(lower.Value + Step);
        if (upper.Value.Ticks - lower.Value.Ticks < 2 * Micro) return null;
        var mid = Truncate(lower.Value.AddTicks((upper.Value.Ticks - lower.Value.Ticks) / 2));
        return mid > lower.Value && mid < upper.Value ? mid : null;
    }

    /// <summary>count values one step apart, the first at start.</summary>
    public static DateTime[] Renormalized(DateTime start, int count)
    {
        var first = Truncate(start);
        var result = new DateTime[count];
        for (int i = 0; i < count; i++) result[i] = first + Step * i;
        return result;
    }
}
