using ScalarType = TorchSharp.torch.ScalarType;

namespace Axiom.Core;

/// <summary>
/// A dense CPU tensor: one contiguous row-major <see cref="double"/> buffer whatever its dtype,
/// every result rounded to its dtype, with reverse-mode autograd and dispose scopes.
/// </summary>
public sealed partial class Tensor : IDisposable
{
    /// <summary>
    /// Handles are shared by all threads, hence the Interlocked increment.
    /// </summary>
    private static long nextHandle;
    private readonly long[] dims;
    private double[]? data;

    /// <summary>Wraps a buffer (rounded to the dtype in place) and registers it with the current dispose scope.</summary>
    internal Tensor(double[] data, long[] dims, Dtype dtype)
        : this(data, dims, dtype, register: true)
    {
        // The caller's array is rounded in place and becomes the tensor's storage. Float64 is
        // skipped because its Round returns the value unchanged.
        if (dtype != Dtype.Float64)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = dtype.Round(data[i]);
            }
        }
    }

    /// <summary>
    /// This constructor neither rounds nor registers; Saved uses it to share existing storage
    /// outside every scope.
    /// </summary>
    private Tensor(double[] data, long[] dims, Dtype dtype, bool register)
    {
        // An empty shape has an element count of 1, so a rank-0 tensor needs exactly one value.
        if (ElementCount(dims) != data.Length)
        {
            throw new ArgumentException(
                $"{data.Length} values do not fill the shape [{string.Join(", ", dims)}].", nameof(dims));
        }

        this.data = data;
        this.dims = dims;
        Dtype = dtype;
        // Handles start at 1 and are unique within the process.
        Handle = Interlocked.Increment(ref nextHandle);
        if (register)
        {
            DisposeScope.Register(Handle, this);
        }
    }

    /// <summary>Gets the element type.</summary>
    public Dtype Dtype { get; }

    /// <summary>Gets the device: always the CPU.</summary>
    public Device Device => Device.Cpu();

    /// <summary>Gets the shape.</summary>
    public Shape Shape => new(dims);

    /// <summary>Gets the number of dimensions.</summary>
    public int Rank => dims.Length;

    /// <summary>Gets the number of elements.</summary>
    public long Count => dims.Length == 0 ? 1 : ElementCount(dims);

    /// <summary>Gets the handle that identifies this tensor to the dispose scopes.</summary>
    public long Handle { get; }

    /// <summary>Gets the storage, throwing once the tensor is disposed.</summary>
    internal double[] Data => data ?? throw new ObjectDisposedException(nameof(Tensor));

    /// <summary>Gets the dimensions (not to be modified).</summary>
    internal long[] Dims => dims;

    /// <summary>Creates a tensor of zeros.</summary>
    /// <param name="shape">The shape.</param>
    /// <param name="dtype">The dtype, or <see langword="null"/> for <see cref="Dtype.Default"/>.</param>
    /// <param name="device">The device, or <see langword="null"/> for the CPU.</param>
    public static Tensor Zeros(ReadOnlySpan<long> shape, Dtype? dtype = null, Device? device = null) =>
        Full(shape, 0d, dtype, device);

    /// <summary>Creates a tensor filled with one value.</summary>
    /// <param name="shape">The shape.</param>
    /// <param name="value">The fill value.</param>
    /// <param name="dtype">The dtype, or <see langword="null"/> for <see cref="Dtype.Default"/>.</param>
    /// <param name="device">The device, or <see langword="null"/> for the CPU.</param>
    public static Tensor Full(ReadOnlySpan<long> shape, Scalar value, Dtype? dtype = null, Device? device = null)
    {
        long[] dims = shape.ToArray();
        var values = new double[ElementCount(dims)];
        // The fill value is rounded by the constructor, so Full with 2.7 and Int64 holds 2.
        Array.Fill(values, value.Value);
        return new Tensor(values, dims, dtype ?? Dtype.Default);
    }

    /// <summary>Creates a tensor from values laid out row-major; the dtype defaults to the element type's.</summary>
    /// <typeparam name="T">The element type: a number or bool.</typeparam>
    /// <param name="values">The values.</param>
    /// <param name="shape">The shape, or empty for a 1-D tensor of all the values.</param>
    /// <param name="dtype">The dtype, or <see langword="null"/> for the one matching <typeparamref name="T"/>.</param>
    /// <param name="device">The device, or <see langword="null"/> for the CPU.</param>
    public static Tensor FromArray<T>(T[] values, ReadOnlySpan<long> shape = default, Dtype? dtype = null, Device? device = null)
        where T : struct
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty shape gives a 1-D tensor of every value, so this overload cannot build a rank-0
        // tensor.
        long[] dims = shape.IsEmpty ? [values.Length] : shape.ToArray();
        var data = new double[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            data[i] = values[i] is bool flag ? (flag ? 1d : 0d) : values[i] is Half half ? (double)half : Convert.ToDouble(values[i]);
        }

        // Types not listed in DtypeOf, such as float, byte or short, map to Float32.
        return new Tensor(data, dims, dtype ?? DtypeOf<T>());
    }

    /// <summary>Creates a tensor from values laid out row-major, with the dtype matching <typeparamref name="T"/>.</summary>
    /// <typeparam name="T">The element type: a number or bool.</typeparam>
    /// <param name="values">The values.</param>
    /// <param name="shape">The shape.</param>
    /// <param name="device">The device, or <see langword="null"/> for the CPU.</param>
    public static Tensor FromArray<T>(T[] values, ReadOnlySpan<long> shape, Device? device)
        where T : struct => FromArray(values, shape, null, device);

    /// <summary>Creates a tensor of this shape and dtype filled with one value.</summary>
    /// <param name="value">The fill value.</param>
    public Tensor FullLike(Scalar value) => Full(dims, value, Dtype);

    /// <summary>Copies the tensor; the copy stays in the graph.</summary>
    public Tensor Clone() => new Tensor((double[])Data.Clone(), dims, Dtype).Record(g => [g], this);

    /// <summary>Copies the tensor out of the graph.</summary>
    public Tensor Detach() => new((double[])Data.Clone(), dims, Dtype);

    /// <summary>Overwrites this tensor's own storage with another's values (no graph is recorded).</summary>
    /// <param name="source">A tensor of the same shape.</param>
    public void CopyFromInPlace(Tensor source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only the shapes must match; the values are rounded to this tensor's dtype, not the
        // source's.
        EnsureSameShape(source, nameof(source));
        double[] target = Data;
        double[] values = source.Data;
        for (int i = 0; i < target.Length; i++)
        {
            target[i] = Dtype.Round(values[i]);
        }
    }

    /// <summary>Converts to a binding-layer scalar type.</summary>
    /// <param name="scalarType">The target type.</param>
    public Tensor To(ScalarType scalarType) => Cast(Dtype.FromRaw(scalarType));

    /// <summary>Converts to a binding-layer scalar type (the binding layer's full call form).</summary>
    /// <param name="scalarType">The target type.</param>
    /// <param name="nonBlocking">Unused on the CPU.</param>
    /// <param name="copy">Unused: a conversion always copies.</param>
    /// <param name="device">Unused: the CPU is the one device.</param>
    public Tensor To(ScalarType scalarType, bool nonBlocking, bool copy, Device? device) => To(scalarType);

    /// <summary>Converts to another tensor's dtype.</summary>
    /// <param name="other">The tensor whose dtype to take.</param>
    public Tensor To(Tensor other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Cast(other.Dtype);
    }

    /// <summary>Converts to a dtype; between floating types the gradient flows.</summary>
    /// <param name="dtype">The target dtype.</param>
    public Tensor Cast(Dtype dtype)
    {
        ArgumentNullException.ThrowIfNull(dtype);
        // The buffer is cloned because the constructor rounds it in place, which would alter the
        // source otherwise.
        var result = new Tensor((double[])Data.Clone(), dims, dtype);
        // Casting to an integer or Bool records no backward function, so the gradient stops there.
        // For a float target, the gradient is cast back to the source dtype.
        return dtype.IsFloatingPoint ? result.Record(g => [g.Cast(Dtype)], this) : result;
    }

    /// <summary>Copies the values out as doubles.</summary>
    public double[] ToArray() => (double[])Data.Clone();

    /// <summary>Copies the values out as <typeparamref name="T"/>.</summary>
    /// <typeparam name="T">A number type or bool.</typeparam>
    public T[] ToArray<T>()
        where T : struct
    {
        double[] values = Data;
        var result = new T[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            result[i] = ConvertTo<T>(values[i]);
        }

        return result;
    }

    /// <summary>Reads the single value of a one-element tensor.</summary>
    /// <typeparam name="T">A number type or bool.</typeparam>
    public T ToScalar<T>()
        where T : struct
    {
        if (Count != 1)
        {
            throw new InvalidOperationException($"ToScalar needs a one-element tensor, got shape {Shape}.");
        }

        return ConvertTo<T>(Data[0]);
    }

    /// <summary>Releases the storage; using the tensor afterwards throws <see cref="ObjectDisposedException"/>.</summary>
    public void Dispose()
    {
        // Only this tensor's reference is dropped; Saved tensors share the array and can still
        // read it.
        data = null;
    }

    internal static long ElementCount(long[] dims)
    {
        long count = 1;
        foreach (long dim in dims)
        {
            // Any zero dimension gives 0, and an empty shape gives 1.
            count *= dim;
        }

        return count;
    }

    /// <summary>Normalizes a possibly negative axis.</summary>
    internal int Axis(long dim, string name = "dim")
    {
        // A negative axis counts from the end, so -1 on a rank-3 tensor is 2.
        long axis = dim < 0 ? dim + Rank : dim;
        // A rank-0 tensor accepts only axis 0; -1 normalizes to -1 and throws.
        if (axis < 0 || axis >= Math.Max(Rank, 1))
        {
            throw new ArgumentOutOfRangeException(name, dim, $"Axis out of range for a rank-{Rank} tensor.");
        }

        return (int)axis;
    }

    internal void EnsureSameShape(Tensor other, string name)
    {
        if (!dims.AsSpan().SequenceEqual(other.dims))
        {
            throw new ArgumentException($"Shape mismatch: {Shape} against {other.Shape}.", name);
        }
    }

    /// <summary>A tensor that shares this storage, outside every scope: what backward functions keep.</summary>
    internal Tensor Saved() => new(Data, dims, Dtype, register: false);

    private static Dtype DtypeOf<T>() => typeof(T) switch
    {
        var t when t == typeof(long) || t == typeof(int) => Dtype.Int64,
        var t when t == typeof(sbyte) => Dtype.Int8,
        var t when t == typeof(bool) => Dtype.Bool,
        var t when t == typeof(double) => Dtype.Float64,
        var t when t == typeof(Half) => Dtype.Float16,
        _ => Dtype.Float32,
    };

    private static T ConvertTo<T>(double value)
        where T : struct
    {
        if (typeof(T) == typeof(bool))
        {
            // Any nonzero value, NaN included, reads as true.
            return (T)(object)(value != 0d);
        }

        if (typeof(T) == typeof(Half))
        {
            return (T)(object)(Half)value;
        }

        // Conversion to an integer type rounds to the nearest even value (2.5 gives 2) and throws
        // OverflowException when the value is out of range.
        return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
}
