/*
 * Checks that ReorderTimestamp picks a time between two neighbours, or beyond an open end, that
 * still sorts correctly once stored at microsecond precision, and that it re-spaces a group when
 * no such time is left.
 */
using ElneRo.Services;
using Xunit;

namespace ElneRo.Tests;

public class ReorderTimestampTests
{
    private static readonly DateTime T = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ANewPlaceFallsStrictlyBetweenItsNeighboursOnStoredMicroseconds()
    {
        var mid = ReorderTimestamp.Between(T, T.AddSeconds(1))!.Value;
        Assert.True(mid > T && mid < T.AddSeconds(1));
        // One tick is 100 ns, so a multiple of ten ticks is a whole microsecond.
        Assert.Equal(0, mid.Ticks % 10);
        Assert.True(ReorderTimestamp.Between(null, T) < T);
        Assert.True(ReorderTimestamp.Between(T, null) > T);
        // 1 µs apart: no stored value is left between them, so the caller re-spaces the group.
        Assert.Null(ReorderTimestamp.Between(T, T.AddTicks(10)));
    }

    [Fact]
    public void ReSpacedGroupsKeepTheirOrderFromTheFirstValue()
    {
        var spaced = ReorderTimestamp.Renormalized(T.AddTicks(3), 3);
        // The first value starts 3 ticks past T; those sub-microsecond ticks are dropped, so the
        // group starts exactly at T.
        Assert.Equal(T, spaced[0]);
        Assert.True(spaced[0] < spaced[1] && spaced[1] < spaced[2]);
    }
}
