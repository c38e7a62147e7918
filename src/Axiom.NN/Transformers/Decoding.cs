using Axiom.Core;
using Axiom.Memory;
using ScalarType = TorchSharp.torch.ScalarType;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Axiom.NN;

/// <summary>
/// The transformer's prompt inlet and autoregressive outlet, realized on the
/// <see cref="Scan"/> discipline.
///
/// Decoding unfolds: the carry is the recurrence state and each step emits
/// one more [N] position of tokens.
/// </summary>
public static class Decode
{
    /// <summary>
    /// Folds every prompt column but the last into the recurrence carry and
    /// hands back that last column together with the resulting state.
    /// </summary>
	public static (Tensor last, TState state) Prime<TState>(
        Tensor prompt,
        TState initialState,
        Func<Tensor, TState, (Tensor logits, TState)> step)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(step);
        if (prompt.Rank != 2)
            throw new ArgumentException($"Prime expects a rank-two [N, P] prompt, got rank {prompt.Rank}.", nameof(prompt));

        long P = prompt.Shape[1];
        if (P == 0)
            throw new ArgumentException("Prime requires a non-empty prompt axis.", nameof(prompt));

        // Priming only advances state, so no autograd graph is kept.
        using var _ = new NoGradScope();

        // A single-token prompt has no prefix to consume and hands back the
        // initial state whole.
        TState consumed = P == 1
            ? initialState
            : Scan.Fold(prompt.Narrow(1, 0, P - 1),
                        initialState,
                        (column, carry) => step(column, carry).Item2);

