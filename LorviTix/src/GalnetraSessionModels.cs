/*
 * Plain data classes that System.Text.Json maps to JSON through the JsonPropertyName attributes,
 * one class each for color mode, camera view, section plane, element reference and measurement.
 * String and array properties start non-null, with empty strings, empty arrays or fixed words, so
 * a freshly built object can be written out without null checks.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorviTix;

// ── Session object model ────────────────────────────────────────────

/// <summary>Color state captured in a session.</summary>
public sealed class GalnetraColorState
{
    /// <summary>
    /// When a JSON object has no "mode" key, deserializing keeps this "material" default.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "material";
}

/// <summary>Captured camera view state.</summary>
public sealed class GalnetraCameraState
{
    [JsonPropertyName("yaw")]
    public double Yaw { get; set; }

    [JsonPropertyName("pitch")]
    public double Pitch { get; set; }

    /// <summary>
    /// The JSON key is "refDistance", not the property name, so renaming the property leaves the
    /// serialized name unchanged.
    /// </summary>
    [JsonPropertyName("refDistance")]
    public double ReferenceDistance { get; set; }

    /// <summary>
    /// Arrays default to empty, and nothing here enforces three coordinates.
    /// </summary>
    [JsonPropertyName("eyeWorld")]
    public double[] EyeWorld { get; set; } = Array.Empty<double>();

    [JsonPropertyName("referenceWorld")]
    public double[] ReferenceWorld { get; set; } = Array.Empty<double>();

    /// <summary>
    /// A missing "projection" key leaves "perspective".
    /// </summary>
    [JsonPropertyName("projection")]
    public string Projection { get; set; } = "perspective";
}

/// <summary>Single section plane capture.</summary>
public sealed class GalnetraSectionPlaneState
{
    [JsonPropertyName("slot")]
    public int Slot { get; set; }

    [JsonPropertyName("pointWorld")]
    public double[] PointWorld { get; set; } = Array.Empty<double>();

    [JsonPropertyName("normal")]
    public double[] Normal { get; set; } = Array.Empty<double>();
}

/// <summary>Identity of an element referenced by a measurement.</summary>
public sealed class GalnetraElementReference
{
    [JsonPropertyName("localIndex")]
    public int LocalIndex { get; set; }

    [JsonPropertyName("modelKey")]
    public string ModelKey { get; set; } = "";

    [JsonPropertyName("guid")]
    public string Guid { get; set; } = "";
}

/// <summary>One captured measurement point pair.</summary>
public sealed class GalnetraMeasurementState
{
    [JsonPropertyName("force3d")]
    public bool Force3D { get; set; }

    /// <summary>
    /// The start and end points serialize under the keys "aWorld" and "bWorld".
    /// </summary>
    [JsonPropertyName("aWorld")]
    public double[] StartWorld { get; set; } = Array.Empty<double>();

    [JsonPropertyName("bWorld")]
    public double[] EndWorld { get; set; } = Array.Empty<double>();
}
