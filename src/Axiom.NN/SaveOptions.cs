namespace Axiom.NN;

/// <summary>
/// Layout policy for <see cref="Module.Save"/>: when the parameter and
/// buffer blobs exceed <see cref="MaxShardSize"/>, they roll into numbered
/// <c>{basename}-{NNNNN}-of-{MMMMM}.safetensors</c> shards named from the caller's path, with a
/// sidecar index recording each tensor's shard.
/// </summary>
public sealed class SaveOptions
{
    /// <summary>
    /// Maximum bytes per parameter/buffer shard. A blob that alone exceeds the cap gets its
    /// own oversize shard rather than splitting mid-tensor. Default ~5 GB — the conventional
    /// checkpoint-shard cap; set <see cref="long.MaxValue"/> to force single-file output.
    /// </summary>
    public long MaxShardSize { get; init; } = 5_000_000_000;
}
