/*
 * Declares immutable records that snapshot color-legend entries and color-rendering counters for
 * NativeViewer.
 */
namespace LorviTix;

public partial class NativeViewer
{
    public sealed record ColorLegendEntry(string Label, string HexColor, int ElementCount);
    public readonly record struct ColorDiagnostics(ColorMode Mode, int TextureBytes, long TextureUploads, int DrawCalls, int GpuResources, int LegendItems, int TintedElements);
}
