namespace Axiom.NN
{
    using Axiom.Core;
    using Axiom.Memory;

    /// <summary>
    /// A shared key-value store that keeps the attention cache in fixed-size blocks drawn from
    /// one pool.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An <see cref="AttentionCache"/> belongs to one decode and pads every slot to a common length, so N
    /// sequences carry N independent buffers. A paged cache instead owns a single pool of <c>NumKvHeads × BlockSize × HeadDim</c> blocks that
    /// every admitted sequence draws from, block by block as it grows. Ragged lengths cost no
    /// padding, and retiring a sequence returns its blocks to the pool for reuse — the basis of
    /// continuous batching, where the batch composition changes between steps.
    /// </para>
    /// <para>
    /// Given the ids of the sequences to attend, <see cref="Gather"/> returns an aligned
    /// <c>[N, NumKvHeads, L, HeadDim]</c> history plus an additive mask, which is
    /// <see langword="null"/> when every sequence has the same length so the equal path stays
    /// mask-free. The gathered history is a plain dense tensor.
    /// </para>
    /// </remarks>
    public sealed class PagedKvCache : System.IDisposable
    {
        private readonly int numKvHeads;
        private readonly int headDim;
        private readonly int blockSize;
        private readonly int blockCapacity;
        private readonly Dtype dtype;
        private readonly Device? device;

