using System.Globalization;
using System.Text;

namespace Axiom.NN;

/// <summary>
/// A textual shape, parameter, and buffer summary for an Axiom module tree.
/// </summary>
/// <remarks>
/// Usage:
/// <code>
/// Console.WriteLine(module.Summary(exampleInput).Format());
/// </code>
/// Shapes print as <c>[a, b]</c>, or <c>-</c> where none is known. A summary is
/// diagnostic metadata and performs no model computation: shapes come from
/// <see cref="Module.OutputShape"/> in <see cref="Module.Summary(Shape, string?)"/>.
/// </remarks>
public sealed class ModelSummary
{
    /// <summary>Root module name.</summary>
    public required string Name { get; init; }

    /// <summary>Modules and registered public leaves in depth-first order.</summary>
    public required IReadOnlyList<ModuleSummaryEntry> Modules { get; init; }

    /// <summary>Total scalar count across all module parameters.</summary>
    public required long TotalParameterCount { get; init; }

    /// <summary>Trainable scalar count across all module parameters.</summary>
    public required long TrainableParameterCount { get; init; }

    /// <summary>Total registered or directly owned buffer scalar count.</summary>
    public required long BufferCount { get; init; }

    /// <summary>Frozen parameter scalar count.</summary>
    public long NonTrainableParameterCount => TotalParameterCount - TrainableParameterCount;

    /// <summary>Observed output shape, or <c>null</c> without one.</summary>
    public IReadOnlyList<long>? OutputShape =>
        Modules.Count > 0 ? Modules[0].OutputShape : null;

    /// <summary>Formats this summary as a stable text table.</summary>
    public string Format()
    {
        // Each depth level indents the layer name by two spaces, and this indentation is the only
        // place nesting is shown.
        var rows = Modules.Select(module => (
                Layer: new string(' ', module.Depth * 2) + LocalName(module),
                Type: module.Type,
                Shape: FormatShape(module.OutputShape),
                Parameters: module.ParameterCount.ToString(CultureInfo.InvariantCulture),
                Buffers: module.BufferCount.ToString(CultureInfo.InvariantCulture)))
            .ToArray();

        // Each column is as wide as its widest cell or its header. DefaultIfEmpty keeps Max from
        // throwing when Modules is empty, so an empty summary gets header-width columns.
        int layerWidth = Width("Layer", rows.Select(row => row.Layer));
        int typeWidth = Width("Type", rows.Select(row => row.Type));
        int shapeWidth = Width("Output Shape", rows.Select(row => row.Shape));
        int parameterWidth = Width("Param #", rows.Select(row => row.Parameters));
        int bufferWidth = Width("Buffer #", rows.Select(row => row.Buffers));

        var output = new StringBuilder();
        output.Append("Model: ").AppendLine(Name);

        string header = Row(
            "Layer",
            "Type",
            "Output Shape",
            "Param #",
            "Buffer #",
            layerWidth,
            typeWidth,
            shapeWidth,
            parameterWidth,
            bufferWidth);
        output.AppendLine(header);
        // Every row pads to the same widths, so a rule the length of the header spans the whole
        // table.
        output.AppendLine(new string('-', header.Length));

        foreach (var row in rows)
        {
            output.AppendLine(Row(
                row.Layer,
                row.Type,
                row.Shape,
                row.Parameters,
                row.Buffers,
                layerWidth,
                typeWidth,
                shapeWidth,
                parameterWidth,
                bufferWidth));
        }

        output.AppendLine(new string('-', header.Length));
        // N0 with the invariant culture always uses comma grouping. For example, 1234567 prints as
        // 1,234,567 whatever the current culture is.
        output.Append("Total params: ")
            .AppendLine(TotalParameterCount.ToString("N0", CultureInfo.InvariantCulture));
        output.Append("Trainable params: ")
            .AppendLine(TrainableParameterCount.ToString("N0", CultureInfo.InvariantCulture));
        output.Append("Non-trainable params: ")
            .AppendLine(NonTrainableParameterCount.ToString("N0", CultureInfo.InvariantCulture));
        output.Append("Total buffers: ")
            .Append(BufferCount.ToString("N0", CultureInfo.InvariantCulture));
        return output.ToString();
    }

    /// <inheritdoc />
    public override string ToString() => Format();

    private string LocalName(ModuleSummaryEntry module)
    {
        // The root entry has an empty name, so it is shown under the summary's Name.
        if (module.Name.Length == 0)
        {
            return Name;
        }

        // Only the last segment of a dotted path is shown. For example, "decoder.layers.0" prints
        // as "0" under its indented parent.
        int separator = module.Name.LastIndexOf('.');
        return separator < 0 ? module.Name : module.Name[(separator + 1)..];
    }

    private static string FormatShape(IReadOnlyList<long>? shape) =>
        shape is null ? "-" : "[" + string.Join(", ", shape) + "]";

    private static int Width(string header, IEnumerable<string> values) =>
        Math.Max(header.Length, values.Select(value => value.Length).DefaultIfEmpty(0).Max());

    private static string Row(
        string layer,
        string type,
        string shape,
        string parameters,
        string buffers,
        int layerWidth,
        int typeWidth,
        int shapeWidth,
        int parameterWidth,
        int bufferWidth)
    {
        // Text columns are left-aligned and count columns right-aligned, with two spaces between
        // columns.
        const string Separator = "  ";
        return string.Join(
            "",
            [
                layer.PadRight(layerWidth),
                Separator,
                type.PadRight(typeWidth),
                Separator,
                shape.PadRight(shapeWidth),
                Separator,
                parameters.PadLeft(parameterWidth),
                Separator,
                buffers.PadLeft(bufferWidth),
            ]);
    }
}
