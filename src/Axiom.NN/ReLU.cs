namespace Axiom.NN
{
    using Axiom.Core;

    /// <summary>
    /// Applies the <see cref="Tensor.Relu"/> activation elementwise.
    /// </summary>
    public sealed class ReLU : Module
    {
        /// <inheritdoc/>
        public override Tensor Forward(Tensor input)
        {
            // Fails fast with ArgumentNullException, where calling Relu on null would raise
            // NullReferenceException instead.
            System.ArgumentNullException.ThrowIfNull(input);

            return input.Relu();
        }

        /// <inheritdoc/>
        public override Shape OutputShape(Shape inputShape) => inputShape;
    }
}
