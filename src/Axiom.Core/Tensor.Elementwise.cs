namespace Axiom.Core;

/// <summary>Elementwise ops with NumPy broadcasting.</summary>
public sealed partial class Tensor
{
    /// <summary>Adds two tensors.</summary>
    public static Tensor operator +(Tensor left, Tensor right) => left.Add(right);

    /// <summary>Subtracts two tensors.</summary>
    public static Tensor operator -(Tensor left, Tensor right) => left.Sub(right);

    /// <summary>Multiplies two tensors elementwise.</summary>
    public static Tensor operator *(Tensor left, Tensor right) => left.Mul(right);

    /// <summary>Adds a tensor, broadcasting.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Add(Tensor other) => Arithmetic(other, static (x, y) => x + y, static (g, _, _) => g, static (g, _, _) => g);

    /// <summary>Subtracts a tensor, broadcasting.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Sub(Tensor other) => Arithmetic(other, static (x, y) => x - y, static (g, _, _) => g, static (g, _, _) => -g);

    /// <summary>Subtracts a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Subtract(double other) => Sub(ScalarLike(other));

    /// <summary>Multiplies by a tensor elementwise, broadcasting.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Mul(Tensor other) => Arithmetic(other, static (x, y) => x * y, static (g, _, y) => g * y, static (g, x, _) => g * x);

    /// <summary>Multiplies by a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Mul(double other) => Mul(ScalarLike(other));

    /// <summary>Multiplies by a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Multiply(double other) => Mul(other);

    /// <summary>Divides by a tensor elementwise, broadcasting; integer operands give a floating result.</summary>
    /// <param name="other">The divisor.</param>
    public Tensor Div(Tensor other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Tensor numerator = Dtype.IsFloatingPoint || other.Dtype.IsFloatingPoint ? this : Cast(Dtype.Default);
        return numerator.Arithmetic(other, static (x, y) => x / y, static (g, _, y) => g / y, static (g, x, y) => -g * x / (y * y));
    }

    /// <summary>Divides by a scalar.</summary>
    /// <param name="other">The divisor.</param>
    public Tensor Div(double other) => Div(ScalarLike(other, Dtype.IsFloatingPoint ? Dtype : Dtype.Default));

    /// <summary>Raises each element to a power.</summary>
    /// <param name="exponent">The exponent.</param>
    public Tensor Pow(double exponent) => Map(x => Math.Pow(x, exponent), (x, _) => exponent * Math.Pow(x, exponent - 1d));

    /// <summary>Squares each element.</summary>
    public Tensor Square() => Map(static x => x * x, static (x, _) => 2d * x);

    /// <summary>The absolute value.</summary>
    public Tensor Abs() => Map(Math.Abs, static (x, _) => Math.Sign(x));

    /// <summary>The exponential.</summary>
    public Tensor Exp() => Map(Math.Exp, static (_, y) => y);

    /// <summary>The natural logarithm.</summary>
    public Tensor Log() => Map(Math.Log, static (x, _) => 1d / x);

    /// <summary>The natural logarithm of one plus each element.</summary>
    public Tensor Log1p() => Map(static x => Math.Log(1d + x), static (x, _) => 1d / (1d + x));

    /// <summary>The reciprocal square root.</summary>
    public Tensor Rsqrt() => Map(static x => 1d / Math.Sqrt(x), static (_, y) => -0.5d * y * y * y);

    /// <summary>Negates each element.</summary>
    public Tensor Neg() => Map(static x => -x, static (_, _) => -1d);

    /// <summary>Negates each element.</summary>
    public Tensor Negative() => Neg();

    /// <summary>The rectified linear unit.</summary>
    public Tensor Relu() => Map(static x => x > 0d ? x : 0d, static (x, _) => x > 0d ? 1d : 0d);

    /// <summary>The logistic sigmoid.</summary>
    public Tensor Sigmoid() => Map(static x => 1d / (1d + Math.Exp(-x)), static (_, y) => y * (1d - y));

