namespace Axiom.NN;

/// <summary>Specifies how two nodes of a module graph are connected.</summary>
public enum ModuleGraphEdgeKind
{
    /// <summary>Feeds one module into the next.</summary>
    Sequential,

    /// <summary>Adds a residual connection.</summary>
    Residual,

    /// <summary>Concatenates outputs.</summary>
    Concat,

    /// <summary>Merges outputs.</summary>
    Merge,
}
