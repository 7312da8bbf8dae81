using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorviTix;

/// <summary>One encrypted share: the package plus the key material it needs.</summary>
public sealed record EncryptedShare(byte[] Package, byte[] Key, byte[] Salt, int Iterations);

/// <summary>Parsed share link: the share id, the key, and the salt and iteration count.</summary>
public sealed record ShareLinkParts(string Id, byte[] Key, byte[] Salt, int Iterations);