    /// <summary>The sigmoid linear unit, <c>x · sigmoid(x)</c>.</summary>
    public Tensor Silu() => Map(
        static x => x / (1d + Math.Exp(-x)),
        static (x, _) =>
        {
            double s = 1d / (1d + Math.Exp(-x));
            return s * (1d + (x * (1d - s)));
        });

    /// <summary>The hyperbolic tangent.</summary>
    public Tensor Tanh() => Map(Math.Tanh, static (_, y) => 1d - (y * y));

    /// <summary>The Gaussian error linear unit.</summary>
    /// <param name="approximate"><c>"none"</c> for the exact erf form, <c>"tanh"</c> for the tanh approximation.</param>
    public Tensor Gelu(string approximate = "none")
    {
        const double c = 0.7978845608028654; // sqrt(2 / pi)
        if (approximate == "tanh")
        {
            return Map(
                static x => 0.5d * x * (1d + Math.Tanh(c * (x + (0.044715d * x * x * x)))),
                static (x, _) =>
                {
                    double t = Math.Tanh(c * (x + (0.044715d * x * x * x)));
                    return (0.5d * (1d + t)) + (0.5d * x * (1d - (t * t)) * c * (1d + (3d * 0.044715d * x * x)));
                });
        }

        if (approximate != "none")
        {
            throw new ArgumentException($"Unknown GELU approximation '{approximate}'; expected 'none' or 'tanh'.", nameof(approximate));
        }

        return Map(
            static x => 0.5d * x * (1d + Erf(x / Math.Sqrt(2d))),
            static (x, _) => (0.5d * (1d + Erf(x / Math.Sqrt(2d)))) + (x * Math.Exp(-0.5d * x * x) / Math.Sqrt(2d * Math.PI)));
    }

    /// <summary>Clamps each element from below.</summary>
    /// <param name="min">The lower bound.</param>
    public Tensor ClampMin(double min) => Map(x => Math.Max(x, min), (x, _) => x >= min ? 1d : 0d);

    /// <summary>Clamps each element from above.</summary>
    /// <param name="max">The upper bound.</param>
    public Tensor ClampMax(double max) => Map(x => Math.Min(x, max), (x, _) => x <= max ? 1d : 0d);

    /// <summary>Elementwise equality; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Eq(Tensor other) => Compare(other, static (x, y) => x == y);

    /// <summary>Elementwise equality with a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Eq(double other) => Eq(ScalarLike(other));

    /// <summary>Elementwise greater-or-equal; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Ge(Tensor other) => Compare(other, static (x, y) => x >= y);

    /// <summary>Elementwise greater-or-equal with a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Ge(double other) => Ge(ScalarLike(other));

    /// <summary>Elementwise greater-than; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Gt(Tensor other) => Compare(other, static (x, y) => x > y);

    /// <summary>Elementwise greater-than with a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Gt(double other) => Gt(ScalarLike(other));

    /// <summary>Elementwise less-or-equal; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Le(Tensor other) => Compare(other, static (x, y) => x <= y);

    /// <summary>Elementwise less-or-equal with a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Le(double other) => Le(ScalarLike(other));

    /// <summary>Elementwise less-than; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor Lt(Tensor other) => Compare(other, static (x, y) => x < y);

    /// <summary>Elementwise less-than with a scalar.</summary>
    /// <param name="other">The scalar.</param>
    public Tensor Lt(double other) => Lt(ScalarLike(other));

    /// <summary>Elementwise logical and; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor LogicalAnd(Tensor other) => Compare(other, static (x, y) => x != 0d && y != 0d);

    /// <summary>Elementwise logical or; a Bool result.</summary>
    /// <param name="other">The other operand.</param>
    public Tensor LogicalOr(Tensor other) => Compare(other, static (x, y) => x != 0d || y != 0d);