        // Each block owns its own key and value tensor. Retiring a sequence disposes its blocks'
        // tensors and returns the blocks to the pool.
        private readonly Tensor?[] keyBlocks;
        private readonly Tensor?[] valueBlocks;
        private readonly System.Collections.Generic.Stack<int> freeBlocks;
        private readonly System.Collections.Generic.Dictionary<int, Sequence> sequences = [];
        private int nextSequenceId;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="PagedKvCache"/> class.
        /// </summary>
        /// <param name="numKvHeads">The number of key-value heads per sequence.</param>
        /// <param name="headDim">The per-head width.</param>
        /// <param name="blockSize">The number of time steps every block holds; memory grows a block at a time.</param>
        /// <param name="blockCapacity">The pool size; allocation fails once every block is held by a live sequence.</param>
        /// <param name="dtype">The element type of the cached values.</param>
        /// <param name="device">The device to cache on; <see langword="null"/> uses the current device.</param>
        public PagedKvCache(int numKvHeads, int headDim, int blockSize, int blockCapacity, Dtype dtype, Device? device = null)
        {
            System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numKvHeads);
            System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headDim);
            System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockSize);
            System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockCapacity);

            this.numKvHeads = numKvHeads;
            this.headDim = headDim;
            this.blockSize = blockSize;
            this.blockCapacity = blockCapacity;
            this.dtype = dtype;
            this.device = device;
            this.keyBlocks = new Tensor?[blockCapacity];
            this.valueBlocks = new Tensor?[blockCapacity];
            this.freeBlocks = new System.Collections.Generic.Stack<int>(blockCapacity);
            // Pushing in reverse makes Pop hand out block 0 first, then 1, and so on.
            for (int b = blockCapacity - 1; b >= 0; b--)
            {
                this.freeBlocks.Push(b);
            }
        }

        /// <summary>
        /// Gets the number of time steps each block holds.
        /// </summary>
        public int BlockSize => this.blockSize;

        /// <summary>
        /// Gets the pool size in blocks.
        /// </summary>
        public int BlockCapacity => this.blockCapacity;

        /// <summary>
        /// Gets the number of blocks currently free for allocation.
        /// </summary>
        public int FreeBlockCount => this.freeBlocks.Count;

        /// <summary>
        /// Gets the number of blocks currently held by live sequences.
        /// </summary>
        public int BlocksInUse => this.blockCapacity - this.freeBlocks.Count;

        /// <summary>
        /// Gets the number of key-value heads per sequence.
        /// </summary>
        public int NumKvHeads => this.numKvHeads;

        /// <summary>
        /// Gets the per-head width.
        /// </summary>
        public int HeadDim => this.headDim;

        /// <summary>
        /// Gets the number of sequences currently admitted.
        /// </summary>
        public int ActiveSequenceCount => this.sequences.Count;

        /// <summary>
        /// Admits a sequence and returns its id. Its positions are claimed as they are appended.
        /// </summary>
        /// <returns>The id to pass to <see cref="Append"/>, <see cref="Gather"/> and <see cref="Retire"/>.</returns>
        public int Admit()
        {
            System.ObjectDisposedException.ThrowIf(this.disposed, this);
            // Ids only increase and are never reused, so a retired id keeps failing in Get.
            int id = this.nextSequenceId++;
            this.sequences[id] = new Sequence();
            return id;
        }

        /// <summary>
        /// Retires a sequence and returns its blocks to the pool, making them available to
        /// sequences admitted afterwards — the operation that keeps a long run's memory bounded
        /// by the blocks live at once rather than by its total length.
        /// </summary>
        /// <param name="sequenceId">An id returned by <see cref="Admit"/> that has not been retired.</param>
        public void Retire(int sequenceId)
        {
            Sequence sequence = this.Get(sequenceId);
            foreach (int block in sequence.Blocks)
            {
                this.FreeBlock(block);
            }

            // Removal comes after the blocks are freed. A second Retire of the same id throws in
            // Get.
            _ = this.sequences.Remove(sequenceId);
        }

        /// <summary>
        /// Gets the number of positions cached for a sequence.
        /// </summary>
        /// <param name="sequenceId">An id returned by <see cref="Admit"/>.</param>
        public int LengthOf(int sequenceId) => this.Get(sequenceId).Length;

        /// <summary>
        /// Appends one <c>[NumKvHeads, T, HeadDim]</c> key and value slice to each sequence, in
        /// order. Slice <c>[i]</c> belongs to <paramref name="sequenceIds"/><c>[i]</c>. Only the
        /// head and width axes must match the cache, because that is what the pool stores.
        /// </summary>
        /// <param name="sequenceIds">The sequences the slices belong to, aligned with the leading axis of both tensors.</param>
        /// <param name="key">A rank-four <c>[N, NumKvHeads, T, HeadDim]</c> key slice.</param>
        /// <param name="value">A rank-four <c>[N, NumKvHeads, T, HeadDim]</c> value slice that shares the key's position axis.</param>
        public void Append(System.Collections.Generic.IReadOnlyList<int> sequenceIds, Tensor key, Tensor value)
        {
            System.ObjectDisposedException.ThrowIf(this.disposed, this);
            System.ArgumentNullException.ThrowIfNull(sequenceIds);
            System.ArgumentNullException.ThrowIfNull(key);
            System.ArgumentNullException.ThrowIfNull(value);
            this.EnsureAppendShape(key, sequenceIds.Count, nameof(key));
            this.EnsureAppendShape(value, sequenceIds.Count, nameof(value));

            long appended = key.Shape[2];
            if (value.Shape[2] != appended)
            {
                throw new System.ArgumentException($"{nameof(PagedKvCache)}.{nameof(this.Append)} requires the key and value position axes to agree, got {appended} and {value.Shape[2]}.", nameof(value));
            }

            // The blocks every row needs are counted first, so an exhausted pool appends no row.
            int needed = 0;
            foreach (int id in sequenceIds)
            {
                Sequence sequence = this.Get(id);
                // This is a ceiling division: blocks needed after the append minus blocks already
                // held. Example: block size 4, length 6 (2 blocks) and 3 appended give ceil(9 / 4)
                // = 3, so 1 more block.
                needed += ((sequence.Length + (int)appended + this.blockSize - 1) / this.blockSize) - sequence.Blocks.Count;
            }

            // The check runs before any write, so a refused append leaves every sequence
            // unchanged.
            if (needed > this.freeBlocks.Count)
            {
                throw new System.InvalidOperationException($"{nameof(PagedKvCache)} pool exhausted: the append needs {needed} blocks and {this.freeBlocks.Count} are free. Retire sequences or raise blockCapacity.");
            }

            // Rows are appended one sequence at a time, each into its own block list. The row
            // views are disposed once the row has been written.
            for (int row = 0; row < sequenceIds.Count; row++)
            {
                Sequence sequence = this.Get(sequenceIds[row]);
                using Tensor keyRow = key.Select(0, row);
                using Tensor valueRow = value.Select(0, row);
                this.AppendRow(sequence, keyRow, valueRow, (int)appended);
            }
        }

        /// <summary>
        /// Gathers the cached history of each sequence. Each multi-block sequence is first
        /// assembled as one contiguous <c>[NumKvHeads, L, HeadDim]</c> slice; a single-block
        /// sequence reads the block tensor directly with no copy. Shorter sequences are
        /// right-padded to the longest, and the mask marks the padding as negative infinity.
        /// </summary>
        /// <param name="sequenceIds">The sequences to attend, in batch order: row <c>i</c> pairs with <paramref name="sequenceIds"/><c>[i]</c>.</param>
        /// <param name="maskDtype">The element type of the returned mask.</param>
        /// <returns>
        /// Key and value histories of shape <c>[N, NumKvHeads, L, HeadDim]</c> with
        /// <c>L = max(length)</c>, and the mask <c>[N, 1, 1, L]</c> — <see langword="null"/> when
        /// every sequence has the same length, so the equal path stays mask-free.
        /// </returns>
        public (Tensor key, Tensor value, Tensor? mask) Gather(System.Collections.Generic.IReadOnlyList<int> sequenceIds, Dtype maskDtype)
        {
            System.ObjectDisposedException.ThrowIf(this.disposed, this);
            System.ArgumentNullException.ThrowIfNull(sequenceIds);
            if (sequenceIds.Count == 0)
            {
                throw new System.ArgumentException($"{nameof(PagedKvCache)}.{nameof(this.Gather)} requires at least one sequence.", nameof(sequenceIds));
            }

            var rows = new Sequence[sequenceIds.Count];
            int maxLength = 0;
            for (int i = 0; i < sequenceIds.Count; i++)
            {
                Sequence sequence = this.Get(sequenceIds[i]);
                // An empty sequence holds no blocks to read. A row that was all padding would also
                // softmax over only negative infinity and give NaN.
                if (sequence.Length == 0)
                {
                    throw new System.ArgumentException($"{nameof(PagedKvCache)}.{nameof(this.Gather)} cannot read sequence {sequenceIds[i]} because it has no cached positions.", nameof(sequenceIds));
                }

                rows[i] = sequence;
                maxLength = System.Math.Max(maxLength, sequence.Length);
            }

            var keyRows = new Tensor[rows.Length];
            var valueRows = new Tensor[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                keyRows[i] = this.GatherRow(this.keyBlocks, rows[i], maxLength);
                valueRows[i] = this.GatherRow(this.valueBlocks, rows[i], maxLength);
            }

            // Stack copies the rows into new [N, NumKvHeads, L, HeadDim] tensors, so the per-row
            // tensors can be disposed. The caller owns the returned tensors.
            Tensor key = Tensor.Stack(keyRows, 0);
            Tensor value = Tensor.Stack(valueRows, 0);
            foreach (Tensor row in keyRows)
            {
                row.Dispose();
            }

            foreach (Tensor row in valueRows)
            {
                row.Dispose();
            }

            Tensor? mask = this.BuildMask(rows, maxLength, maskDtype);
            return (key, value, mask);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Dispose is idempotent. Every later public call fails through the disposed check.
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            for (int i = 0; i < this.blockCapacity; i++)
            {
                this.keyBlocks[i]?.Dispose();
                this.valueBlocks[i]?.Dispose();
                this.keyBlocks[i] = null;
                this.valueBlocks[i] = null;
            }
        }

        private void AppendRow(Sequence sequence, Tensor keyRow, Tensor valueRow, int count)
        {
            int appended = 0;
            while (appended < count)
            {
                // Slot and offset come from the current length. Example: length 6 with block size
                // 4 gives slot 1, offset 2. The slot equals the block count only when every held
                // block is full, so each iteration adds at most one block.
                int offset = sequence.Length % this.blockSize;
                int slot = sequence.Length / this.blockSize;
                if (slot == sequence.Blocks.Count)
                {
                    sequence.Blocks.Add(this.AllocateBlock());
                }

                int block = sequence.Blocks[slot];
                // A run fills up to the block's end or to the rows left. Example: offset 2, block
                // size 4 and 5 left give a run of 2, then the next run starts at offset 0.
                int run = System.Math.Min(this.blockSize - offset, count - appended);
                using Tensor keySlice = keyRow.Narrow(1, appended, run);
                using Tensor valueSlice = valueRow.Narrow(1, appended, run);
                using Tensor index = this.PositionIndex(offset, run);
                // Axis 1 is the position axis of the [NumKvHeads, BlockSize, HeadDim] block.
                this.keyBlocks[block] = WriteBlock(this.keyBlocks[block]!, index, keySlice);
                this.valueBlocks[block] = WriteBlock(this.valueBlocks[block]!, index, valueSlice);
                // The length advances only after both key and value have been written for the run.
                sequence.Length += run;
                appended += run;
            }
        }

        // IndexCopy produces a fresh tensor, so the block's old handle is stale once the new one
        // holds the write. Dispose-before-replace keeps the pool's footprint flat.
        private static Tensor WriteBlock(Tensor block, Tensor index, Tensor slice)
        {
            // The copy is created in whatever dispose scope is current during the append, so it
            // must be detached before the old block is disposed.
            Tensor updated = Persist(block.IndexCopy(1, index, slice));
            block.Dispose();
            return updated;
        }

        private Tensor GatherRow(Tensor?[] pool, Sequence sequence, int maxLength)
        {
            // A multi-block sequence is assembled with Cat; a single-block sequence can read the
            // block tensor directly.
            Tensor raw;
            bool assembled;
            if (sequence.Blocks.Count == 1)
            {
                // This is the pool's own tensor, so assembled stays false and it is never disposed
                // here. Disposing it would destroy the cached block.
                raw = pool[sequence.Blocks[0]]!;
                assembled = false;
            }
            else
            {
                var parts = new Tensor[sequence.Blocks.Count];
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = pool[sequence.Blocks[i]]!;
                }

                // The concatenation holds Blocks.Count × BlockSize steps, more than Length when
                // the last block is partly filled, so it is narrowed below.
                raw = Tensor.Cat(parts, 1);
                assembled = true;
            }

            Tensor fitted;
            if (sequence.Length == maxLength)
            {
                fitted = raw.Narrow(1, 0, sequence.Length);
            }
            else
            {
                using Tensor sliced = raw.Narrow(1, 0, sequence.Length);
                using Tensor padding = Tensor.Zeros([this.numKvHeads, maxLength - sequence.Length, this.headDim], this.dtype, this.device);
                fitted = Tensor.Cat([sliced, padding], 1);
            }

            if (assembled)
            {
                raw.Dispose();
            }

            return fitted;
        }

        private Tensor? BuildMask(Sequence[] rows, int maxLength, Dtype maskDtype)
        {
            bool ragged = false;
            foreach (Sequence sequence in rows)
            {
                if (sequence.Length != maxLength)
                {
                    ragged = true;
                    break;
                }
            }

            if (!ragged)
            {
                // With equal lengths no mask is built, so callers must accept null.
                return null;
            }

            // The mask is built on the host in double precision, then cast to the requested dtype.
            var values = new double[rows.Length * maxLength];
            for (int b = 0; b < rows.Length; b++)
            {
                for (int i = 0; i < maxLength; i++)
                {
                    // A value of 0 keeps a position, and negative infinity drives its softmax
                    // weight to zero. Example: lengths 3 and 1 give rows [0, 0, 0] and [0, -inf,
                    // -inf].
                    values[(b * maxLength) + i] = i < rows[b].Length ? 0d : double.NegativeInfinity;
                }
            }

            // The shape [N, 1, 1, L] broadcasts over heads and query positions.
            Tensor created = Tensor.FromArray<double>(values, [rows.Length, 1, 1, maxLength], this.device);
            if (maskDtype.Equals(Dtype.Float64))
            {
                return created;
            }

            Tensor cast = created.To(maskDtype.Raw, false, false, null);
            created.Dispose();
            return cast;
        }

        private int AllocateBlock()
        {
            if (this.freeBlocks.Count == 0)
            {
                throw new System.InvalidOperationException($"{nameof(PagedKvCache)} pool exhausted: all {this.blockCapacity} blocks are in use. Retire sequences or raise blockCapacity.");
            }

            int id = this.freeBlocks.Pop();

            // Detach: the pooled block outlives the scope it is created in.
            this.keyBlocks[id] = Persist(Tensor.Zeros([this.numKvHeads, this.blockSize, this.headDim], this.dtype, this.device));
            this.valueBlocks[id] = Persist(Tensor.Zeros([this.numKvHeads, this.blockSize, this.headDim], this.dtype, this.device));
            return id;
        }

        private void FreeBlock(int id)
        {
            this.keyBlocks[id]?.Dispose();
            this.valueBlocks[id]?.Dispose();
            this.keyBlocks[id] = null;
            this.valueBlocks[id] = null;
            // The stack is LIFO, so the most recently freed block is the next one allocated.
            this.freeBlocks.Push(id);
        }

        // A one-dimensional [run] index of the positions start..start+run within a block.
        private Tensor PositionIndex(int start, int run)
        {
            long[] index = new long[run];
            for (int i = 0; i < run; i++)
            {
                // Example: start 2 and run 3 give [2, 3, 4].
                index[i] = start + i;
            }

            return Tensor.FromArray<long>(index, [run], this.device);
        }

        private void EnsureAppendShape(Tensor tensor, int rows, string name)
        {
            if (tensor.Rank != 4)
            {
                throw new System.ArgumentException($"{nameof(PagedKvCache)}.{nameof(this.Append)} requires a rank-four [N, NumKvHeads, T, HeadDim] {name}, got rank {tensor.Rank}.", name);
            }

            if (tensor.Shape[0] != rows)
            {
                throw new System.ArgumentException($"{nameof(PagedKvCache)}.{nameof(this.Append)} expects {rows} rows to match the sequence count, got {tensor.Shape[0]} for {name}.", name);
            }

            // Only the head and width axes are checked; the position axis T may be any length.
            if (tensor.Shape[1] != this.numKvHeads || tensor.Shape[3] != this.headDim)
            {
                throw new System.ArgumentException($"{nameof(PagedKvCache)}.{nameof(this.Append)} expects {name} heads {this.numKvHeads} and head width {this.headDim}, got {tensor.Shape[1]} and {tensor.Shape[3]}.", name);
            }
        }

        private Sequence Get(int sequenceId)
        {
            System.ObjectDisposedException.ThrowIf(this.disposed, this);
            if (!this.sequences.TryGetValue(sequenceId, out Sequence? sequence))
            {
                throw new System.ArgumentException($"{nameof(PagedKvCache)} has no live sequence {sequenceId}.", nameof(sequenceId));
            }

            return sequence;
        }

        // Detaches a tensor from its birth scope so it outlives it; without this, a block tensor
        // allocated while a decode step's scope is current would be freed at the end of that step.
        private static Tensor Persist(Tensor tensor)
        {
            DisposeScope.Current?.Detach(tensor.Handle);
            return tensor;
        }

        private sealed class Sequence
        {
            public int Length { get; set; }

            public System.Collections.Generic.List<int> Blocks { get; } = [];
        }
    }
}
