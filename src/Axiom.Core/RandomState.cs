namespace Axiom.Core;

/// <summary>A seeded stream of random draws.</summary>
public sealed class RandomState
{
    private static readonly RandomState Global = new(Random.Shared.NextInt64());
    private readonly Random random;

    /// <summary>Initializes a new instance of the <see cref="RandomState"/> class.</summary>
    /// <param name="seed">The seed: the same seed gives the same draws.</param>
    public RandomState(long seed) => random = new Random(unchecked((int)seed ^ (int)(seed >> 32)));

    /// <summary>Gets the innermost <see cref="RandomStateScope"/>'s stream, else the process-wide stream.</summary>
    public static RandomState Default => RandomStateScope.Current?.State ?? Global;

    /// <summary>Draws a uniform value in <c>[low, high)</c>.</summary>
    /// <param name="low">The inclusive lower bound.</param>
    /// <param name="high">The exclusive upper bound.</param>
    public double NextUniform(double low, double high)
    {
        lock (random)
        {
            return low + (random.NextDouble() * (high - low));
        }
    }

    /// <summary>Returns the numbers <c>0 .. n-1</c> in a random order.</summary>
    /// <param name="n">How many numbers.</param>
    public int[] Permutation(int n)
    {
        int[] order = Enumerable.Range(0, n).ToArray();
        lock (random)
        {
            random.Shuffle(order);
        }

        return order;
    }

    /// <summary>Draws a normal value (Box-Muller).</summary>
    internal double NextNormal(double mean, double std)
    {
        double u1 = 1d - NextUniform(0d, 1d);
        double u2 = NextUniform(0d, 1d);
        return mean + (std * Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2d * Math.PI * u2));
    }
}
