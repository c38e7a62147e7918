using System.Text;
using System.Text.Json;

namespace Axiom.NN;

/// <summary>
/// Represents one module in an immutable, stable-ordered model inspection graph.
/// </summary>
public sealed class ModuleGraphNode
{
    /// <summary>
    /// Gets a deterministic identity string for child nodes that otherwise have no stable name.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Gets the module name when the architecture exposes one.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the constructor-facing module type name.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    /// Gets string-keyed scalar constructor-style arguments.
    /// </summary>
    public required IReadOnlyDictionary<string, object> Arguments { get; init; }

    /// <summary>
    /// Gets an optional repeat expression such as <c>x4</c> or <c>l*3</c>.
    /// </summary>
    public string? Repeat { get; init; }

    /// <summary>
    /// Gets an explicit architecture layer number when one is known.
    /// </summary>
    public int? Layer { get; init; }

    /// <summary>
    /// Gets an explicit architecture-specific position slot when one is known.
    /// </summary>
    public int? Position { get; init; }

    /// <summary>
    /// Gets the declared input shape when known.
    /// </summary>
    public IReadOnlyList<long>? InputShape { get; init; }

    /// <summary>
    /// Gets the declared output shape when known.
    /// </summary>
    public IReadOnlyList<long>? OutputShape { get; init; }

    /// <summary>
    /// Gets the symbolic input shape when the architecture exposes one.
    /// </summary>
    public IReadOnlyList<string>? SymbolicInputShape { get; init; }

    /// <summary>
    /// Gets the symbolic output shape when the architecture exposes one.
    /// </summary>
    public IReadOnlyList<string>? SymbolicOutputShape { get; init; }

    /// <summary>
    /// Gets child graph nodes in their original composition order.
    /// </summary>
    public required IReadOnlyList<ModuleGraphNode> Children { get; init; }
}

/// <summary>
/// Represents an explicit, already-ordered connection between two <see cref="ModuleGraphNode" /> instances.
/// </summary>
public sealed class ModuleGraphEdge
{
    /// <summary>
    /// Initializes a new <see cref="ModuleGraphEdge" />.
    /// </summary>
    /// <param name="source">The stable identity or name of the source node.</param>
    /// <param name="target">The stable identity or name of the target node.</param>
    /// <param name="kind">The edge kind.</param>
    public ModuleGraphEdge(string source, string target, ModuleGraphEdgeKind kind)
    {
        // Only null is rejected. An empty source or target is accepted and stored unchanged.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        Source = source;
        Target = target;
        Kind = kind;
    }

    /// <summary>
    /// Gets the source node identity or name.
    /// </summary>
    public string Source { get; }

    /// <summary>
    /// Gets the target node identity or name.
    /// </summary>
    public string Target { get; }

    /// <summary>
    /// Gets the edge kind.
    /// </summary>
    public ModuleGraphEdgeKind Kind { get; }
}

/// <summary>
/// Represents an immutable, stable-ordered trainable-module inspection graph.
/// </summary>
public sealed class ModuleGraph
{
    /// <summary>
    /// Initializes a new <see cref="ModuleGraph" />.
    /// </summary>
    /// <param name="name">The deterministic graph name.</param>
    /// <param name="root">The root trainable module.</param>
    /// <param name="edges">Explicit graph edges in their original order.</param>
    public ModuleGraph(string name, ModuleGraphNode root, IReadOnlyList<ModuleGraphEdge>? edges = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(root);

        Name = name;
        Root = root;
        // A null edge list is stored as an empty list, so Edges is never null and ToJson omits the
        // "edges" property.
        Edges = edges ?? [];
    }

    /// <summary>
    /// Gets the deterministic graph name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the root trainable module.
    /// </summary>
    public ModuleGraphNode Root { get; }

    /// <summary>
    /// Gets explicit graph edges in their original order.
    /// </summary>
    public IReadOnlyList<ModuleGraphEdge> Edges { get; }