    /// <summary>Elementwise logical not; a Bool result.</summary>
    public Tensor LogicalNot() => Compare(ScalarLike(0d), static (x, _) => x == 0d);

    /// <summary>Replaces the elements where the broadcast mask is true with a value.</summary>
    /// <param name="mask">A Bool mask broadcastable to this shape.</param>
    /// <param name="value">The fill value.</param>
    public Tensor MaskedFill(Tensor mask, double value)
    {
        ArgumentNullException.ThrowIfNull(mask);
        int[]? im = Offsets(dims, mask.dims);
        double[] m = mask.Data;
        double[] x = Data;
        var y = new double[x.Length];
        for (int i = 0; i < y.Length; i++)
        {
            y[i] = m[im?[i] ?? i] != 0d ? value : x[i];
        }

        return new Tensor(y, dims, Dtype).Record(
            g =>
            {
                double[] gx = (double[])g.Data.Clone();
                for (int i = 0; i < gx.Length; i++)
                {
                    gx[i] = m[im?[i] ?? i] != 0d ? 0d : gx[i];
                }

                return [new Tensor(gx, dims, g.Dtype)];
            },
            this);
    }

    /// <summary>Linear interpolation toward <paramref name="end"/>: <c>this + weight · (end - this)</c>.</summary>
    /// <param name="end">The target.</param>
    /// <param name="weight">The interpolation weight.</param>
    public Tensor Lerp(Tensor end, double weight) => Add(end.Sub(this).Mul(weight));

    /// <summary>The broadcast shape of two shapes (NumPy rules).</summary>
    internal static long[] BroadcastShape(long[] a, long[] b)
    {
        int rank = Math.Max(a.Length, b.Length);
        var result = new long[rank];
        for (int i = 0; i < rank; i++)
        {
            long da = i < rank - a.Length ? 1 : a[i - (rank - a.Length)];
            long db = i < rank - b.Length ? 1 : b[i - (rank - b.Length)];
            if (da != db && da != 1 && db != 1)
            {
                throw new ArgumentException(
                    $"Shapes [{string.Join(", ", a)}] and [{string.Join(", ", b)}] do not broadcast.");
            }

            result[i] = da == 1 ? db : da;
        }

        return result;
    }

    /// <summary>
    /// For each element of <paramref name="outDims"/>, the flat offset of the element of a
    /// tensor of <paramref name="srcDims"/> broadcast to it; <see langword="null"/> when the shapes are equal.
    /// </summary>
    internal static int[]? Offsets(long[] outDims, long[] srcDims)
    {
        if (outDims.AsSpan().SequenceEqual(srcDims))
        {
            return null;
        }

        int rank = outDims.Length;
        var strides = new long[rank];
        long stride = 1;
        for (int i = srcDims.Length - 1; i >= 0; i--)
        {
            int o = i + (rank - srcDims.Length);
            strides[o] = srcDims[i] == 1 ? 0 : stride;
            stride *= srcDims[i];
        }

        var offsets = new int[ElementCount(outDims)];
        var index = new long[rank];
        long offset = 0;
        for (int n = 0; n < offsets.Length; n++)
        {
            offsets[n] = (int)offset;
            for (int d = rank - 1; d >= 0; d--)
            {
                index[d]++;
                offset += strides[d];
                if (index[d] < outDims[d])
                {
                    break;
                }

                offset -= strides[d] * index[d];
                index[d] = 0;
            }
        }

        return offsets;
    }

    /// <summary>Sums a broadcast gradient back to <paramref name="shape"/>.</summary>
    internal Tensor SumTo(long[] shape)
    {
        int[]? map = Offsets(dims, shape);
        if (map is null)
        {
            return this;
        }

        double[] x = Data;
        var y = new double[ElementCount(shape)];
        for (int i = 0; i < x.Length; i++)
        {
            y[map[i]] += x[i];
        }

        return new Tensor(y, shape, Dtype).Record(g => [g.BroadcastTo(dims)], this);
    }

