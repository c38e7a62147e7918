using System;
using System.Collections.Generic;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Folds a step over the time axis of a sequence.
/// </summary>
public static class Scan
{
    /// <summary>
    /// Threads the carry through the sequence and returns the final one, for classification
    /// from the last hidden state.
    /// </summary>
    public static TCarry Fold<TCarry>(Tensor input, TCarry initial, Func<Tensor, TCarry, TCarry> step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Throws on rank below two or an empty time axis, so step always runs at least once.
        int length = TimeSteps(input);
        TCarry carry = initial;
        for (int time = 0; time < length; time++)
        {
            // Select drops the time axis, so each slice is [N, ...].
            carry = step(input.Select(1, time), carry);
        }

        return carry;
    }

    /// <summary>
    /// Threads the carry through the sequence and stacks what the step emits along the time
    /// axis, for tasks that read every position.
    /// </summary>
    public static (Tensor Output, TCarry Carry) Sequence<TCarry>(
        Tensor input,
        TCarry initial,
        Func<Tensor, TCarry, (Tensor Output, TCarry Carry)> step)
    {
        ArgumentNullException.ThrowIfNull(step);
        int length = TimeSteps(input);
        var outputs = new Tensor[length];
        TCarry carry = initial;
        for (int time = 0; time < length; time++)
        {
            (outputs[time], carry) = step(input.Select(1, time), carry);
        }

        // Stacking on dim 1 puts the time axis back: [N, ...] slices become [N, T, ...].
        return (Tensor.Stack(outputs, dimension: 1), carry);
    }

    /// <summary>
    /// Generates a sequence from a carry alone, for a recurrent decoder. The length of
    /// the result is <paramref name="steps"/>.
    /// </summary>
    public static (Tensor Output, TCarry Carry) Unfold<TCarry>(
        int steps,
        TCarry initial,
        Func<TCarry, (Tensor Output, TCarry Carry)> step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Zero steps are rejected, so Stack always has at least one output to join.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(steps);
        var outputs = new Tensor[steps];
        TCarry carry = initial;
        for (int time = 0; time < steps; time++)
        {
            (outputs[time], carry) = step(carry);
        }

        return (Tensor.Stack(outputs, dimension: 1), carry);
    }

    private static int TimeSteps(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Rank < 2)
        {
            throw new ArgumentException($"{nameof(Scan)} requires a sequence of rank at least two [N, T, ...], got rank {input.Rank}.", nameof(input));
        }

        // The checked cast throws rather than wrapping when T exceeds int.MaxValue.
        int length = checked((int)input.Shape[1]);
        if (length == 0)
        {
            throw new ArgumentException($"{nameof(Scan)} requires a non-empty time axis.", nameof(input));
        }

        return length;
    }
}
