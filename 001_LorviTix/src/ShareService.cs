using System;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorviTix;

public sealed class ShareException : Exception
{
    public ShareException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Progress reported while uploading a share. Fraction is 0..1, or 0 when the total is unknown.</summary>
public sealed record ShareProgress(string Text, long BytesSent, long TotalBytes)
{
    /// <summary>
    /// Divides as double so large byte counts keep a fraction; the clamp holds it in 0..1 even if
    /// BytesSent passes TotalBytes, e.g. 150 of 100 gives 1.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? Math.Clamp(BytesSent / (double)TotalBytes, 0d, 1d) : 0d;
}

/// <summary>Result of a successful upload.</summary>
public sealed record SharedLink(string Url, string Id, bool PasswordProtected, long UploadBytes, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Expiry is derived, never stored, so it always moves with ShareService.Lifetime.
    /// </summary>
    public DateTimeOffset ExpiresAt => CreatedAt + ShareService.Lifetime;
}
