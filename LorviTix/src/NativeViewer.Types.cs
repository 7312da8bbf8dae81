using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LorviTix;

// The enums and small value types the NativeViewer parts use.
public partial class NativeViewer
{
    // ApplyQuality has a case for each; the order runs from fastest to finest.
    public enum Quality { ExtraLow, Low, Medium, High, ExtraHigh, Ultra }

    // The lower-case names are what a workstand stores (GalnetraColorState.Mode) and TryRestoreColor
    // reads back. Material shows the models' own colours: no override, the same as Off and Default.
    // Discipline and BuildingLevel are the category and storey colourings, which need BIM semantics.
    public enum ColorMode
    {
        Material,
        Model,
        Category,
        Storey,
        SystemType,
        Off = Material,
        Default = Material,
        Discipline = Category,
        BuildingLevel = Storey,
    }

    public enum ViewportBackground { Light, White, Dark, GradientSky, GradientDark }

    public enum StandardView { Front, Back, Left, Right, Top, Bottom }

    public enum SimilarScope { SameModel, SameType, SameCategory }

    public enum SpaceVisibilityChange { None, Hidden, Restored }

    // Caps take the element's colour or one colour. None (no colour fill) and Color are the names
    // the settings use for the same two styles.
    public enum SectionFill { Element, SingleColor, None = Element, Color = SingleColor }

    // The value is the hatch code the cap shader reads.
    public enum SectionHatch { None, Diagonal, Cross }

    // Auto snaps to a vertex, else an edge, else the surface; Automatic and Single name the same mode.
    public enum MeasureSnapMode { Auto, Vertex, Edge, Surface, Automatic = Auto, Single = Auto }

    public enum MeasureSnapKind { None, Vertex, Edge, Surface }

    public enum MeasureSnapPreparationState { None, Building, Ready, Failed }

    public enum MeasureKind { Horizontal, Vertical, Sloped }

    [Flags]
    public enum WalkKeys { None = 0, Forward = 1, Backward = 2, Left = 4, Right = 8 }

    public enum SectionDirectionCue { Screen, TowardViewer, AwayFromViewer, ShownSide, HiddenSide }

    // Ascending: each phase after Motion restores more of the full-quality frame.
    enum InteractionRenderPhase { Motion, CullRecovery, EdgeRecovery, EffectRecovery, Settled }

    // Detail culling: an instance is dropped when its bounding sphere would be smaller on screen
    // than MinPixels. None culls nothing by size.
    readonly struct CullDetail
    {
        public static CullDetail None => default;
        public readonly bool Active;
        public readonly float EyeX, EyeY, EyeZ, PixelsPerUnit, MinPixels;
        public readonly bool Orthographic;

        public CullDetail(float eyeX, float eyeY, float eyeZ, float pixelsPerUnit, float minPixels, bool orthographic)
        {
            Active = true;
            EyeX = eyeX; EyeY = eyeY; EyeZ = eyeZ;
            PixelsPerUnit = pixelsPerUnit; MinPixels = minPixels;
            Orthographic = orthographic;
        }
    }

    // One glMultiDrawElementsIndirect command: five 32-bit values in the order GL reads them.
    [StructLayout(LayoutKind.Sequential)]
    struct DrawCmd
    {
        public uint Count;
        public uint InstanceCount;
        public uint FirstIndex;
        public int BaseVertex;
        public uint BaseInstance;
    }

    public sealed record HiddenStateSummary(int HiddenElements, int HiddenModels, bool IsolationActive);

    private readonly record struct NavigationMapLayout(double Left, double Top, double Width, double Height);

    // A point in federation (world) coordinates, millimetres.
    public readonly record struct WorldPoint(double X, double Y, double Z);

    private sealed record SectionGripView(
        Grid Root, Ellipse Disc, Canvas ArrowCanvas, Path Shaft, Path Head,
        RotateTransform Rotation, TextBlock DepthCue, ScaleTransform Scale);

    // Timer frequency holder of MsToTicks: TicksPerSecond is the number of timer ticks per second.
    private struct TimerFrequency
    {
        public long TicksPerSecond;
    }
}
