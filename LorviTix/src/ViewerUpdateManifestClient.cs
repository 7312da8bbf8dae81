/*
 * Immutable records holding an update offer and a manifest result with its state, optional offer
 * and diagnostic text.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace LorviTix;

internal sealed record ViewerUpdateOffer(Version Version, Uri InstallerUri, string Sha256);

/// <summary>
/// Offer may be null, and NotifyUser stays false unless a caller sets it.
/// </summary>
internal sealed record ViewerUpdateManifestResult(
    ViewerUpdateManifestState State,
    ViewerUpdateOffer? Offer,
    string Diagnostic,
    bool NotifyUser = false);
