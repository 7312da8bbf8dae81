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

/// <summary>
/// Encrypts a web package (AES-256-GCM), uploads it to <c>{base}deel/{id}</c> and builds the share link.
/// The key (or, with a password, the PBKDF2 salt and iteration count) travels only in the link fragment,
/// so the server stores ciphertext it cannot read.
/// </summary>
public static class ShareService
{
    /// <summary>Share host used when no base is given (the code names no production host).</summary>
    public const string BaseUrlEnvironmentVariable = "BRIVATO_SHARE_BASE";
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);
    const int KeyBytes = 32;
    const int NonceBytes = 12;
    const int TagBytes = 16;
    const int SaltBytes = 16;
    const int PasswordIterations = 600_000;
    const int UploadChunkBytes = 64 * 1024;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>32 lowercase hex characters (128 random bits).</summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Package layout: nonce (12) | ciphertext | tag (16). Without a password the key is random and returned; with one it is derived and Key is null.</summary>
    public static EncryptedShare Encrypt(byte[] package, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        var salt = password == null ? [] : RandomNumberGenerator.GetBytes(SaltBytes);
        var key = password == null ? RandomNumberGenerator.GetBytes(KeyBytes) : DeriveKey(password, salt, PasswordIterations);
        var output = new byte[NonceBytes + package.Length + TagBytes];
        var nonce = output.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(key, TagBytes))
            aes.Encrypt(nonce, package, output.AsSpan(NonceBytes, package.Length), output.AsSpan(NonceBytes + package.Length, TagBytes));
        return password == null
            ? new EncryptedShare(output, key, null!, 0)
            : new EncryptedShare(output, null!, salt, PasswordIterations);
    }

    /// <summary>Throws CryptographicException when the key is wrong or the package was altered.</summary>
    public static byte[] Open(byte[] package, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(key);
        if (package.Length < NonceBytes + TagBytes)
            throw new CryptographicException("Het pakket is te kort.");
        var plain = new byte[package.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        aes.Decrypt(package.AsSpan(0, NonceBytes), package.AsSpan(NonceBytes, plain.Length), package.AsSpan(NonceBytes + plain.Length, TagBytes), plain);
        return plain;
    }

    /// <summary>PBKDF2-SHA256 over the NFC form of the password, so composed and decomposed input give the same key.</summary>
    public static byte[] DeriveKey(string password, byte[] salt, int iterations)
    {
        ArgumentNullException.ThrowIfNull(password);
        var bytes = System.Text.Encoding.UTF8.GetBytes(password.Normalize(System.Text.NormalizationForm.FormC));
        return Rfc2898DeriveBytes.Pbkdf2(bytes, salt, iterations, HashAlgorithmName.SHA256, KeyBytes);
    }

    /// <summary><c>{base}#d={id}&amp;k={key}</c>, or <c>{base}#d={id}&amp;s={salt}&amp;i={iterations}</c> for a password share.</summary>
    public static string BuildUrl(string baseUrl, string id, EncryptedShare share)
    {
        var fragment = share.Key != null
            ? $"#d={id}&k={Base64Url(share.Key)}"
            : $"#d={id}&s={Base64Url(share.Salt)}&i={share.Iterations}";
        return baseUrl + fragment;
    }

    public static ShareLinkParts ParseUrl(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        var hash = url.IndexOf('#');
        if (hash < 0) throw new ShareException("De link bevat geen deelgegevens.");
        string? id = null, k = null, s = null, i = null;
        foreach (var pair in url[(hash + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            var value = pair[(eq + 1)..];
            switch (pair[..eq])
            {
                case "d": id = value; break;
                case "k": k = value; break;
                case "s": s = value; break;
                case "i": i = value; break;
            }
        }
        if (id == null || id.Length != 32 || !id.All(Uri.IsHexDigit))
            throw new ShareException("De link bevat geen geldige deel-id.");
        try
        {
            if (k != null) return new ShareLinkParts(id, FromBase64Url(k), null!, 0);
            if (s != null && int.TryParse(i, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var iterations) && iterations > 0)
                return new ShareLinkParts(id, null!, FromBase64Url(s), iterations);
        }
        catch (FormatException e) { throw new ShareException("De sleutel in de link is ongeldig.", e); }
        throw new ShareException("De link bevat geen sleutel en geen wachtwoordgegevens.");
    }

    /// <summary>Absolute http(s) base ending in '/'; a blank value falls back to BRIVATO_SHARE_BASE.</summary>
    public static string ResolveBaseUrl(string? baseUrl)
    {
        var value = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl.Trim()
            : Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable)?.Trim();
        if (string.IsNullOrEmpty(value))
            throw new ShareException($"Er is geen deelserver ingesteld ({BaseUrlEnvironmentVariable}).");
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ShareException($"Ongeldig deeladres: {value}");
        var root = uri.GetLeftPart(UriPartial.Path);
        return root.EndsWith('/') ? root : root + "/";
    }

    /// <summary>Encrypts, uploads with PUT to {base}deel/{id} and returns the link. Network and server failures become ShareException; cancellation passes through.</summary>
    public static async Task<SharedLink> ShareAsync(byte[] package, string? password, IProgress<ShareProgress>? progress, CancellationToken cancellationToken, string? baseUrl = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        var root = ResolveBaseUrl(baseUrl);
        progress?.Report(new ShareProgress("Versleutelen…", 0, 0));
        var encrypted = await Task.Run(() => Encrypt(package, password), cancellationToken);
        var id = NewId();
        var total = (long)encrypted.Package.Length;
        using var content = new UploadContent(encrypted.Package, progress);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        try
        {
            using var response = await Http.PutAsync(new Uri(new Uri(root), "deel/" + id), content, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new ShareException($"De server weigerde het pakket ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        catch (HttpRequestException e) { throw new ShareException("Uploaden mislukt: " + e.Message, e); }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested) { throw new ShareException("Uploaden duurde te lang.", e); }
        progress?.Report(new ShareProgress("Geüpload.", total, total));
        return new SharedLink(BuildUrl(root, id, encrypted), id, password != null, total, DateTimeOffset.UtcNow);
    }

    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    /// <summary>Request body written in chunks so the upload can report how far it is.</summary>
    sealed class UploadContent(byte[] data, IProgress<ShareProgress>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(System.IO.Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            for (var sent = 0; sent < data.Length;)
            {
                var count = Math.Min(UploadChunkBytes, data.Length - sent);
                await stream.WriteAsync(data.AsMemory(sent, count), cancellationToken);
                sent += count;
                progress?.Report(new ShareProgress("Uploaden…", sent, data.Length));
            }
        }

        protected override Task SerializeToStreamAsync(System.IO.Stream stream, System.Net.TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            length = data.Length;
            return true;
        }
    }
}
