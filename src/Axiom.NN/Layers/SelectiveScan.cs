using System;
using System.Collections.Generic;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// The selective state-space recurrence, where every parameter depends on the input.
/// </summary>
/// <remarks>
/// <para>
/// A discretised state-space model is linear in its state, so the recurrence unrolls into a
/// closed form built from a cumulative sum of the decay exponents.
/// </para>
/// <para>
/// With the state starting at zero, h_t = Σ_{j≤t} exp(Σ_{j&lt;i≤t} A·Δ_i) · Δ_j·x_j·B_j, and the
/// readout is y_t = C_t · h_t + D·x_t. The sum runs in log space, which needs a positive argument,
/// so the positive and the negative update terms are scanned separately and subtracted. Their
/// magnitudes are floored at a tiny positive value so the logarithm stays defined.
/// </para>
/// </remarks>
public static class SelectiveScan
{
    /// <summary>
    /// Floor applied before Log. log(1e-30) is about −69, and exp of that adds about 1e-30, which
    /// is negligible next to real updates.
    /// </summary>
    private const double LogFloor = 1e-30;

    /// <summary>
    /// Scans a sequence in one pass.
    /// </summary>
    /// <param name="input">
    /// The signal <c>[N, T, D]</c>.
    /// </param>
    /// <param name="delta">
    /// The step size, <c>[N, T, D]</c>.
    /// </param>
    /// <param name="a">
    /// The state decay, <c>[D, S]</c>.
    /// </param>
    /// <param name="b">
    /// The input-dependent column, <c>[N, T, S]</c>.
    /// </param>
    /// <param name="c">
    /// The input-dependent readout, <c>[N, T, S]</c>.
    /// </param>
    /// <param name="skip">
    /// The per-channel skip applied to the readout.
    /// </param>
    /// <returns>
    /// The selected signal, <c>[N, T, D]</c>.
    /// </returns>
    public static Tensor Parallel(
        Tensor input,
        Tensor delta,
        Tensor a,
        Tensor b,
        Tensor c,
        Tensor? skip = null)
    {
        ValidateSequence(input, delta, a, b, c, skip);
        (Tensor discreteA, Tensor update) = Discretize(input, delta, a, b);
        // cumulative[t] = Σ_{i≤t} A·Δ_i, of shape [N, T, D, S]. The decay between j and t is the
        // difference cumulative[t] − cumulative[j].
        Tensor cumulative = discreteA.Cumsum(dim: 1);
        // update = max(u, 0) − max(−u, 0). Both branches are non-negative and can go through Log,
        // and their difference recovers the signed state.
        Tensor positive = ScanBranch(cumulative, update.ClampMin(0));
        Tensor negative = ScanBranch(cumulative, update.Negative().ClampMin(0));
        return Readout(positive.Sub(negative), c, input, skip);
    }

    /// <summary>
    /// Scans a sequence one step at a time, for the reference the parallel form is checked against.
    /// </summary>
    public static Tensor Recurrent(
        Tensor input,
        Tensor delta,
        Tensor a,
        Tensor b,
        Tensor c,
        Tensor? skip = null)
    {
        ValidateSequence(input, delta, a, b, c, skip);
        (Tensor discreteA, Tensor update) = Discretize(input, delta, a, b);

        // The new last axis holds the multiplier exp(A·Δ) at 0 and the additive term at 1. A time
        // slice is [N, D, S, 2], hence Select(3, …) below.
        var affine = Tensor.Stack([discreteA.Exp(), update], dimension: 4);
        // Starts at zero because the closed form in Parallel assumes a zero initial state. The two
        // must agree for Recurrent to check it.
        var zeroInitialState = Tensor.Zeros([input.Shape[0], input.Shape[2], a.Shape[1]], input.Dtype, device: input.Device);

        Tensor states = Scan.Sequence(affine, zeroInitialState, (slice, carry) =>
        {
            // h_t = exp(A·Δ_t)·h_{t−1} + Δ_t·x_t·B_t.
            Tensor next = slice.Select(3, 0).Mul(carry).Add(slice.Select(3, 1));
            return (next, next);
        }).Output;

        return Readout(states, c, input, skip);
    }

