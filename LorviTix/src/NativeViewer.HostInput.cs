/*
 * Defines value types the viewer exchanges for element picks, section-cap diagnostics,
 * section-drag gestures and camera state. ElementKey names an element by model slot, local index
 * and a Guid string, with hand-written hashing and equality over all three fields.
 * ReviewContextHit pairs a hit with a generation number and judges through HasSurface whether it
 * describes a usable surface.
 */
using System.Collections.Generic;
using Point = System.Windows.Point;
using Vector3 = OpenTK.Mathematics.Vector3;

namespace LorviTix;

public partial class NativeViewer
{
    public readonly partial record struct ElementKey(int ModelSlot, int LocalIndex, string Guid = "")
    {
        public override int GetHashCode()
        {
            // Multiply-and-add combining makes field order matter, so swapping slot and index
            // gives different hashes.
            var hash = EqualityComparer<int>.Default.GetHashCode(ModelSlot) * -1521134295
                + EqualityComparer<int>.Default.GetHashCode(LocalIndex);
            return hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Guid);
        }

        public bool Equals(ElementKey other) =>
            ModelSlot == other.ModelSlot
            && LocalIndex == other.LocalIndex
            && string.Equals(Guid, other.Guid);

        public void Deconstruct(out int ModelSlot, out int LocalIndex, out string Guid)
        {
            ModelSlot = this.ModelSlot;
            LocalIndex = this.LocalIndex;
            Guid = this.Guid;
        }
    }

    public readonly record struct ReviewContextHit(
        ElementKey? Element,
        Vector3 Point,
        int Axis,
        Vector3 Normal,
        long Generation)
    {
        /// <summary>
        /// Normal.LengthSquared must exceed 0.5: (0.6, 0.6, 0) gives 0.72 and passes, while (0.5,
        /// 0.5, 0) gives exactly 0.5 and fails.
        /// </summary>
        public bool HasSurface =>
            Element.HasValue
            && Axis >= 1 && Axis <= 6
            && float.IsFinite(Point.X) && float.IsFinite(Point.Y) && float.IsFinite(Point.Z)
            && float.IsFinite(Normal.X) && float.IsFinite(Normal.Y) && float.IsFinite(Normal.Z)
            && float.IsFinite(Normal.LengthSquared)
            && Normal.LengthSquared > 0.5f;
    }

    public sealed record SectionCapDiagnostics(
        int Models,
        int ModelsReady,
        int Meshes,
        int EligibleMeshes,
        int InwardMeshes,
        long Draws,
        long EligibleDraws,
        long BuildMilliseconds,
        string Errors);

    internal readonly record struct SectionInputGesture(
        Point ViewportStart,
        Point ViewportEnd,
        Point ScreenStart,
        Point ScreenEnd,
        int Face,
        float StartPosition,
        float ExpectedEndPosition,
        float TravelSpan);

    internal readonly record struct CameraInputState(
        Vector3 Eye,
        float Yaw,
        float Pitch);
}
