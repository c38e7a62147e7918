namespace Axiom.NN
{
    using Axiom.Core;

    /// <summary>
    /// An owned, value-independent copy of a model's parameters, made by
    /// <see cref="Module.CaptureParameters"/>.
    /// </summary>
    /// <remarks>
    /// Dispose the snapshot to release the copies.
    /// </remarks>
    public sealed class ParameterSnapshot : System.IDisposable
    {
        private readonly System.Collections.Generic.Dictionary<string, Tensor> values;
        private bool disposed;

        internal ParameterSnapshot(System.Collections.Generic.Dictionary<string, Tensor> values) => this.values = values;

        internal System.Collections.Generic.IReadOnlyDictionary<string, Tensor> Values
        {
            get
            {
                System.ObjectDisposedException.ThrowIf(this.disposed, this);
                return this.values;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            // Marked disposed before the tensors are released, so a second call returns at once
            // even if a release throws partway.
            this.disposed = true;
            foreach (Tensor value in this.values.Values)
            {
                value.Dispose();
            }

            // After clearing, the snapshot holds no references to the released tensors.
            this.values.Clear();
        }
    }
}
