namespace Axiom.NN
{
    using System.Globalization;
    using Axiom.Core;

    /// <summary>
    /// Adds the outputs of one or more branches fed the same input: <c>branches[0](x) + branches[1](x) + …</c>
    /// </summary>
    /// <remarks>
    /// The sum is the only fixed combination here; anything learned about how branches mix belongs
    /// in a branch — a projection, a multilayer perceptron — not in the wrapper itself.
    /// </remarks>
    public sealed class Residual : Module
    {
        private readonly Module[] branches;

        /// <summary>
        /// Initializes a new instance of the <see cref="Residual"/> class.
        /// </summary>
        /// <param name="branches">One or more branches fed the input; their outputs must share a shape.</param>
        public Residual(params Module[] branches)
        {
            System.ArgumentNullException.ThrowIfNull(branches);
            if (branches.Length == 0)
            {
                throw new System.ArgumentException("A residual requires at least one branch.", nameof(branches));
            }

            // A private copy, so later writes to the caller's array leave the branches unchanged.
            this.branches = new Module[branches.Length];
            for (int i = 0; i < branches.Length; i++)
            {
                // Positions become the names "0", "1", …; invariant culture keeps them identical
                // under every locale.
                this.branches[i] = this.RegisterModule(i.ToString(CultureInfo.InvariantCulture), branches[i]);
            }
        }

        /// <inheritdoc/>
        public override Tensor Forward(Tensor input)
        {
            System.ArgumentNullException.ThrowIfNull(input);

            // The first branch seeds the sum, and the constructor's non-empty check guarantees it
            // exists. A single branch returns its output unchanged.
            Tensor sum = this.branches[0].Forward(input);
            for (int i = 1; i < this.branches.Length; i++)
            {
                sum = sum.Add(this.branches[i].Forward(input));
            }

            return sum;
        }

        /// <inheritdoc/>
        public override Shape OutputShape(Shape inputShape) => this.branches[0].OutputShape(inputShape);

        /// <inheritdoc/>
        public override Shape Build(Shape inputShape)
        {
            // Every branch sees the same input, so an unbuilt branch cannot take its width from an
            // earlier one — each is built against the fed shape, just as Forward feeds it. The
            // result is the first branch's built width, which the addition makes the width of all.
            Shape width = this.branches[0].Build(inputShape);
            for (int i = 1; i < this.branches.Length; i++)
            {
                // Built for its effect only; its width must match the first branch's for Add.
                _ = this.branches[i].Build(inputShape);
            }

            return width;
        }
    }
}
