/*
 * A heap of coins falling into a box under gravity. Dropped coins enter above the box's top
 * centre, a little to either side of it (drawn from a seeded generator, so a pile with the same
 * seed falls the same way every run), one above another, and fall in turn. Each step moves every
 * coin still in motion, then pushes coins out of the walls, the floor and each other, taking away
 * the speed that carried them in. A coin that stays slow long enough comes to rest and stays put;
 * the pile is settled when every coin rests. The box holds as many coins as fit its width and
 * height in whole coins; drops beyond that are not added.
 */
namespace Dalvidex.Editing.Payout;

/// <summary>The coins of a payout tray: where each falls and comes to rest in the tray's box.</summary>
public sealed class CoinPile
{
    /// <summary>The coin size used when the layout gives none, in layout points.</summary>
    public const double DefaultCoinDiameter = 24;

    private const double Gravity = 1800;
    private const double Step = 1.0 / 240;
    private const double LongestAdvance = 0.1;
    private const double Bounce = 0.25;
    private const double Friction = 0.85;
    private const double RestSpeed = 20;
    private const double RestAfter = 0.3;

    private readonly List<CoinBody> _coins = [];
    private readonly Random _random;
    private double _width;
    private double _height;

    public CoinPile(double width, double height, double coinDiameter, int seed)
    {
        _random = new Random(seed);
        Resize(width, height, coinDiameter);
    }

    public IReadOnlyList<CoinBody> Coins => _coins;

    /// <summary>The diameter every coin is drawn and stacked at.</summary>
    public double CoinDiameter { get; private set; }

    /// <summary>True when no coin is moving, an empty pile included.</summary>
    public bool IsSettled => _coins.All(coin => coin.AtRest);

    private int Capacity => Math.Max(1, (int)(_width / CoinDiameter) * (int)(_height / CoinDiameter));

    /// <summary>Start <paramref name="count"/> coins falling into the box.</summary>
    public void Drop(int count)
    {
        var radius = CoinDiameter / 2;
        var spread = Math.Max(0, _width / 2 - radius) * 0.3;
        var above = _coins.Count(coin => coin.Y < radius);
        for (var added = 0; added < count && _coins.Count < Capacity; added++, above++)
        {
            var x = _width / 2 + (_random.NextDouble() * 2 - 1) * spread;
            _coins.Add(new CoinBody(x, -radius - above * CoinDiameter * 1.1));
        }
    }

    /// <summary>Move the pile on by <paramref name="elapsedSeconds"/>; the number of coins that moved.</summary>
    public int Advance(double elapsedSeconds)
    {
        var moving = _coins.Count(coin => !coin.AtRest);
        if (elapsedSeconds <= 0 || moving == 0)
        {
            return 0;
        }

        // A long stall (a paused window) is taken as one short moment, so the heap never jumps.
        for (var left = Math.Min(elapsedSeconds, LongestAdvance); left > 0; left -= Step)
        {
            StepOnce(Math.Min(Step, left));
        }

        return moving;
    }

    /// <summary>Take every coin out while the pile is settled; false, leaving the coins, while any is still moving.</summary>
    public bool TryClear()
    {
        if (!IsSettled)
        {
            return false;
        }

        _coins.Clear();
        return true;
    }

    /// <summary>Empty the pile whatever it is doing.</summary>
    public void Reset() => _coins.Clear();

    /// <summary>
    /// Fit the pile to a new box and coin size (0 for <see cref="DefaultCoinDiameter"/>, never more
    /// than the box); coins already there fall again to the new floor.
    /// </summary>
    public void Resize(double width, double height, double coinDiameter)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        CoinDiameter = Math.Min(coinDiameter > 0 ? coinDiameter : DefaultCoinDiameter, Math.Min(_width, _height));
        foreach (var coin in _coins)
        {
            coin.AtRest = false;
            coin.SlowFor = 0;
        }
    }

    private void StepOnce(double dt)
    {
        var radius = CoinDiameter / 2;
        foreach (var coin in _coins.Where(coin => !coin.AtRest))
        {
            coin.VelocityY += Gravity * dt;
            coin.X += coin.VelocityX * dt;
            coin.Y += coin.VelocityY * dt;
        }

        for (var i = 0; i < _coins.Count; i++)
        {
            for (var j = i + 1; j < _coins.Count; j++)
            {
                Separate(_coins[i], _coins[j]);
            }
        }

        foreach (var coin in _coins.Where(coin => !coin.AtRest))
        {
            if (coin.X < radius || coin.X > _width - radius)
            {
                coin.X = Math.Clamp(coin.X, radius, Math.Max(radius, _width - radius));
                coin.VelocityX = -coin.VelocityX * Bounce;
            }

            if (coin.Y > _height - radius)
            {
                coin.Y = _height - radius;
                coin.VelocityY = -coin.VelocityY * Bounce;
                coin.VelocityX *= Friction;
            }

            var slow = Math.Sqrt(coin.VelocityX * coin.VelocityX + coin.VelocityY * coin.VelocityY) < RestSpeed;
            coin.SlowFor = slow ? coin.SlowFor + dt : 0;
            if (coin.SlowFor >= RestAfter)
            {
                coin.AtRest = true;
                coin.VelocityX = coin.VelocityY = 0;
            }
        }
    }

    /// <summary>
    /// Push two overlapping coins apart along the line between their centres - only the moving one
    /// when the other rests - and take away the speed that closes them.
    /// </summary>
    private void Separate(CoinBody a, CoinBody b)
    {
        if (a.AtRest && b.AtRest)
        {
            return;
        }

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        if (distance >= CoinDiameter)
        {
            return;
        }

        if (distance == 0)
        {
            // Coins on the very same spot part sideways, one way or the other.
            dx = _random.Next(2) == 0 ? -1 : 1;
            dy = 0;
            distance = 1;
        }

        var nx = dx / distance;
        var ny = dy / distance;
        var overlap = CoinDiameter - distance;
        var shareA = a.AtRest ? 0 : b.AtRest ? 1 : 0.5;
        a.X -= nx * overlap * shareA;
        a.Y -= ny * overlap * shareA;
        b.X += nx * overlap * (1 - shareA);
        b.Y += ny * overlap * (1 - shareA);

        var closing = (b.VelocityX - a.VelocityX) * nx + (b.VelocityY - a.VelocityY) * ny;
        if (closing < 0)
        {
            a.VelocityX += nx * closing * shareA;
            a.VelocityY += ny * closing * shareA;
            b.VelocityX -= nx * closing * (1 - shareA);
            b.VelocityY -= ny * closing * (1 - shareA);
        }
    }
}
