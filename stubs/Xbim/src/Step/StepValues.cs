// Stand-in for the Xbim toolkit's STEP (ISO 10303-21) parameter values, written for this project; not the toolkit's code.
namespace Xbim.IO.Step21
{
    /// <summary>
    /// Parameter values as parsed: null ($), <see cref="StepDerived"/> (*), long, double, string,
    /// <see cref="StepEnum"/> (.X.), <see cref="StepRef"/> (#n), <see cref="StepTyped"/> (IFCLABEL('x')),
    /// <see cref="StepBinary"/> ("..."), and List&lt;object?&gt; for nested lists.
    /// </summary>
    internal sealed class StepDerived
    {
        public static readonly StepDerived Instance = new();
        StepDerived() { }
        public override string ToString() => "*";
    }

    internal sealed record StepEnum(string Name)
    {
        public override string ToString() => Name;
    }

    internal readonly record struct StepRef(int Label);

    internal sealed record StepTyped(string TypeName, object? Value);

    internal sealed record StepBinary(string Hex);
}
