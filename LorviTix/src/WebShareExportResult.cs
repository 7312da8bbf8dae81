namespace LorviTix;

/// <summary>
/// One browser package made by WebShareExporter: the gzip container, what went in, and what the
/// browser will show differently (Losses, for the user) or drops silently (TechnicalNotes).
/// </summary>
public sealed record WebShareExportResult(
    byte[] Package,
    int ModelCount,
    int ElementCount,
    long UncompressedBytes,
    IReadOnlyList<string> Losses,
    IReadOnlyList<string> TechnicalNotes);

/// <summary>Thrown while packing when the compressed package passes the size limit.</summary>
public sealed class WebPackageTooLargeException : Exception
{
    public WebPackageTooLargeException(long maxPackageBytes)
        : base($"Het webpakket wordt groter dan {maxPackageBytes / 1_048_576.0:N1} MB en kan niet worden gedeeld.")
    {
    }
}
