/*
 * Defines read-only record structs that snapshot NativeViewer display-quality settings and sun and
 * shadow state; being records, they compare by value.
 */
namespace LorviTix;

public partial class NativeViewer
{
    /// <summary>
    /// ShadowSize is the only optional parameter and defaults to 0, so the record can be
    /// constructed from the sixteen preceding arguments alone.
    /// </summary>
    public readonly record struct DisplaySettingsDiagnostics(
        Quality UserQuality, Quality EffectiveQuality, bool AutoQuality, int MsaaSamples,
        int Supersample, bool SsaoDesired, bool ShadowsDesired, int EdgeStyle,
        bool EdgeDesired, bool EdgeActive, float EdgeAlpha, int EdgeRadius,
        bool UsesCompositionClock, bool PumpActive, long RenderFrames,
        long CompositionTicks, int ShadowSize = 0);
    public readonly record struct SunDiagnostics(bool Enabled, double East, double North, double Up, bool AboveHorizon, bool ShadowDirty, bool SectionShadowDeferred, bool ShadowClipActive, bool ShadowClipFreePlane, long ShadowRenders, int MainFilterSamples, int EffectiveShadowComparisons, bool HardwareLinearPcf);
}