    private static double Erf(double x)
    {
        // Abramowitz and Stegun 7.1.26 refined by a series for small |x|.
        double t = Math.Abs(x);
        if (t < 2.5d)
        {
            double sum = t, term = t;
            for (int n = 1; n < 60; n++)
            {
                term *= -t * t / n;
                sum += term / ((2 * n) + 1);
            }

            return Math.Sign(x) * 2d / Math.Sqrt(Math.PI) * sum;
        }

        double k = 1d / (1d + (0.3275911d * t));
        double poly = k * (0.254829592d + (k * (-0.284496736d + (k * (1.421413741d + (k * (-1.453152027d + (k * 1.061405429d))))))));
        return Math.Sign(x) * (1d - (poly * Math.Exp(-t * t)));
    }

    /// <summary>A 0-d tensor holding a scalar operand, typed to meet this tensor without widening it.</summary>
    private Tensor ScalarLike(double value, Dtype? dtype = null) =>
        new([value], [], dtype ?? (Dtype.IsFloatingPoint ? Dtype : value == Math.Truncate(value) ? Dtype.Int64 : Dtype.Default));

    private Tensor Map(Func<double, double> f, Func<double, double, double> derivative)
    {
        double[] x = Data;
        var y = new double[x.Length];
        for (int i = 0; i < y.Length; i++)
        {
            y[i] = f(x[i]);
        }

        Tensor result = new(y, dims, Dtype);
        double[] yr = result.Data;
        return result.Record(
            g =>
            {
                double[] gy = g.Data;
                var gx = new double[gy.Length];
                for (int i = 0; i < gx.Length; i++)
                {
                    gx[i] = gy[i] * derivative(x[i], yr[i]);
                }

                return [new Tensor(gx, dims, g.Dtype)];
            },
            this);
    }

    private Tensor Arithmetic(
        Tensor other,
        Func<double, double, double> f,
        Func<double, double, double, double> gradLeft,
        Func<double, double, double, double> gradRight)
    {
        double[] y = Zip(other, f, out long[] outDims, out int[]? ia, out int[]? ib);
        double[] a = Data;
        double[] b = other.Data;
        long[] leftDims = dims;
        long[] rightDims = other.dims;
        return new Tensor(y, outDims, Dtype.Promote(Dtype, other.Dtype)).Record(
            g =>
            {
                double[] gy = g.Data;
                var gl = new double[gy.Length];
                var gr = new double[gy.Length];
                for (int i = 0; i < gy.Length; i++)
                {
                    double x1 = a[ia?[i] ?? i];
                    double x2 = b[ib?[i] ?? i];
                    gl[i] = gradLeft(gy[i], x1, x2);
                    gr[i] = gradRight(gy[i], x1, x2);
                }

                return
                [
                    new Tensor(gl, outDims, g.Dtype).SumTo(leftDims),
                    new Tensor(gr, outDims, g.Dtype).SumTo(rightDims),
                ];
            },
            this,
            other);
    }

    private Tensor Compare(Tensor other, Func<double, double, bool> predicate) =>
        new(Zip(other, (x, y) => predicate(x, y) ? 1d : 0d, out long[] outDims, out _, out _), outDims, Dtype.Bool);

    /// <summary>Applies <paramref name="f"/> to the broadcast pairs of elements.</summary>
    private double[] Zip(Tensor other, Func<double, double, double> f, out long[] outDims, out int[]? ia, out int[]? ib)
    {
        ArgumentNullException.ThrowIfNull(other);
        outDims = BroadcastShape(dims, other.dims);
        ia = Offsets(outDims, dims);
        ib = Offsets(outDims, other.dims);
        double[] a = Data;
        double[] b = other.Data;
        var y = new double[ElementCount(outDims)];
        for (int i = 0; i < y.Length; i++)
        {
            y[i] = f(a[ia?[i] ?? i], b[ib?[i] ?? i]);
        }

        return y;
    }
}
