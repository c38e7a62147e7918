/*
 * Checks core Tensor behaviour: gradients through broadcasting, matmul and log-softmax with
 * gather, dtype inference in FromArray, and the scope types. DisposeScope controls which handles
 * get disposed, NoGradScope turns off graph recording, and RandomStateScope makes draws repeat.
 * Leaf gives Float64 tensors that require gradients, so the expected gradients can be compared
 * exactly.
 */
namespace Axiom.Tests;

public class TensorCoreTests
{
    private static Tensor Leaf(double[] values, params long[] shape)
    {
        Tensor tensor = Tensor.FromArray(values, shape, Dtype.Float64);
        tensor.RequiresGrad = true;
        return tensor;
    }

    [Fact]
    public void BroadcastBinaryOpSumsGradientBackToEachOperand()
    {
        Tensor a = Leaf([1, 2, 3, 4, 5, 6], 2, 3);
        Tensor b = Leaf([10, 20, 30], 3);
        // b is broadcast over a's 2 rows, so its gradient sums a's columns: 1 + 4 = 5, 2 + 5 = 7
        // and 3 + 6 = 9. It keeps b's own shape [3].
        a.Mul(b).Sum().Backward();
        Assert.Equal([10d, 20, 30, 10, 20, 30], a.Grad()!.ToArray());
        Assert.Equal([5d, 7, 9], b.Grad()!.ToArray());
        Assert.Equal([3L], b.Grad()!.Shape);
    }

    [Fact]
    public void MatmulBackwardGivesTransposedProducts()
    {
        Tensor a = Leaf([1, 2, 3, 4], 2, 2);
        Tensor b = Leaf([5, 6, 7, 8], 2, 2);
        Tensor product = a.Matmul(b);
        Assert.Equal([19d, 22, 43, 50], product.ToArray());
        product.Sum().Backward();
        // The gradient of sum(a·b) is ones·bᵀ for a, which holds b's row sums 11 and 15. For b it
        // is aᵀ·ones, which holds a's column sums 4 and 6.
        Assert.Equal([11d, 15, 11, 15], a.Grad()!.ToArray());
        Assert.Equal([4d, 4, 6, 6], b.Grad()!.ToArray());
        // 0 · NaN is NaN, so the product must carry the NaN rather than skip the zero term.
        Assert.True(double.IsNaN(Leaf([0, 1], 1, 2).Matmul(Leaf([double.NaN, 2], 2, 1)).ToScalar<double>()));
        // Two 1-D operands give a scalar dot product: 1·3 + 2·4 = 11.
        Assert.Equal(11d, Leaf([1, 2], 2).Matmul(Leaf([3, 4], 2)).ToScalar<double>());
    }

    [Fact]
    public void FromArrayKeepsHalfAndIntValues()
    {
        Tensor half = Tensor.FromArray(new[] { (Half)1.5 });
        Assert.Equal(Dtype.Float16, half.Dtype);
        Assert.Equal([1.5], half.ToArray());
        // 2²⁴ + 1 cannot be held exactly by a Float32, so reading it back unchanged shows the int
        // array was stored as Int64.
        Tensor ints = Tensor.FromArray(new[] { 16777217 });
        Assert.Equal(Dtype.Int64, ints.Dtype);
        Assert.Equal(16777217L, ints.ToScalar<long>());
    }

    [Fact]
    public void LogSoftmaxThenGatherBackwardIsOneHotMinusSoftmax()
    {
        // The softmax of (0, log 3) is (1/4, 3/4). Picking index 1 gives log 0.75, and the
        // gradient is one-hot minus softmax, (-0.25, 0.25).
        Tensor logits = Leaf([0, Math.Log(3)], 1, 2);
        Tensor picked = logits.LogSoftmax(dim: 1).Gather(1, Tensor.FromArray<long>([1], [1, 1]));
        Assert.Equal(Math.Log(0.75), picked.ToScalar<double>(), 12);
        picked.Backward();
        double[] grad = logits.Grad()!.ToArray();
        Assert.Equal(-0.25, grad[0], 12);
        Assert.Equal(0.25, grad[1], 12);
    }

    [Fact]
    public void DisposeScopeDisposesWhatItHoldsOnly()
    {
        Tensor held, moved, detached, outer;
        using (var parent = new DisposeScope())
        {
            using (var scope = new DisposeScope())
            {
                held = Tensor.Zeros([2]);
                moved = Tensor.Zeros([2]);
                detached = Tensor.Zeros([2]);
                // moved is handed to the parent, so it outlives the inner scope and is disposed
                // with the parent. detached belongs to neither scope and survives both. held is
                // disposed when the inner scope ends.
                scope.MoveToParent(moved.Handle);
                scope.Detach(detached.Handle);
            }

            Assert.Throws<ObjectDisposedException>(() => held.ToArray());
            Assert.Equal([0d, 0], moved.ToArray());
            outer = moved;
        }

        Assert.Throws<ObjectDisposedException>(() => outer.ToArray());
        Assert.Equal([0d, 0], detached.ToArray());
    }

    [Fact]
    public void NoGradScopeRecordsNoGraph()
    {
        Tensor a = Leaf([1, 2], 2);
        using (new NoGradScope())
        {
            Assert.False(GradMode.IsEnabled);
            // Inside the scope, ops on a leaf that requires gradients yield results that do not.
            Assert.False(a.Mul(a).Sum().RequiresGrad);
        }

        Assert.True(a.Mul(a).Sum().RequiresGrad);
    }

    [Fact]
    public void RandomStateScopeReplaysTheSameDraws()
    {
        static double[] Draws(long seed)
        {
            using var scope = new RandomStateScope(seed);
            return [.. Enumerable.Range(0, 4).Select(_ => RandomState.Default.NextUniform(0, 1))];
        }

        // The same seed replays the same four draws, while a different seed gives different ones.
        Assert.Equal(Draws(7), Draws(7));
        Assert.NotEqual(Draws(7), Draws(8));
    }
}
