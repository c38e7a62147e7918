namespace Axiom.Core;

/// <summary>Reverse-mode autograd.</summary>
public sealed partial class Tensor
{
    private Func<Tensor, Tensor?[]>? backward;
    private Tensor?[]? inputs;
    private Tensor? grad;

    /// <summary>Gets or sets a value indicating whether a gradient is computed for this tensor.</summary>
    public bool RequiresGrad { get; set; }

    /// <summary>Gets or sets a value indicating whether the gradient stays out of the dispose scopes (a parameter's does).</summary>
    internal bool OwnsGrad { get; set; }

    /// <summary>Returns the accumulated gradient, or <see langword="null"/> before any backward pass reached it.</summary>
    public Tensor? Grad() => grad;

    /// <summary>
    /// Runs the graph that made this tensor in reverse and accumulates into each leaf's gradient.
    /// </summary>
    /// <param name="gradient">The gradient of this tensor, or <see langword="null"/> for ones.</param>
    public void Backward(Tensor? gradient = null)
    {
        if (!RequiresGrad)
        {
            throw new InvalidOperationException("Backward needs a tensor that requires a gradient.");
        }

        var order = new List<Tensor>();
        var seen = new HashSet<Tensor>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(Tensor Node, bool Expanded)>();
        stack.Push((this, false));
        while (stack.Count > 0)
        {
            (Tensor node, bool expanded) = stack.Pop();
            if (expanded)
            {
                order.Add(node);
                continue;
            }

            if (!seen.Add(node))
            {
                continue;
            }

            stack.Push((node, true));
            foreach (Tensor? input in node.inputs ?? [])
            {
                if (input is { RequiresGrad: true } && !seen.Contains(input))
                {
                    stack.Push((input, false));
                }
            }
        }

        var grads = new Dictionary<Tensor, Tensor>(ReferenceEqualityComparer.Instance);
        using var noGrad = new NoGradScope();
        using (var scope = new DisposeScope())
        {
            grads[this] = gradient is null ? Full(dims, 1d, Dtype) : gradient.Saved();
            for (int index = order.Count - 1; index >= 0; index--)
            {
                Tensor node = order[index];
                if (!grads.TryGetValue(node, out Tensor? g))
                {
                    continue;
                }

                if (node.backward is null)
                {
                    node.Accumulate(g, scope);
                    continue;
                }

                Tensor?[] inputGrads = node.backward(g);
                for (int i = 0; i < node.inputs!.Length; i++)
                {
                    if (node.inputs[i] is { RequiresGrad: true } input && inputGrads[i] is { } inputGrad)
                    {
                        grads[input] = grads.TryGetValue(input, out Tensor? sum) ? sum.Add(inputGrad) : inputGrad;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Makes this freshly computed tensor a node of the graph when gradients are enabled and an
    /// input requires one. <paramref name="backwardFunction"/> maps the gradient of this tensor to
    /// one gradient per input (the input's shape, or <see langword="null"/>); it must capture only
    /// <see cref="Saved"/> tensors or plain values.
    /// </summary>
    internal Tensor Record(Func<Tensor, Tensor?[]> backwardFunction, params Tensor?[] from)
    {
        if (GradMode.IsEnabled && Array.Exists(from, input => input is { RequiresGrad: true }))
        {
            RequiresGrad = true;
            backward = backwardFunction;
            inputs = from;
        }

        return this;
    }

    private void Accumulate(Tensor g, DisposeScope scope)
    {
        if (grad is not null)
        {
            double[] sum = grad.Data;
            double[] add = g.Data;
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = Dtype.Round(sum[i] + add[i]);
            }

            return;
        }

        grad = g.Cast(Dtype);
        if (OwnsGrad)
        {
            scope.Detach(grad.Handle);
        }
        else
        {
            scope.MoveToParent(grad.Handle);
        }
    }
}
