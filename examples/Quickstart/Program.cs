// Quickstart: train a small MLP for one step, save and reload it, and print its summary.
using Axiom.Core;
using Axiom.Memory;
using Axiom.NN;

using var seed = new RandomStateScope(42);

// A made-up batch: four samples of three features, with class labels 0, 1 or 2.
Tensor inputs = Tensor.FromArray(
    [0.5f, -1.0f, 2.0f, 1.5f, 0.0f, -0.5f, -2.0f, 1.0f, 0.5f, 0.3f, 0.3f, 0.3f],
    [4, 3]);
Tensor labels = Tensor.FromArray<long>([0, 1, 2, 1], [4]);

using var model = new Sequential(new Linear(3, 8), new ReLU(), new Linear(8, 3));

// One plain gradient step on every parameter.
Tensor loss = Loss.CrossEntropy(model.Forward(inputs), labels);
Console.WriteLine($"loss before: {loss.ToScalar<float>():F4}");
loss.Backward();
using (new NoGradScope())
{
    foreach (Parameter parameter in model.Parameters())
    {
        Tensor step = parameter.Value.Sub(parameter.Value.Grad()!.Mul(0.1));
        parameter.Value.CopyFromInPlace(step);
    }
}

Tensor after = Loss.CrossEntropy(model.Forward(inputs), labels);
Console.WriteLine($"loss after:  {after.ToScalar<float>():F4}");

// Save, then load into a second model built with another seed: both give the same outputs.
string path = Path.Combine(Path.GetTempPath(), "axiom-quickstart.safetensors");
model.Save(path);
using var reloaded = new Sequential(new Linear(3, 8), new ReLU(), new Linear(8, 3));
reloaded.Load(path);
float[] expected = model.Forward(inputs).ToArray<float>();
float[] actual = reloaded.Forward(inputs).ToArray<float>();
Console.WriteLine($"reloaded outputs equal: {expected.SequenceEqual(actual)}");

Console.WriteLine(model.Summary().Format());
