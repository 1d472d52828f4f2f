using Dalvidex.Core;

namespace Dalvidex.Tests.Core;

public class BoundedHistoryTests
{
    [Fact]
    public void Snapshot_KeepsTheFirstAndTheLatestEntriesAndCountsEveryAdd()
    {
        var history = new BoundedHistory<int>(2, 3);
        for (var value = 1; value <= 10; value++)
            history.Add(value);

        var snapshot = history.Snapshot();
        history.Add(11);

        Assert.Equal([1, 2, 8, 9, 10], snapshot);
        Assert.Equal(11, history.TotalCount);
        history.Clear();
        Assert.Equal((0L, 0), (history.TotalCount, history.Snapshot().Count));
    }
}
