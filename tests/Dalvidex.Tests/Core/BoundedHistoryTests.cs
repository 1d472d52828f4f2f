using Dalvidex.Core;

namespace Dalvidex.Tests.Core;

public class BoundedHistoryTests
{
    [Theory]
    [InlineData(2, 3, 10, new[] { 1, 2, 8, 9, 10 })]
    [InlineData(2, 3, 4, new[] { 1, 2, 3, 4 })]
    [InlineData(0, 3, 10, new[] { 8, 9, 10 })]
    public void Snapshot_KeepsTheFirstAndTheLatestEntriesAndCountsEveryAdd(
        int first, int recent, int added, int[] kept)
    {
        var history = first == 0 ? new BoundedHistory<int>(recent) : new BoundedHistory<int>(first, recent);
        for (var value = 1; value <= added; value++)
            history.Add(value);

        var snapshot = history.Snapshot();
        history.Add(added + 1);

        Assert.Equal(kept, snapshot);
        Assert.Equal(added + 1, history.TotalCount);
        history.Clear();
        Assert.Equal((0L, 0), (history.TotalCount, history.Snapshot().Count));
    }
}
