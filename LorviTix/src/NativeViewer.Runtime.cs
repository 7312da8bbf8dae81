#nullable enable

using System.Text.Json;

namespace LorviTix;

public partial class NativeViewer
{
private readonly partial record struct RuntimeElementAnchor(
        int ModelSlot,
        int LocalIndex,
        string Guid,
        SubModel Source);

    public readonly partial record struct SpaceVisibilityResult(SpaceVisibilityChange Change, int Count);
}
