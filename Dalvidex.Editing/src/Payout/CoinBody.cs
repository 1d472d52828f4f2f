namespace Dalvidex.Editing.Payout;

/// <summary>One coin of a <see cref="CoinPile"/>: where its centre is, in the pile's box, and how it moves.</summary>
public sealed class CoinBody
{
    internal CoinBody(double x, double y)
    {
        X = x;
        Y = y;
    }

    /// <summary>The centre's distance from the box's left edge.</summary>
    public double X { get; internal set; }

    /// <summary>The centre's distance from the box's top edge.</summary>
    public double Y { get; internal set; }

    internal double VelocityX { get; set; }

    internal double VelocityY { get; set; }

    /// <summary>How long the coin has been moving slower than the pile's rest speed.</summary>
    internal double SlowFor { get; set; }

    /// <summary>A coin at rest no longer moves; others land on it.</summary>
    internal bool AtRest { get; set; }
}
