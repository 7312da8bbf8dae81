/*
 * Holds the private data shapes MainWindow uses: a pending workstand restore tied to a source id,
 * a batch of dropped model paths with counts of supported and unsupported files, a sun position
 * with both vector components and angles, element metadata, and parameter samples. The settings
 * classes are mutable and give every property a starting value, so a new instance is complete
 * before anything is loaded.
 */
using System.Windows;

namespace LorviTix;

public partial class MainWindow : Window
{
    private sealed partial record PendingWorkstandRestore(Guid SourceId, GalnetraWorkstand State);

    private sealed record NativeModelDropBatch(IReadOnlyList<string> Paths, int SupportedCount, int UnsupportedCount)
    {
        /// <summary>
        /// One supported file is enough to open a batch. For example, counts of 1 supported and 3
        /// unsupported give true, while 0 supported gives false.
        /// </summary>
        public bool CanOpen => SupportedCount > 0;
    }

    private readonly record struct SunPosition(
        double East,
        double North,
        double Up,
        double Altitude,
        double Azimuth,
        double ProjectAzimuth,
        double UtcOffsetHours);

    private sealed record BasicElementMetadata(string Storey, string ObjectType, string SystemType);

    private sealed record ParameterSample(
        int ModelSlot,
        int LocalIndex,
        ElementInfo Element,
        string PropertySet,
        string Parameter,
        string Value);

    private class AppSettings
    {
        public bool AskedDefault { get; set; }
        public bool ShowGroundCompass { get; set; }
        public bool ShowSunShadow { get; set; }
        public int GroundCompassPreferenceVersion { get; set; }
        public int SunDayOfYear { get; set; }
        public int OwnGeometryEnginePreferenceVersion { get; set; }
        public double SunHour { get; set; }
        public string? ActiveProjectId { get; set; }
        public int QualityProfile { get; set; } = 1;
        public bool AutoQuality { get; set; } = true;
        public int EdgeStyle { get; set; } = -1;
        /// <summary>
        /// Starts from the window's shared DefaultSidebarWidth constant rather than a literal.
        /// </summary>
        public double SidebarWidth { get; set; } = DefaultSidebarWidth;
        public string ViewportBackground { get; set; } = "Light";
        public bool UseOwnGeometryEngine { get; set; } = true;
        public string SectionFill { get; set; } = "element";
        public string SectionFillColor { get; set; } = "#FFFFFF";
        public string SectionHatch { get; set; } = "diagonal";
        /// <summary>
        /// Both lists start out empty rather than null on a new instance, so entries can be added
        /// right away.
        /// </summary>
        public List<RecentItem> Recent { get; set; } = new();
        public List<LocalProject> Projects { get; set; } = new();
    }

    private class RecentItem
    {
        public long Time { get; set; }
        public string Id { get; set; } = "";
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
    }

    private class LocalProject
    {
        public long Updated { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Context { get; set; } = "Eigen project";
        public List<string> ModelPaths { get; set; } = new();
    }
}