    /// <summary>
    /// Performs one step from a carried state [N, D, S], for incremental decoding.
    /// </summary>
    /// <returns>
    /// The readout <c>[N, D]</c> and the new state.
    /// </returns>
    public static (Tensor Output, Tensor State) Step(
        Tensor state,
        Tensor input,
        Tensor delta,
        Tensor a,
        Tensor b,
        Tensor c,
        Tensor? skip = null)
    {
        ValidateStep(state, input, delta, a, b, c, skip);
        // [N, D, 1] times [D, S] gives [N, D, S], the same discretisation Discretize applies at
        // each time step.
        Tensor discreteA = delta.Unsqueeze(2).Mul(a).Exp();
        // (Δ·x) as [N, D, 1] times B as [N, 1, S] gives the [N, D, S] update.
        Tensor update = delta.Mul(input).Unsqueeze(2).Mul(b.Unsqueeze(1));
        Tensor next = discreteA.Mul(state).Add(update);
        // Summing the state against C over S leaves [N, D].
        Tensor output = next.Mul(c.Unsqueeze(1)).Sum(2);
        return (skip is null ? output : output.Add(input.Mul(skip)), next);
    }

    private static (Tensor Decay, Tensor Update) Discretize(Tensor input, Tensor delta, Tensor a, Tensor b)
    {
        // Left in log form, [N, T, D, S]. Parallel accumulates it as is, and Recurrent
        // exponentiates it.
        Tensor decay = delta.Unsqueeze(3).Mul(a);
        // [N, T, D, 1] times [N, T, 1, S] gives [N, T, D, S].
        Tensor update = delta.Mul(input).Unsqueeze(3).Mul(b.Unsqueeze(2));
        return (decay, update);
    }

    // One branch of the signed scan: the running product of e^(A·Δ) times the magnitude of the
    // update, evaluated in log space so no exponent is large.
    private static Tensor ScanBranch(Tensor cumLog, Tensor magnitude)
    {
        // running_t = log Σ_{j≤t} exp(log m_j − cum_j). Adding cum_t back gives log Σ_{j≤t}
        // exp(cum_t − cum_j)·m_j, which is the closed form in the class remarks.
        Tensor running = cumLog.Negative().Add(magnitude.ClampMin(LogFloor).Log()).Logcumsumexp(dim: 1);
        return cumLog.Add(running).Exp();
    }

    private static Tensor Readout(Tensor state, Tensor c, Tensor input, Tensor? skip)
    {
        // [N, T, D, S] against C as [N, T, 1, S], summed over S, gives [N, T, D].
        Tensor readout = state.Mul(c.Unsqueeze(2)).Sum(3);
        // Skip is [D] and broadcasts across N and T.
        return skip is null ? readout : readout.Add(input.Mul(skip));
    }

    private static void ValidateSequence(Tensor input, Tensor delta, Tensor a, Tensor b, Tensor c, Tensor? skip)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(delta);
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(c);
        Require(input.Rank == 3, "input must be rank three [N, T, D].");
        Require(a.Rank == 2, "a must be rank two [D, S].");

        long batch = input.Shape[0];
        long length = input.Shape[1];
        long channels = input.Shape[2];
        long states = a.Shape[1];

        Require(a.Shape[0] == channels, "a leading dimension must match the input channels D.");
        Require(Matches(delta.Shape, batch, length, channels), "delta must match the input shape [N, T, D].");
        Require(Matches(b.Shape, batch, length, states), "b must be shape [N, T, S].");
        Require(Matches(c.Shape, batch, length, states), "c must be shape [N, T, S].");
        Require(skip is null || (skip.Rank == 1 && skip.Shape[0] == channels), "skip must be shape [D].");
    }

    private static void ValidateStep(Tensor state, Tensor input, Tensor delta, Tensor a, Tensor b, Tensor c, Tensor? skip)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(delta);
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(c);
        Require(input.Rank == 2, "input must be rank two [N, D].");
        Require(a.Rank == 2, "a must be rank two [D, S].");

        long batch = input.Shape[0];
        long channels = input.Shape[1];
        long states = a.Shape[1];

        Require(a.Shape[0] == channels, "a leading dimension must match the input channels D.");
        Require(Matches(state.Shape, batch, channels, states), "state must be shape [N, D, S].");
        Require(Matches(delta.Shape, batch, channels), "delta must match the input shape [N, D].");
        Require(Matches(b.Shape, batch, states), "b must be shape [N, S].");
        Require(Matches(c.Shape, batch, states), "c must be shape [N, S].");
        Require(skip is null || (skip.Rank == 1 && skip.Shape[0] == channels), "skip must be shape [D].");
    }

    /// <summary>
    /// Rank must match as well as every dimension, so a shape with extra trailing axes fails.
    /// </summary>
    private static bool Matches(IReadOnlyList<long> shape, params long[] dims)
    {
        if (shape.Count != dims.Length)
        {
            return false;
        }

        for (int i = 0; i < dims.Length; i++)
        {
            if (shape[i] != dims[i])
            {
                return false;
            }
        }

        return true;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new ArgumentException($"{nameof(SelectiveScan)} requires that {message}");
        }
    }
}
