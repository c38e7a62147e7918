using Axiom.Core;

namespace Axiom.NN;

/// <summary>Specifies whether variance-scaling initializers calculate fan from inputs or outputs.</summary>
public enum FanMode
{
    /// <summary>Uses input fan.</summary>
    FanIn,

    /// <summary>Uses output fan.</summary>
    FanOut,
}

/// <summary>Initializes a parameter tensor from a shape.</summary>
public interface IInitializer
{
    /// <summary>Creates an initialized tensor.</summary>
    /// <param name="shape">The tensor shape.</param>
    /// <param name="dtype">The tensor element type.</param>
    /// <param name="device">The device the tensor is created on.</param>
    /// <param name="random">The optional random state used by stochastic initializers.</param>
    /// <returns>The initialized tensor.</returns>
    Tensor Initialize(ReadOnlySpan<long> shape, Dtype dtype, Device? device, RandomState? random);
}
