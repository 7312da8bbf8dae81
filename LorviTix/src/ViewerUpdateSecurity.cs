/*
 * Checks for, downloads and verifies updates of the viewer's installer. ParseManifest turns the
 * manifest JSON from FetchManifestAsync into an offer, but only when the version is newer and the
 * URL and hash pass strict checks. DownloadAndVerifyAsync re-checks that offer and streams the
 * installer into a fresh folder. The file is then hashed and its Authenticode signature, signer
 * name, signing usage and product version are all checked. LockAndReverifyForLaunch repeats those
 * checks while holding a read-only share lock. Both network reads use a linked cancellation
 * deadline, refuse redirects and cap the bytes they read.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace LorviTix;

internal static class ViewerUpdateSecurity
{
	/// <summary>
	/// Compared ordinally, after trimming, with the simple name of the signing certificate's
	/// subject.
	/// </summary>
	internal const string ExpectedPublisher = "Brivato";
	/// <summary>
	/// The signer certificate must list this OID among its enhanced key usages; it is matched as an
	/// exact string.
	/// </summary>
	internal const string ExpectedArtifactSigningIdentityEku = "1.3.6.1.4.1.311.97.753591352.775648924.553586201.202108535";
	/// <summary>
	/// 512 MiB, checked against Content-Length, the running byte count during download and the file
	/// size on disk.
	/// </summary>
	internal const long MaxInstallerBytes = 512L * 1024L * 1024L;
	internal static readonly Uri ManifestUri = new("https://viewer.brivato.example/download/latest.json");
	private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(10);
	private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);
	private const int MaxManifestBytes = 64 * 1024;

	/// <summary>
	/// Returns Rejected, UpToDate or Available. The last constructor argument is true only when a
	/// newer version was found but its URL or hash failed the checks. The URL and hash are not
	/// examined when the version is not newer.
	/// </summary>
	internal static ViewerUpdateManifestResult ParseManifest(string json, Version currentVersion)
	{
		if (string.IsNullOrWhiteSpace(json))
			return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Rejected, null, "manifest is leeg", false);
		try
		{
			// A malformed document or one nested more than 16 levels deep throws JsonException,
			// which the catch below turns into a rejection.
			using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, MaxDepth = 16 });
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Rejected, null, "manifest-root is geen object", false);
			var hasVersion = root.TryGetProperty("version", out var versionElement);
			// GetString throws InvalidOperationException if "version" exists but is not a string
			// or null; only JsonException is caught here.
			if (!TryParseManifestVersion(hasVersion ? versionElement.GetString() : null, out var latest))
				return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Rejected, null, "manifest-versie is ongeldig", false);
			// The running version is cut to three parts so the comparison matches the manifest's
			// major.minor.build form.
			var current = Normalize(currentVersion);
			if (latest <= current)
				return new ViewerUpdateManifestResult(ViewerUpdateManifestState.UpToDate, null, $"actueel: {current} >= {latest}", false);
			var hasUrl = root.TryGetProperty("installerUrl", out var urlElement);
			if (!Uri.TryCreate(hasUrl ? urlElement.GetString() : null, UriKind.Absolute, out var installerUri) || !IsTrustedInstallerUri(installerUri, latest))
				return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Rejected, null, "nieuwere update heeft geen vertrouwde HTTPS-download-URL", true);
			var hasSha = root.TryGetProperty("sha256", out var shaElement);
			var sha = hasSha ? shaElement.GetString()?.Trim() : null;
			if (!IsSha256(sha))
				return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Rejected, null, "nieuwere update mist een geldige SHA-256", true);
			// The hash is stored in upper case, the same form that Sha256File produces.
			return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Available, new ViewerUpdateOffer(latest, installerUri, sha!.ToUpperInvariant()), $"veilige update {latest} beschikbaar", false);
		}
		catch (JsonException ex)
		{
			// The parser message is capped at 320 characters so an odd input cannot bloat the
			// result text.
			return new ViewerUpdateManifestResult(ViewerUpdateManifestState.Rejected, null, "manifest-JSON is ongeldig: " + Bounded(ex.Message), false);
		}
	}

	internal static async Task<string> FetchManifestAsync(CancellationToken cancellationToken = default)
	{
		// The linked source cancels on either the caller's token or the 10-second deadline.
		// Because the client timeout is infinite, this deadline alone bounds both the headers and
		// the body read.
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		deadline.CancelAfter(ManifestTimeout);
		var operationToken = deadline.Token;
		// With redirects off, a 3xx response comes back as is and RejectRedirect throws, so the
		// manifest is only ever read from ManifestUri.
		using var handler = new HttpClientHandler { AllowAutoRedirect = false };
		using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
		http.DefaultRequestHeaders.UserAgent.ParseAdd("BRIVATO-Viewer-Updater/1.0");
		using var response = await http.GetAsync(ManifestUri, HttpCompletionOption.ResponseHeadersRead, operationToken).ConfigureAwait(false);
		RejectRedirect(response.StatusCode, "Update-informatie");
		response.EnsureSuccessStatusCode();
		// The header check fails early, but Content-Length can be absent or wrong, so the loop
		// below also counts the real bytes.
		if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > MaxManifestBytes)
			throw new InvalidDataException("Update-informatie is onverwacht groot.");
		await using var stream = await response.Content.ReadAsStreamAsync(operationToken).ConfigureAwait(false);
		using var memory = new MemoryStream();
		var buffer = new byte[16 * 1024];
		var total = 0;
		while (true)
		{
			var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), operationToken).ConfigureAwait(false);
			if (read == 0) break;
			total += read;
			// The limit check comes before the write, so at most 64 KiB is ever kept in memory.
			if (total > MaxManifestBytes) throw new InvalidDataException("Update-informatie is onverwacht groot.");
			await memory.WriteAsync(buffer.AsMemory(0, read), operationToken).ConfigureAwait(false);
		}
		return Encoding.UTF8.GetString(memory.ToArray());
	}

	internal static async Task<string> DownloadAndVerifyAsync(ViewerUpdateOffer offer, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(offer);
		// The offer is checked again here because a caller may build one directly instead of
		// getting it from ParseManifest.
		if (!IsTrustedInstallerUri(offer.InstallerUri, Normalize(offer.Version)) || !IsSha256(offer.Sha256))
			throw new InvalidDataException("Het update-aanbod heeft geen vertrouwde URL, versie of SHA-256.");
		var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIVATO Viewer", "updates");
		// Each download gets its own folder named by a GUID with 32 hex digits and no dashes, so
		// two runs never share a path.
		var workDir = Path.Combine(root, Guid.NewGuid().ToString("N"));
		var destination = Path.Combine(workDir, $"BRIVATO-Viewer-Setup-{offer.Version}.exe");
		Directory.CreateDirectory(workDir);
		try
		{
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			deadline.CancelAfter(DownloadTimeout);
			var operationToken = deadline.Token;
			using var handler = new HttpClientHandler { AllowAutoRedirect = false };
			using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
			http.DefaultRequestHeaders.UserAgent.ParseAdd("BRIVATO-Viewer-Updater/1.0");
			using var response = await http.GetAsync(offer.InstallerUri, HttpCompletionOption.ResponseHeadersRead, operationToken).ConfigureAwait(false);
			RejectRedirect(response.StatusCode, "Installerdownload");
			response.EnsureSuccessStatusCode();
			// The header check fails early; the loop below still enforces the limit, since the
			// header may be absent.
			if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > MaxInstallerBytes)
				throw new InvalidDataException("De aangeboden installer is groter dan de veilige limiet.");

			// CreateNew throws if the file already exists, so it never overwrites one. Both
			// streams close before verification, so the hashing and signature checks below see the
			// complete, flushed file.
			await using (var source = await response.Content.ReadAsStreamAsync(operationToken).ConfigureAwait(false))
			await using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
			{
				var buffer = new byte[128 * 1024];
				long total = 0;
				while (true)
				{
					var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), operationToken).ConfigureAwait(false);
					if (read == 0) break;
					total += read;
					if (total > MaxInstallerBytes) throw new InvalidDataException("De aangeboden installer is groter dan de veilige limiet.");
					await target.WriteAsync(buffer.AsMemory(0, read), operationToken).ConfigureAwait(false);
				}
				await target.FlushAsync(operationToken).ConfigureAwait(false);
			}
			VerifyDownloadedInstaller(destination, offer);
			// On success the folder and installer stay on disk for the caller; CleanupOldDownloads
			// later removes folders older than seven days.
			return destination;
		}
		catch
		{
			// Any failure, including cancellation, a size breach or a failed check, removes the
			// whole folder before the exception is rethrown.
			SafeDeleteDirectory(workDir);
			throw;
		}
	}

	internal static void VerifyDownloadedInstaller(string path, ViewerUpdateOffer offer)
	{
		if (!File.Exists(path)) throw new FileNotFoundException("De gedownloade installer ontbreekt.", path);
		if (!IsSha256(offer.Sha256)) throw new InvalidDataException("De verwachte SHA-256 van de update is ongeldig.");
		var info = new FileInfo(path);
		// An empty file is rejected as well as an oversized one.
		if (info.Length <= 0 || info.Length > MaxInstallerBytes) throw new InvalidDataException("De gedownloade installer heeft een ongeldige omvang.");

		string actual;
		using (var file = File.OpenRead(path))
			actual = Convert.ToHexString(SHA256.HashData(file));
		// Both hex strings are decoded to bytes, so letter case does not matter, and the bytes are
		// compared in constant time.
		if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual), Convert.FromHexString(offer.Sha256)))
			throw new CryptographicException("De SHA-256 van de update komt niet overeen; uitvoeren is geblokkeerd.");

		var trustResult = AuthenticodeTrust.Verify(path);
		// WinVerifyTrust returns 0 on success; any other value is shown as an eight-digit
		// hexadecimal code.
		if (trustResult != 0)
			throw new CryptographicException($"De Windows-handtekening van de update is niet geldig (0x{trustResult:X8}).");

		// Only runs after the signature is valid, so the certificate read here is that of the
		// verified signer.
		using var certificate = X509Certificate.CreateFromSignedFile(path);
		using var x509 = new X509Certificate2(certificate);
		if (!string.Equals(x509.GetNameInfo(X509NameType.SimpleName, forIssuer: false).Trim(), ExpectedPublisher, StringComparison.Ordinal))
			throw new CryptographicException("De update is niet ondertekend door Brivato.");
		var enhancedKeyUsages = x509.Extensions.OfType<X509EnhancedKeyUsageExtension>()
			.SelectMany(static extension => extension.EnhancedKeyUsages.Cast<Oid>());
		if (!enhancedKeyUsages.Any(oid => string.Equals(oid.Value, ExpectedArtifactSigningIdentityEku, StringComparison.Ordinal)))
			throw new CryptographicException("De update mist Brivatos gevalideerde Artifact Signing-identiteit.");

		var productVersion = FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim();
		if (!TryNormalizeVersion(productVersion, out var installerVersion) || installerVersion != Normalize(offer.Version))
			throw new InvalidDataException($"De installer-versie ({productVersion ?? "onbekend"}) past niet bij update {offer.Version}.");
	}

	internal static FileStream LockAndReverifyForLaunch(string path, ViewerUpdateOffer offer)
	{
		// FileShare.Read lets other readers in but blocks writers while the handle is open. The
		// checks that follow therefore test the same bytes that will be launched.
		var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			VerifyDownloadedInstaller(path, offer);
			// The caller owns the returned stream and must keep it open until launch, then dispose
			// it.
			return handle;
		}
		catch
		{
			handle.Dispose();
			throw;
		}
	}


	/// <summary>
	/// Returns the hash as upper-case hex, the same form ParseManifest stores.
	/// </summary>
	internal static string Sha256File(string path)
	{
		using var input = File.OpenRead(path);
		return Convert.ToHexString(SHA256.HashData(input));
	}

	/// <summary>
	/// Returns null when the file has no product version or it does not parse.
	/// </summary>
	internal static Version? ReadInstallerVersion(string path) =>
		TryNormalizeVersion(FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim(), out var version) ? version : null;

	internal static void CleanupOldDownloads()
	{
		var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIVATO Viewer", "updates");
		try
		{
			if (!Directory.Exists(root)) return;
			// Folders whose last write time is more than seven days old are deleted.
			var cutoff = DateTime.UtcNow.AddDays(-7);
			foreach (var directory in Directory.GetDirectories(root))
			{
				try
				{
					// Errors are caught per folder, so one locked folder does not stop the rest
					// from being removed.
					if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
						Directory.Delete(directory, recursive: true);
				}
				catch { }
			}
		}
		catch { }
	}

	internal static void WriteDiagnostic(string message)
	{
		try
		{
			var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIVATO Viewer", "logs");
			Directory.CreateDirectory(root);
			// WriteAllText replaces the file each time, so only the latest message is kept, with a
			// local ISO 8601 timestamp and at most 2048 characters.
			File.WriteAllText(Path.Combine(root, "update-check.txt"), $"{DateTimeOffset.Now:O} · {Bounded(message, 2048)}");
		}
		catch { }
	}

	private static bool TryNormalizeVersion(string? value, out Version version)
	{
		version = default!;
		// Version.TryParse needs at least major.minor, so "2" fails but "2.4" passes and becomes
		// 2.4.0.
		if (!Version.TryParse(value?.Trim(), out var parsed) || parsed.Major < 0 || parsed.Minor < 0) return false;
		version = Normalize(parsed);
		return true;
	}

	private static bool TryParseManifestVersion(string? value, out Version version)
	{
		version = default!;
		var parts = value?.Trim().Split('.') ?? Array.Empty<string>();
		// Needs exactly three parts made only of ASCII digits. "2.4.1" passes, while "2.4",
		// "v2.4.1" and "2.4.-1" fail, and a part too large for int fails in int.TryParse.
		if (parts.Length != 3 ||
			parts.Any(static part => part.Length == 0 || part.Any(static ch => ch is < '0' or > '9')) ||
			!int.TryParse(parts[0], out var major) ||
			!int.TryParse(parts[1], out var minor) ||
			!int.TryParse(parts[2], out var build) ||
			major < 0 || minor < 0 || build < 0)
			return false;
		version = new Version(major, minor, build);
		return true;
	}

	private static Version Normalize(Version value) => new(value.Major, value.Minor, Math.Max(0, value.Build));

	/// <summary>
	/// Exactly 64 hex digits of either case, with no trimming, so callers must trim first.
	/// </summary>
	private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

	private static bool IsTrustedInstallerUri(Uri installerUri, Version version)
	{
		// Requires HTTPS on the default port, no user info, the same host as ManifestUri, and no
		// query or fragment.
		if (!string.Equals(installerUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
			!installerUri.IsDefaultPort ||
			!string.IsNullOrEmpty(installerUri.UserInfo) ||
			!string.Equals(installerUri.Host, ManifestUri.Host, StringComparison.OrdinalIgnoreCase) ||
			!string.IsNullOrEmpty(installerUri.Query) || !string.IsNullOrEmpty(installerUri.Fragment))
			return false;

		var expectedFileName = $"BRIVATO-Viewer-Setup-{version}.exe";
		// The file name is unescaped before comparing, so a percent-encoded name cannot slip past;
		// it must name exactly the offered version, e.g. 2.4.1 gives
		// BRIVATO-Viewer-Setup-2.4.1.exe.
		return string.Equals(Path.GetFileName(Uri.UnescapeDataString(installerUri.AbsolutePath)), expectedFileName, StringComparison.OrdinalIgnoreCase);
	}

	private static void RejectRedirect(HttpStatusCode statusCode, string label)
	{
		// Covers the whole 3xx range, including 304, since redirects are never followed.
		if ((int)statusCode is >= 300 and < 400)
			throw new HttpRequestException(label + " is omgeleid; de beveiligde updater volgt geen redirects.");
	}

	/// <summary>
	/// A 400-character message becomes its first 320 characters plus an ellipsis.
	/// </summary>
	private static string Bounded(string value, int max = 320) => value.Length <= max ? value : value[..max] + "…";

	private static void SafeDeleteDirectory(string path)
	{
		try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
		catch { }
	}

	private static class AuthenticodeTrust
	{
		private const uint WtdUiNone = 2;
		private const uint WtdRevokeWholeChain = 1;
		private const uint WtdChoiceFile = 1;
		private const uint WtdStateActionVerify = 1;
		private const uint WtdStateActionClose = 2;
		private const uint WtdRevocationCheckChainExcludeRoot = 0x00000080;
		private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
		private static readonly IntPtr InvalidHandleValue = new(-1);

		/// <summary>
		/// The field order must match the native WINTRUST_FILE_INFO layout, since the struct is
		/// marshaled into unmanaged memory.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WinTrustFileInfo
		{
			internal uint StructSize;
			[MarshalAs(UnmanagedType.LPWStr)] internal string? FilePath;
			internal IntPtr FileHandle;
			internal IntPtr KnownSubject;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WinTrustData
		{
			internal uint StructSize;
			internal IntPtr PolicyCallbackData;
			internal IntPtr SipClientData;
			internal uint UiChoice;
			internal uint RevocationChecks;
			internal uint UnionChoice;
			internal IntPtr FileInfoPointer;
			internal uint StateAction;
			internal IntPtr StateData;
			[MarshalAs(UnmanagedType.LPWStr)] internal string? UrlReference;
			internal uint ProviderFlags;
			internal uint UiContext;
		}

		[DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int WinVerifyTrust(IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData trustData);

		internal static int Verify(string path)
		{
			var fileInfo = new WinTrustFileInfo
			{
				StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
				FilePath = path,
				FileHandle = IntPtr.Zero,
				KnownSubject = IntPtr.Zero
			};
			// The native call reads the file info through a pointer, so it is marshaled into
			// CoTaskMem that lives until the finally block.
			var fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
			Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);
			var trustData = new WinTrustData
			{
				StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
				UiChoice = WtdUiNone,
				RevocationChecks = WtdRevokeWholeChain,
				UnionChoice = WtdChoiceFile,
				FileInfoPointer = fileInfoPtr,
				StateAction = WtdStateActionVerify,
				ProviderFlags = WtdRevocationCheckChainExcludeRoot
			};
			try
			{
				// A window handle of -1 asks for no interactive user, and WtdUiNone suppresses any
				// dialog. Revocation is checked along the whole chain except the root.
				var result = WinVerifyTrust(InvalidHandleValue, ActionGenericVerifyV2, ref trustData);
				trustData.StateAction = WtdStateActionClose;
				// The close call releases the state data the verify call allocated; its own result
				// is ignored.
				_ = WinVerifyTrust(InvalidHandleValue, ActionGenericVerifyV2, ref trustData);
				return result;
			}
			finally
			{
				// DestroyStructure frees the marshaled path string before the block itself is
				// freed.
				Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
				Marshal.FreeCoTaskMem(fileInfoPtr);
			}
		}
	}
}
