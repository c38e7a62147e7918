using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Declares that the sequence traced inside the scope is ragged, by its boolean token mask and its
/// per-row token counts.
/// </summary>
/// <remarks>
/// A traced sequence is rectangular, so a ragged batch is padded to a common length and a mask
/// marks the real tokens.
/// </remarks>
public sealed class SequenceMaskScope : IDisposable
{
    /// <summary>
    /// Each thread has its own chain. Dispose sets current on whichever thread runs it.
    /// </summary>
    [ThreadStatic]
    private static SequenceMaskScope? current;

    private readonly SequenceMaskScope? parent;
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="SequenceMaskScope"/> class.
    /// </summary>
    /// <param name="mask">
    /// The boolean token mask <c>[N, T]</c>, <see langword="true"/> on real tokens and on no padded
    /// one.
    /// </param>
    /// <param name="lengths">The per-row token counts <c>[N]</c>.</param>
    public SequenceMaskScope(Tensor mask, Tensor lengths)
    {
        ArgumentNullException.ThrowIfNull(mask);
        ArgumentNullException.ThrowIfNull(lengths);
        Mask = mask;
        Lengths = lengths;
        // Scopes nest and are meant to close innermost first. Disposing an outer scope first sets
        // current to that scope's parent even while an inner scope is still open.
        this.parent = current;
        current = this;
    }

    /// <summary>
    /// Gets the boolean token mask <c>[N, T]</c>.
    /// </summary>
    public Tensor Mask { get; }

    /// <summary>
    /// Gets the per-row token counts <c>[N]</c>.
    /// </summary>
    public Tensor Lengths { get; }

    /// <summary>
    /// Gets the innermost open scope on the current thread, or <see langword="null"/> when the
    /// traced sequence is rectangular.
    /// </summary>
    public static SequenceMaskScope? Current => current;

    /// <summary>
    /// Validates the mask against the traced sequence and returns it.
    /// </summary>
    internal Tensor ValidatedMask(Tensor sequence)
    {
        // Only the mask is checked here. Lengths is left unchecked.
        if (Mask.Rank != 2 || Mask.Shape[0] != sequence.Shape[0] || Mask.Shape[1] != sequence.Shape[1])
        {
            throw new ArgumentException(
                $"The ambient sequence mask must be [{sequence.Shape[0]}, {sequence.Shape[1]}] to match the input, got [{string.Join(", ", Mask.Shape)}].",
                nameof(sequence));
        }

        return Mask;
    }

    /// <summary>
    /// Holds a sequence of state through its padded steps.
    /// </summary>
    /// <param name="previous">The state carried into the step.</param>
    /// <param name="next">The state the step proposes.</param>
    /// <param name="keep">The step mask, <see langword="true"/> where the state advances.</param>
    /// <returns>
    /// <paramref name="next"/> where <paramref name="keep"/> holds and <paramref name="previous"/>
    /// elsewhere. Padding holds the state rather than zeroing it, so the carry a padded row
    /// finishes with is the one its last real token produced.
    /// </returns>
    internal static Tensor CopyThrough(Tensor previous, Tensor next, Tensor keep) =>
        next.MaskedFill(keep.LogicalNot(), 0).Add(previous.MaskedFill(keep, 0));

    /// <summary>
    /// Closes the scope, restoring whichever scope enclosed this one.
    /// </summary>
    public void Dispose()
    {
        // Without this guard a second Dispose would restore the parent again and drop any scope
        // opened since the first call.
        if (disposed)
        {
            return;
        }

        disposed = true;
        current = parent;
    }
}
