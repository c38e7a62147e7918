namespace Axiom.NN;

/// <summary>Specifies how a sequence is pooled into a single vector.</summary>
public enum SequencePooling
{
    /// <summary>Takes the last element.</summary>
    Last,

    /// <summary>Averages the elements.</summary>
    Mean,

    /// <summary>Takes the element-wise maximum.</summary>
    Max,
}
