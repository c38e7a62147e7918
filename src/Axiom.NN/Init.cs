using Axiom.Core;

namespace Axiom.NN;

/// <summary>The built-in parameter initializers.</summary>
public static class Init
{
    /// <summary>Gets the initializer that fills with zeros.</summary>
    public static IInitializer Zeros { get; } = new Initializer((_, _) => 0d);

    /// <summary>Gets the initializer that fills with ones.</summary>
    public static IInitializer Ones { get; } = new Initializer((_, _) => 1d);

    /// <summary>Draws each element from a normal distribution.</summary>
    /// <param name="mean">The mean.</param>
    /// <param name="std">The standard deviation; non-negative.</param>
    public static IInitializer Normal(double mean = 0d, double std = 1d)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(std);
        return new Initializer((random, _) => random.NextNormal(mean, std));
    }

    /// <summary>
    /// Draws each element uniformly from <c>[-bound, bound)</c> with <c>bound = gain · sqrt(3 / fan)</c>.
    /// A dense weight is laid out <c>[in, out, …]</c>: fan-in is <c>shape[0]</c> and fan-out
    /// <c>shape[1]</c>, each times the product of the dimensions after the second.
    /// </summary>
    /// <param name="gain">The gain; NaN for the LeCun gain 1.</param>
    /// <param name="fanMode">Whether the fan is the input or the output fan.</param>
    public static IInitializer KaimingUniform(double gain = double.NaN, FanMode fanMode = FanMode.FanIn) =>
        new Initializer((random, shape) =>
        {
            if (shape.Length < 2)
            {
                throw new ArgumentException(
                    $"Kaiming initialization requires a shape of rank at least 2, got rank {shape.Length}.", nameof(shape));
            }

            long fan = shape[fanMode == FanMode.FanIn ? 0 : 1] * shape[2..].Aggregate(1L, (product, dim) => product * dim);
            double bound = (double.IsNaN(gain) ? 1d : gain) * Math.Sqrt(3d / fan);
            return random.NextUniform(-bound, bound);
        });

    /// <summary>An initializer that draws every element from <c>draw(random, shape)</c>.</summary>
    private sealed class Initializer(Func<RandomState, long[], double> draw) : IInitializer
    {
        /// <inheritdoc />
        public Tensor Initialize(ReadOnlySpan<long> shape, Dtype dtype, Device? device, RandomState? random)
        {
            ArgumentNullException.ThrowIfNull(dtype);
            long[] dims = shape.ToArray();
            RandomState state = random ?? RandomState.Default;
            var values = new double[Tensor.ElementCount(dims)];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = draw(state, dims);
            }

            return new Tensor(values, dims, dtype);
        }
    }
}
