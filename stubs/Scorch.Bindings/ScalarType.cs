// Small replacement for the outside native binding layer Scorch.Bindings: only the ScalarType
// enum is used by Axiom, so only that enum is written here.
namespace Scorch.Bindings;

/// <summary>The element types the binding layer knows, as <see cref="Axiom.Core.Dtype.Raw"/> maps to them.</summary>
public enum ScalarType
{
    /// <summary>8-bit signed integer.</summary>
    Int8,

    /// <summary>64-bit signed integer.</summary>
    Int64,

    /// <summary>16-bit IEEE float.</summary>
    Float16,

    /// <summary>32-bit IEEE float.</summary>
    Float32,

    /// <summary>64-bit IEEE float.</summary>
    Float64,

    /// <summary>Boolean.</summary>
    Bool,
}
