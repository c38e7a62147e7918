using Axiom.Core;
using Axiom.Memory;

namespace Axiom.NN;

/// <summary>
/// A segmented activation checkpoint. Apply records boundary tensors and segment replay state; <see cref="Backward"/>
/// replays each segment in reverse, propagating a boundary gradient from one recomputation into the input tensor.
/// </summary>
public sealed class Checkpoint
{
    private readonly Tensor input;
    private readonly List<Segment> segments = new();
    private Tensor head;

    private readonly record struct Segment(Tensor Input, Func<Tensor, Tensor> Forward, long Seed);

    /// <summary>Starts a checkpoint over one input tensor; caller-owned parameters remain independent variables.</summary>
    public Checkpoint(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        this.input = input;
        head = input;
    }

    /// <summary>Attached output after all currently recorded segments.</summary>
    public Tensor Output => head;

    /// <summary>Number of recorded segments.</summary>
    public int Count => segments.Count;

    /// <summary>Runs one segment detached, records its boundary input and replay seed, then continues from its output.</summary>
    public Tensor Apply(Func<Tensor, Tensor> forward)
    {
        ArgumentNullException.ThrowIfNull(forward);
        // The seed is drawn once and stored with the segment, so the replay in Backward reruns
        // random ops such as dropout under the same seed and reproduces the same values.
        // NextUniform(1, int.MaxValue) keeps the seed positive.
        var seed = (long)RandomState.Default.NextUniform(1, int.MaxValue);
        var boundary = head;
        Tensor result;
        using (var scope = new DisposeScope())
        using (new RandomStateScope(seed))
        {
            result = forward(boundary).Detach();
            // Only the detached output escapes the scope; every intermediate created by forward is
            // disposed with it.
            scope.MoveToParent(result.Handle);
        }
        result.RequiresGrad = true;
        segments.Add(new Segment(boundary, forward, seed));
        head = result;
        return result;
    }

    /// <summary>Backpropagates through recorded segments, accumulating consumer gradients on caller-owned variables.</summary>
    public void Backward()
    {
        // Starts from the gradient that the consumer's own backward pass left on Output.
        var gradient = head.Grad();
        // Segments replay last to first, because each boundary gradient becomes the upstream
        // gradient of the segment before it.
        for (var index = segments.Count - 1; index >= 0; index--)
        {
            var (boundary, forward, seed) = segments[index];
            Tensor result;
            using (var scope = new DisposeScope())
            using (new RandomStateScope(seed))
            {
                var variable = boundary.Detach();
                variable.RequiresGrad = true;
                // The replay accumulates parameter gradients on the live module leaves and yields the boundary derivative.
                forward(variable).Backward(gradient);
                result = variable.Grad();
                scope.MoveToParent(result.Handle);
            }
            gradient = result;
        }
        if (input.RequiresGrad)
            input.Backward(gradient);
    }
}