    /// <summary>
    /// Reads a graph from deterministic UTF-8 JSON ordered by field declaration order and sorted argument keys.
    /// </summary>
    public static ModuleGraph FromJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing "name" property throws KeyNotFoundException from GetProperty. The
        // JsonException is raised only when the property is present but null.
        var name = root.GetProperty("name").GetString() ?? throw new JsonException("A module graph is missing its name.");
        var node = ReadNode(root.GetProperty("root"));
        return new ModuleGraph(name, node, ReadEdges(root));
    }

    /// <summary>
    /// Writes UTF-8 JSON ordered by explicit member declaration order and sorted argument keys.
    /// </summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("name", Name);
            writer.WritePropertyName("root");
            WriteNode(writer, Root);

            // An empty edge list is omitted from the output, and ReadEdges returns an empty list
            // when the property is absent, so a round trip keeps the count at zero.
            if (Edges.Count > 0)
            {
                writer.WritePropertyName("edges");
                writer.WriteStartArray();
                foreach (var edge in Edges)
                {
                    writer.WriteStartObject();
                    writer.WriteString("source", edge.Source);
                    writer.WriteString("target", edge.Target);
                    writer.WriteString("kind", KindText(edge.Kind));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
        // The writer's using block has closed by this point, so it has flushed its buffered output
        // into the stream; reading the stream inside that block could miss the final bytes.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Determines whether this graph has the identical deterministic JSON-like structure as another graph.
    /// </summary>
    public bool Equivalent(ModuleGraph other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Equivalence is exact text equality of both serializations, so child order, edge order,
        // Id values and whether an optional field is null all count, while argument insertion
        // order does not because keys are sorted when written.
        return string.Equals(ToJson(), other.ToJson(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the deterministic JSON representation of this graph.
    /// </summary>
    public override string ToString() => ToJson();

    private static void WriteNode(Utf8JsonWriter writer, ModuleGraphNode node)
    {
        writer.WriteStartObject();
        // Id is always written, even when empty. A missing id is read back as empty, so both forms
        // load the same way, but an empty Id still serializes with the field present.
        writer.WriteString("id", node.Id);
        writer.WriteString("name", node.Name);
        writer.WriteString("type", node.Type);
        writer.WritePropertyName("args");
        writer.WriteStartObject();
        // Keys are sorted ordinally so that two dictionaries with the same entries in different
        // insertion orders give identical JSON and compare as equivalent.
        foreach (var key in node.Arguments.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            writer.WritePropertyName(key);
            ScalarJson.Write(writer, node.Arguments[key]);
        }
        writer.WriteEndObject();

        if (node.Repeat is not null)
            writer.WriteString("repeat", node.Repeat);
        if (node.Layer is { } layer)
            writer.WriteNumber("layer", layer);
        if (node.Position is { } position)
            writer.WriteNumber("position", position);
        WriteShape(writer, "inputShape", node.InputShape);
        WriteShape(writer, "outputShape", node.OutputShape);
        WriteSymbolicShape(writer, "symbolicInputShape", node.SymbolicInputShape);
        WriteSymbolicShape(writer, "symbolicOutputShape", node.SymbolicOutputShape);

        // Nodes without children omit the array entirely. ReadNode then yields an empty list
        // rather than null, which keeps Children non-null after a round trip.
        if (node.Children.Count > 0)
        {
            writer.WritePropertyName("children");
            writer.WriteStartArray();
            foreach (var child in node.Children)
                WriteNode(writer, child);
            writer.WriteEndArray();
        }

        writer.WriteEndObject();
    }

    private static void WriteShape(Utf8JsonWriter writer, string name, IReadOnlyList<long>? shape)
    {
        if (shape is null)
            return;
        writer.WritePropertyName(name);
        writer.WriteStartArray();
        foreach (var dimension in shape)
            writer.WriteNumberValue(dimension);
        writer.WriteEndArray();
    }

    private static void WriteSymbolicShape(Utf8JsonWriter writer, string name, IReadOnlyList<string>? shape)
    {
        if (shape is null)
            return;
        writer.WritePropertyName(name);
        writer.WriteStartArray();
        foreach (var dimension in shape)
            writer.WriteStringValue(dimension);
        writer.WriteEndArray();
    }

    private static ModuleGraphNode ReadNode(JsonElement element)
    {
        // Type is the only required node field. A missing "type" throws from GetProperty, and a
        // null value throws the JsonException. Name and Id fall back to the empty string.
        var type = element.GetProperty("type").GetString() ?? throw new JsonException("A module graph node is missing its type.");
        var name = element.TryGetProperty("name", out var nameElement) ? nameElement.GetString() ?? string.Empty : string.Empty;
        var id = element.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? string.Empty : string.Empty;
        var arguments = new Dictionary<string, object>(StringComparer.Ordinal);
        if (element.TryGetProperty("args", out var argumentsElement))
        {
            // If the JSON repeats a key, the last occurrence wins, because assignment through the
            // indexer overwrites the earlier value.
            foreach (var item in argumentsElement.EnumerateObject())
                arguments[item.Name] = ScalarJson.Read(item.Value);
        }

        var children = new List<ModuleGraphNode>();
        if (element.TryGetProperty("children", out var childrenElement))
        {
            foreach (var child in childrenElement.EnumerateArray())
                children.Add(ReadNode(child));
        }

        // Layer and position use GetInt32, so a non-integer value or one outside the Int32 range
        // throws instead of being truncated.
        return new ModuleGraphNode
        {
            Id = id,
            Name = name,
            Type = type,
            Arguments = arguments,
            Repeat = element.TryGetProperty("repeat", out var repeat) ? repeat.GetString() : null,
            Layer = element.TryGetProperty("layer", out var layer) ? layer.GetInt32() : null,
            Position = element.TryGetProperty("position", out var position) ? position.GetInt32() : null,
            InputShape = ReadShape(element, "inputShape"),
            OutputShape = ReadShape(element, "outputShape"),
            SymbolicInputShape = ReadSymbolicShape(element, "symbolicInputShape"),
            SymbolicOutputShape = ReadSymbolicShape(element, "symbolicOutputShape"),
            Children = children
        };
    }

    private static List<ModuleGraphEdge> ReadEdges(JsonElement root)
    {
        if (!root.TryGetProperty("edges", out var edgesElement))
            return [];

        var edges = new List<ModuleGraphEdge>();
        foreach (var item in edgesElement.EnumerateArray())
        {
            var source = item.GetProperty("source").GetString() ?? throw new JsonException("A module graph edge is missing its source.");
            var target = item.GetProperty("target").GetString() ?? throw new JsonException("A module graph edge is missing its target.");
            var kind = ParseKind(item.GetProperty("kind").GetString());
            edges.Add(new ModuleGraphEdge(source, target, kind));
        }
        return edges;
    }

    /// <summary>
    /// Every value outside the three named kinds is written as "merge", which matches how ParseKind
    /// reads it back.
    /// </summary>
    private static string KindText(ModuleGraphEdgeKind kind) => kind switch
    {
        ModuleGraphEdgeKind.Sequential => "sequential",
        ModuleGraphEdgeKind.Residual => "residual",
        ModuleGraphEdgeKind.Concat => "concat",
        _ => "merge"
    };

    /// <summary>
    /// Any text that is not one of the three known names, including null, becomes Merge instead of
    /// throwing. An unrecognised kind therefore loads without error and is written back as "merge".
    /// </summary>
    private static ModuleGraphEdgeKind ParseKind(string? kind) => kind switch
    {
        "sequential" => ModuleGraphEdgeKind.Sequential,
        "residual" => ModuleGraphEdgeKind.Residual,
        "concat" => ModuleGraphEdgeKind.Concat,
        _ => ModuleGraphEdgeKind.Merge
    };

    private static IReadOnlyList<long>? ReadShape(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var shapeElement))
            return null;

        // GetInt64 throws for fractional values or values outside the Int64 range. An empty array
        // yields an empty shape, which differs from an absent shape (null).
        return [.. shapeElement.EnumerateArray().Select(item => item.GetInt64())];
    }

    private static IReadOnlyList<string>? ReadSymbolicShape(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var shapeElement))
            return null;

        // Null entries in a symbolic shape are replaced with the empty string, so they serialize
        // back as "" rather than null.
        return [.. shapeElement.EnumerateArray().Select(item => item.GetString() ?? string.Empty)];
    }
}
