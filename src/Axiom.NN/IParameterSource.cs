using Axiom.Core;

namespace Axiom.NN;

/// <summary>Something that holds named parameters and buffers, such as a <see cref="Module"/> tree.</summary>
public interface IParameterSource
{
    /// <summary>
    /// Every parameter with its qualified name: own entries first, then each sub-module's,
    /// prefixed with the sub-module's registration name, in registration order.
    /// </summary>
    IEnumerable<KeyValuePair<string, Parameter>> NamedParameters();

    /// <summary>Every buffer with its qualified name, in the same order as <see cref="NamedParameters"/>.</summary>
    IEnumerable<KeyValuePair<string, Tensor>> NamedBuffers();

    /// <summary>Every parameter, in the order of <see cref="NamedParameters"/>.</summary>
    IReadOnlyList<Parameter> Parameters();

    /// <summary>Every buffer, in the order of <see cref="NamedBuffers"/>.</summary>
    IReadOnlyList<Tensor> Buffers();
}