        // Selecting drops the prompt axis, so last is shaped [N] like any single decode input.
        Tensor last = prompt.Select(1, P - 1);
        return (last, consumed);
    }

    public static Tensor Generate<TState>(
        Tensor start,
        TState initialState,
        Func<Tensor, TState, (Tensor logits, TState)> step,
        IDecodeStrategy strategy,
        int length)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        using var generation = new DisposeScope();
        Tensor tokens;
        using (new NoGradScope())
        {
            var emitted = Scan.Unfold(
                length,
                (state: initialState, token: start),
                carry =>
                {
                    var (logits, state) = step(carry.token, carry.state);
                    Tensor next = strategy.SelectToken(logits);
                    return (next, (state, next));
                });

            tokens = emitted.Item1;
        }
        // The tokens are moved to the parent scope so they outlive the disposal of this scope's
        // intermediates.
        generation.MoveToParent(tokens.Handle);
        return tokens;
    }

    public static GeneratedBatch Generate<TState>(
        Tensor start,
        TState initialState,
        Func<Tensor, TState, (Tensor logits, TState)> step,
        IDecodeStrategy strategy,
        int maxLength,
        long eos,
        long pad = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(eos);
        ArgumentOutOfRangeException.ThrowIfNegative(pad);

        using var results = new DisposeScope();
        // The null checks, the length check and gradient suppression happen inside this call.
        Tensor tokens = Generate(start, initialState, step, strategy, maxLength);
        Tensor eosMask = tokens.Eq(Tensor.Full([1], eos, tokens.Dtype, tokens.Device));
        // Cumulative EOS count minus the current flag is below one up to and including the first
        // EOS. For example, flags 0,1,0,1 give 0,0,1,1, a mask T,T,F,F and a valid length of 2. A
        // row without EOS keeps every column.
        Tensor lengthMask = eosMask.Cumsum(1, ScalarType.Int64)
            .Sub(eosMask.To(ScalarType.Int64))
            .Lt(1);
        Tensor padded = tokens.MaskedFill(lengthMask.LogicalNot(), pad);
        Tensor validLengths = lengthMask.Sum(dimension: 1, dtype: ScalarType.Int64);
        results.MoveToParent(padded.Handle);
        results.MoveToParent(lengthMask.Handle);
        results.MoveToParent(validLengths.Handle);
        return new GeneratedBatch(padded, lengthMask, validLengths);
    }

    public static GeneratedBatch GenerateRagged<TState>(
        Tensor prompts,
        Tensor promptLengths,
        TState initialState,
        Func<Tensor, TState, (Tensor logits, TState)> step,
        IDecodeStrategy strategy,
        int maxNewTokens,
        long eos,
        long pad = 0)
    {
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(promptLengths);
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxNewTokens);
        ArgumentOutOfRangeException.ThrowIfNegative(eos);
        ArgumentOutOfRangeException.ThrowIfNegative(pad);

        if (prompts.Rank != 2)
            throw new ArgumentException($"Ragged generation expects a rank-two [N, P] prompt, got rank {prompts.Rank}.", nameof(prompts));

        long rows = prompts.Shape[0];
        long promptWidth = prompts.Shape[1];
        if (promptLengths.Rank != 1 || promptLengths.Shape[0] != rows)
            throw new ArgumentException($"Ragged generation expects rank-one [N] prompt lengths matching the {rows} prompt rows.", nameof(promptLengths));

        long[] lengths = promptLengths.To(ScalarType.Int64).ToArray<long>();
        // Min throws on an empty batch before any range check runs.
        long shortest = lengths.Min();
        long longest = lengths.Max();
        foreach (long length in lengths)
        {
            if (length < 1 || length > promptWidth)
                throw new ArgumentException(
                    $"Each prompt length must lie in [1, {promptWidth}], got {length}.",
                    nameof(promptLengths));
        }

        using var results = new DisposeScope();
        Tensor padded;
        Tensor lengthMask;
        Tensor validLengths;
        using (new NoGradScope())
        {
            // Only the columns every row shares can be folded in one pass. Prime leaves column
            // shortest - 1 as the first anchor.
            var (anchor, stateAfterPrompt) = Prime(prompts.Narrow(1, 0, shortest), initialState, step);
            Tensor promptLengthsOnDevice = promptLengths.To(ScalarType.Int64, false, false, prompts.Device);
            Tensor eosToken = Tensor.Full([1], eos, Dtype.Int64, prompts.Device);
            var active = Tensor.Full([rows], true, Dtype.Bool, prompts.Device);

            // A batch whose rows finish their prompt columns at different steps
            // cannot be one prefill, so decoding starts at the shortest row and
            // unfolds through the prompt region: each step's logits line up with
            // one prompt position, so prompt columns still feed the state in
            // order. Columns past a row's own prompt are replaced by its
            // generated token along the way. Rows freeze as soon as their
            // requested bounded output is complete or they emit end-of-sequence.
            int stepCount = checked((int)(longest - shortest) + maxNewTokens);
            // For example, with lengths 3 and 5 and maxNewTokens 2, there are 4 steps covering
            // columns 3 to 6. The first row generates at picks 0 and 1, the second at picks 2 and
            // 3.
            var picks = new List<Tensor>(stepCount);
            // prompted is the column whose token is in anchor, so each step's logits predict
            // column prompted + 1.
            long prompted = shortest - 1;
            for (int i = 0; i < stepCount; i++)
            {
                var (logits, stateAfterStep) = step(anchor, stateAfterPrompt);
                stateAfterPrompt = stateAfterStep;
                Tensor pick = strategy.SelectToken(logits);
                picks.Add(pick);

                long column = prompted + 1;
                // A row whose own prompt still has a token at this column is fed that token
                // instead of the pick.
                var forcing = promptLengthsOnDevice.Gt(column);
                // Past the prompt width no row is forcing, because lengths never exceed the width.
                // The clamp only keeps Select in range.
                long promptColumn = Math.Min(column, promptWidth - 1);
                Tensor promptAnchor = prompts.Select(1, promptColumn)
                    .Mul(forcing.To(ScalarType.Int64))
                    .Add(pick.Mul(forcing.LogicalNot().To(ScalarType.Int64)));
                var pastPrompt = promptLengthsOnDevice.Le(column);
                // The first generated token of a row of length L comes at column L, and its
                // maxNewTokens-th at column L + maxNewTokens - 1. This test is true from that step
                // on.
                var generatedAfterPrompt = promptLengthsOnDevice.Le(column - (maxNewTokens - 1));
                var reachedEos = pick.Eq(eosToken);
                var finished = pastPrompt.LogicalAnd(
                    reachedEos.LogicalOr(generatedAfterPrompt));
                active = active.LogicalAnd(finished.LogicalNot());
                // Frozen rows are fed pad so the batch keeps its shape. What they emit afterwards
                // lies after their bound or EOS and is cut by the gather or the mask.
                anchor = promptAnchor.MaskedFill(active.LogicalNot(), pad);
                prompted = column;

                // The mask is copied to the host each step so the loop stops once every row has
                // frozen.
                if (!active.ToArray<bool>().Any(alive => alive))
                    break;
            }

            long lastPick = picks.Count - 1;
            var generationColumns = new long[rows * maxNewTokens];
            for (long i = 0; i < rows; i++)
            {
                // Pick index k predicts column shortest + k, so a row's first generated token is
                // pick lengths[i] - shortest.
                long generationStart = lengths[i] - shortest;
                for (int emitted = 0; emitted < maxNewTokens; emitted++)
                    generationColumns[i * maxNewTokens + emitted] = Math.Min(generationStart + emitted, lastPick);
            }
            Tensor columns = Tensor.FromArray<long>(generationColumns, [rows, maxNewTokens], prompts.Device);
            Tensor gathered = Tensor.Stack(picks, 1).Gather(1, columns);
            // The mask is computed over the gathered generated columns, so an EOS inside the
            // prompt region does not truncate a row.
            Tensor generatedEosMask = gathered.Eq(eosToken);
            lengthMask = generatedEosMask.Cumsum(1, ScalarType.Int64)
                .Sub(generatedEosMask.To(ScalarType.Int64))
                .Lt(1);
            padded = gathered.MaskedFill(lengthMask.LogicalNot(), pad);
            validLengths = lengthMask.Sum(dimension: 1, dtype: ScalarType.Int64);
        }
        results.MoveToParent(padded.Handle);
        results.MoveToParent(lengthMask.Handle);
        results.MoveToParent(validLengths.Handle);
        return new GeneratedBatch(padded, lengthMask, validLengths);
    }

    /// <summary>
    /// Beam search: the same anamorphism with a Cartesian step, keeping the
    /// <paramref name="beamWidth"/> highest cumulative log-probability lanes
    /// per input and letting the carry state pick up the survivor parents.
    /// Every input owns a group of consecutive beam lanes; the first step
    /// masks the duplicate lanes so a group opens on its single best token
    /// rather than <paramref name="beamWidth"/> copies of it. Returns the best
    /// sequence per input, shaped [N, <paramref name="length"/>]. Each family
    /// supplies its own carry reshuffle.
    /// </summary>
	public static Tensor BeamSearch<TState>(
        Tensor start,
        TState initialState,
        Func<Tensor, TState, (Tensor logits, TState)> step,
        Func<TState, Tensor, TState> reorder,
        int beamWidth,
        int length)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(reorder);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(beamWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        if (start.Rank != 1)
            throw new ArgumentException(
                $"Beam search expects rank-one seed tokens [N], got rank {start.Rank}.", nameof(start));

        int inputs = checked((int)start.Shape[0]);
        // beams indexes lanes group by group. For example, with beamWidth 3, lanes 0 to 2 belong
        // to input 0.
        int beams = inputs * beamWidth;

        // Beam lane b belongs to input b / beamWidth: the initial seed fans
        // out to the beamWidth lanes of its group.
        var seedLanes = new long[beams];
        for (int b = 0; b < beams; b++)
            seedLanes[b] = b / beamWidth;

        using var result = new DisposeScope();
        Tensor best;
        using (new NoGradScope())
        {
            using Tensor lanes = Tensor.FromArray<long>(
                seedLanes, [beams], start.Device);

            var (_, _, scores, sequences) = Scan.Unfold(
                length,
                (
                    state: reorder(initialState, lanes),
                    tokens: start.IndexSelect(0, lanes),
                    scores: (Tensor?)null,
                    sequences: (Tensor?)null
                ),
                carry =>
                {
                    var (logits, state) = step(carry.tokens, carry.state);
                    long vocabulary = logits.Shape[1];

                    // Cartesian lanes: input groups of beamWidth, each lane
                    // widened by its cumulative beam score; top-k of each
                    // group's beamWidth * vocabulary continuations survives.
                    var (valuesTensor, indicesTensor) = logits.LogSoftmax(1)
                        .Reshape(inputs, beamWidth, vocabulary)
                        .Add(carry.scores?.Unsqueeze(2) ?? SeedBias(inputs, beamWidth, logits))
                        .Reshape(inputs, beamWidth * vocabulary)
                        .Topk(beamWidth, 1);
                    // The indices arrive as doubles. They convert back exactly while beamWidth *
                    // vocabulary stays below 2^53.
                    double[] indices = indicesTensor.ToArray();

                    var parents = new long[beams];
                    var tokenIds = new long[beams];
                    for (int b = 0; b < beams; b++)
                    {
                        long surviving = (long)indices[b];
                        // Top-k indices are flat over beamWidth * vocabulary within a group. For
                        // example, with beamWidth 2 and vocabulary 10, index 13 in group 1 means
                        // parent lane 1 * 2 + 1 = 3 and token 3.
                        parents[b] = (long)(b / beamWidth) * beamWidth + surviving / vocabulary;
                        tokenIds[b] = surviving % vocabulary;
                    }

                    Tensor parentLanes = Tensor.FromArray<long>(parents, [beams], start.Device);
                    Tensor chosen = Tensor.FromArray<long>(tokenIds, [beams], start.Device);
                    Tensor sequences = carry.sequences is null
                        ? chosen.Reshape(beams, 1)
                        : Tensor.Cat([carry.sequences.IndexSelect(0, parentLanes), chosen.Reshape(beams, 1)], 1);

                    // The recurrent carry is reshuffled by these same parents,
                    // so each surviving lane continues from its parent's state.
                    var nextState = reorder(state, parentLanes);
                    return (chosen, (nextState, chosen, valuesTensor, sequences));
                }).Item2;

            // Each input's best surviving lane by cumulative score.
            using Tensor bestScoreLanes = scores!
                .Argmax(dimension: 1);
            // Argmax gives a lane within each group. Adding i * beamWidth turns it into a row of
            // the flat beam tensors.
            var bestLanes = bestScoreLanes.ToArray<long>();
            for (int i = 0; i < inputs; i++)
                bestLanes[i] += (long)i * beamWidth;

            using Tensor bestLanesTensor = Tensor.FromArray<long>(bestLanes, [inputs], start.Device);
            best = sequences!.IndexSelect(0, bestLanesTensor);
        }
        result.MoveToParent(best.Handle);
        return best;
    }

    /// <summary>
    /// Draft-and-verify decoding. Each round the draft proposes up to
    /// <paramref name="lookahead"/> tokens through the
    /// <see cref="ISpeculativeStrategy"/>, the target steps over the same
    /// positions, and the proposals are accepted up to the first rejection
    /// among the active rows. A full accept appends the strategy's
    /// <see cref="ISpeculativeStrategy.Bonus"/> token; otherwise rows rejected
    /// at the common prefix take the adjudicator's correction and the others
    /// the next draft token. Both states then continue from the last
    /// committed column. Returns emission columns
    /// [N, <paramref name="length"/>].
    /// </summary>
	public static Tensor Speculative<TDraft, TTarget>(
        Tensor start,
        TDraft draftState,
        TTarget targetState,
        Func<Tensor, TDraft, (Tensor logits, TDraft)> draftStep,
        Func<Tensor, TTarget, (Tensor logits, TTarget)> targetStep,
        ISpeculativeStrategy strategy,
        int lookahead,
        int length)
    {
        ValidateSpeculative(start, draftStep, targetStep, strategy, lookahead, length);

        using var result = new DisposeScope();
        Tensor tokens;
        using (new NoGradScope())
        {
            var columns = SpeculativeColumns(
                start,
                draftState,
                targetState,
                draftStep,
                targetStep,
                strategy,
                lookahead,
                budget: length,
                eos: null,
                pad: 0);
            // Rounds can commit past length, so the stacked columns are cut back to it.
            tokens = Tensor.Stack(columns, 1).Narrow(1, 0, length);
        }
        result.MoveToParent(tokens.Handle);
        return tokens;
    }

    /// <summary>
    /// Draft-and-verify decoding with ragged bounded output. Unlike the
    /// overload that returns a plain tensor, this pads every column after a
    /// row's first generated EOS and returns an explicit valid-length mask.
    /// </summary>
	public static GeneratedBatch Speculative<TDraft, TTarget>(
        Tensor start,
        TDraft draftState,
        TTarget targetState,
        Func<Tensor, TDraft, (Tensor logits, TDraft)> draftStep,
        Func<Tensor, TTarget, (Tensor logits, TTarget)> targetStep,
        ISpeculativeStrategy strategy,
        int lookahead,
        int maxNewTokens,
        long eos,
        long pad = 0)
    {
        ValidateSpeculative(start, draftStep, targetStep, strategy, lookahead, maxNewTokens);
        ArgumentOutOfRangeException.ThrowIfNegative(eos);
        ArgumentOutOfRangeException.ThrowIfNegative(pad);

        using var generation = new DisposeScope();
        Tensor padded;
        Tensor lengthMask;
        Tensor validLengths;
        using (new NoGradScope())
        {
            var columns = SpeculativeColumns(
                start,
                draftState,
                targetState,
                draftStep,
                targetStep,
                strategy,
                lookahead,
                budget: maxNewTokens,
                eos: eos,
                pad: pad);
            // Same cut as the plain overload. The EOS mask below then keeps each row's first EOS
            // and pads everything after it.
            Tensor tokens = Tensor.Stack(columns, 1).Narrow(1, 0, maxNewTokens);
            Tensor eosMask = tokens.Eq(Tensor.Full([1], eos, tokens.Dtype, tokens.Device));
            lengthMask = eosMask.Cumsum(1, ScalarType.Int64)
                .Sub(eosMask.To(ScalarType.Int64))
                .Lt(1);
            padded = tokens.MaskedFill(lengthMask.LogicalNot(), pad);
            validLengths = lengthMask.Sum(dimension: 1, dtype: ScalarType.Int64);
        }
        generation.MoveToParent(padded.Handle);
        generation.MoveToParent(lengthMask.Handle);
        generation.MoveToParent(validLengths.Handle);
        return new GeneratedBatch(padded, lengthMask, validLengths);
    }

    private static List<Tensor> SpeculativeColumns<TDraft, TTarget>(
        Tensor start,
        TDraft draftState,
        TTarget targetState,
        Func<Tensor, TDraft, (Tensor logits, TDraft)> draftStep,
        Func<Tensor, TTarget, (Tensor logits, TTarget)> targetStep,
        ISpeculativeStrategy strategy,
        int lookahead,
        int budget,
        long? eos,
        long pad)
    {
        long inputs = start.Shape[0];
        Tensor token = start;
        TDraft draft = draftState;
        TTarget target = targetState;

        // Rows retire independently on a generated end-of-sequence token;
        // once every row has retired, the remaining budget is padding.
        var active = new bool[inputs];
        Array.Fill(active, true);

        var committed = new List<Tensor>(budget);
        // A round commits between 1 and lookahead + 1 columns, so the list can overshoot the
        // budget. Both callers narrow the result back to it.
        while (committed.Count < budget)
        {
            // Draft side of the round: one step past the lookahead leaves the
            // state after the full chain for a complete accept.
            var draftStates = new TDraft[lookahead + 2];
            var draftLogits = new Tensor[lookahead];
            var draftTokens = new Tensor[lookahead + 1];
            draftStates[0] = draft;
            Tensor proposing = token;
            for (int i = 0; i <= lookahead; i++)
            {
                var (logits, proposedState) = draftStep(proposing, draftStates[i]);
                draftStates[i + 1] = proposedState;
                if (i < lookahead)
                {
                    draftLogits[i] = logits;
                    // draftTokens[0] stays unset. Proposal i lives at index i, matching the target
                    // position that verifies it.
                    draftTokens[i + 1] = strategy.Propose(logits);
                    proposing = draftTokens[i + 1];
                }
            }

            // Verify side: the target steps over the base and every draft
            // token, keeping its logits and state at each position.
            var targetStates = new TTarget[lookahead + 2];
            var targetLogits = new Tensor[lookahead + 1];
            targetStates[0] = target;
            proposing = token;
            for (int i = 0; i <= lookahead; i++)
            {
                var (logits, verifiedState) = targetStep(proposing, targetStates[i]);
                targetStates[i + 1] = verifiedState;
                // targetLogits[i] scores the token that follows input i, so
                // targetLogits[lookahead] is the distribution after the whole draft chain and
                // feeds the bonus.
                targetLogits[i] = logits;
                if (i < lookahead)
                    proposing = draftTokens[i + 1];
            }

            // Adjudicate each draft token under the verification rule.
            var accepted = new bool[lookahead][];
            var forced = new Tensor[lookahead + 1];
            for (int i = 1; i <= lookahead; i++)
            {
                var (agreeing, corrections) = strategy.Adjudicate(
                    draftLogits[i - 1], targetLogits[i - 1], draftTokens[i]);
                accepted[i - 1] = agreeing.ToArray<bool>();
                forced[i] = corrections;
            }
            Tensor bonus = strategy.Bonus(targetLogits[lookahead]);

            // Per-row acceptance runs measured in positions. `keep` is the
            // minimum over ACTIVE rows: the uniform length the vectorised
            // commitment needs, and no row over-accepts past its own
            // adjudication. Retired rows stop binding the minimum but still
            // flow through the stack below, which keeps the column count
            // fixed.
            int keep = lookahead;
            bool anyActive = false;
            var rowAccepted = new int[inputs];
            // Every row's run is measured, including retired rows, because the correction choice
            // below needs it for every row.
            for (long row = 0; row < inputs; row++)
            {
                int run = 0;
                while (run < lookahead && accepted[run][row])
                    run++;
                rowAccepted[row] = run;
                if (active[row])
                {
                    anyActive = true;
                    keep = Math.Min(keep, run);
                }
            }
            if (!anyActive)
            {
                // Every row already reached its end-of-sequence column: the
                // remaining budget is padding.
                while (committed.Count < budget)
                    committed.Add(Tensor.Full([inputs], pad, Dtype.Int64, token.Device));
                break;
            }

            for (int i = 1; i <= keep; i++)
                committed.Add(draftTokens[i]);

            Tensor lastColumn;
            if (keep == lookahead)
            {
                // No correction column in a full accept: the bonus is the
                // round's last column.
                lastColumn = bonus;
            }
            else
            {
                // Rows rejected exactly at `keep` take the adjudicator's
                // correction; rows whose run continues past the committed
                // common prefix take the next draft token.
                var rejectAt = new long[inputs];
                var continueRows = new long[inputs];
                for (long row = 0; row < inputs; row++)
                {
                    // A row whose accepted run equals keep was rejected at position keep + 1. A
                    // row with a longer run also accepted draftTokens[keep + 1].
                    bool rejected = rowAccepted[row] == keep;
                    rejectAt[row] = rejected ? 1 : 0;
                    continueRows[row] = !rejected ? 1 : 0;
                }
                Tensor rejectRows = Tensor.FromArray<long>(rejectAt, [inputs], token.Device);
                Tensor continueMask = Tensor.FromArray<long>(continueRows, [inputs], token.Device);
                // The 0/1 integer masks blend the two token tensors per row, so the correction and
                // draft tokens must share an integer dtype.
                lastColumn = forced[keep + 1].Mul(rejectRows)
                            .Add(draftTokens[keep + 1].Mul(continueMask));
            }
            committed.Add(lastColumn);

            // Reconcile which rows remain active: a row retires once any
            // column committed this round is its end-of-sequence id.
            if (eos.HasValue)
            {
                var eosToken = Tensor.Full([1], eos.Value, Dtype.Int64, token.Device);
                Tensor retiringMask = lastColumn.Eq(eosToken);
                // Any EOS among this round's committed columns retires the row, not only one in
                // the last column.
                for (int i = 1; i <= keep; i++)
                    retiringMask = retiringMask.LogicalOr(draftTokens[i].Eq(eosToken));
                bool[] retired = retiringMask.ToArray<bool>();
                for (long row = 0; row < inputs; row++)
                    active[row] = active[row] && !retired[row];
            }

            // Advance: the token is the round's last committed column and both
            // states are taken from their chains right after the committed
            // prefix.
            token = lastColumn;
            // Both chains are indexed by how many inputs they have consumed, so index keep + 1 is
            // the state after the base token and the keep accepted drafts, without lastColumn. For
            // example, with lookahead 4 and keep 2, the round commits d1, d2 and a correction, and
            // the next round feeds that correction into the state after base, d1 and d2.
            draft = draftStates[keep + 1];
            target = targetStates[keep + 1];
        }
        return committed;
    }

    private static void ValidateSpeculative<TDraft, TTarget>(
        Tensor start,
        Func<Tensor, TDraft, (Tensor, TDraft)> draftStep,
        Func<Tensor, TTarget, (Tensor, TTarget)> targetStep,
        ISpeculativeStrategy strategy,
        int lookahead,
        int length)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(draftStep);
        ArgumentNullException.ThrowIfNull(targetStep);
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lookahead);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        if (start.Rank != 1)
            throw new ArgumentException(
                $"Speculative decode expects rank-one seed tokens [N], got rank {start.Rank}.", nameof(start));
    }

    /// <summary>
    /// Beam scores seed: lane zero of each group (<c>row % beamWidth == 0</c>)
    /// starts at log-prob 0, the others at negative infinity, so the first
    /// top-k of every group lives entirely inside its first lane. Shaped
    /// [inputs, beamWidth, 1].
    /// </summary>
	private static Tensor SeedBias(int inputs, int beamWidth, Tensor like)
    {
        var data = new double[inputs * beamWidth];
        for (int i = 0; i < data.Length; i++)
            data[i] = i % beamWidth == 0 ? 0.0 : double.NegativeInfinity;
        // If vocabulary is smaller than beamWidth, the first top-k has to include
        // negative-infinity entries from the masked lanes.
        return Tensor.FromArray(data, [inputs, beamWidth, 1L], like.Dtype, like.Device);
    }
}
