namespace Axiom.NN;

/// <summary>One module row in an Axiom model summary.</summary>
/// <remarks>
/// Usage:
/// <code>
/// var summary = module.Summary(ones);
/// foreach (var entry in summary.Modules)
/// {
///     Console.WriteLine($"{entry.Name}: {entry.Type}");
/// }
/// </code>
/// Produced by <see cref="ModelSummary"/>.
/// </remarks>
public sealed class ModuleSummaryEntry
{
    /// <summary>Module path such as <c>encoder.layers.0.self_attn</c>.</summary>
    public required string Name { get; init; }

    /// <summary>Concrete CLR type name.</summary>
    public required string Type { get; init; }

    /// <summary>Zero-based module nesting depth.</summary>
    public required int Depth { get; init; }

    /// <summary>Parameter scalar count owned by this module alone.</summary>
    public required long ParameterCount { get; init; }

    /// <summary>Trainable parameter scalar count owned by this module alone.</summary>
    public required long TrainableParameterCount { get; init; }

    /// <summary>Registered or directly owned buffer scalar count.</summary>
    /// <remarks>
    /// Registered buffers are not parameters: they are saved and moved with
    /// the module but excluded from parameter optimization.
    /// </remarks>
    public required long BufferCount { get; init; }

    /// <summary>Dimensions from the observed output, a tensor for leaves.</summary>
    public IReadOnlyList<long>? OutputShape { get; init; }
}
