namespace Axiom.NN;

/// <summary>
/// A module architecture as data: the module's type name, its constructor arguments, and the
/// specs of its sub-modules. Built by <see cref="ModuleRegistry.Describe"/>, turned back into a
/// module by <see cref="ModuleRegistry.Build"/>; weights travel separately.
/// </summary>
/// <param name="Type">The registered type name, such as <c>Linear</c>.</param>
/// <param name="Arguments">
/// The constructor arguments by parameter name: <see langword="bool"/>, <see langword="string"/>,
/// <see langword="long"/>, <see langword="int"/>, <see langword="double"/> or <c>long[]</c> values.
/// </param>
/// <param name="Children">The sub-module specs with their registration names, in registration order.</param>
public sealed record ModuleSpec(
    string Type,
    IReadOnlyDictionary<string, object> Arguments,
    IReadOnlyList<KeyValuePair<string, ModuleSpec>> Children);
