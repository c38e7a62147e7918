namespace Axiom.Core;

/// <summary>Where a tensor lives. Axiom is managed and CPU only, so <see cref="Cpu"/> is the one device.</summary>
public sealed class Device
{
    private static readonly Device CpuDevice = new();

    private Device()
    {
    }

    /// <summary>Returns the CPU device.</summary>
    public static Device Cpu() => CpuDevice;

    /// <inheritdoc />
    public override string ToString() => "cpu";
}
