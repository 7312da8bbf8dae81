using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorviTix;

/// <summary>Persisted per-view colouring state.</summary>
public sealed class GalnetraColorState
{
    /// <summary>Colouring mode; defaults to <c>"material"</c>.</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "material";
}

/// <summary>Persisted camera pose for a saved view.</summary>
public sealed class GalnetraCameraState
{
    /// <summary>Horizontal orbit angle.</summary>
    [JsonPropertyName("yaw")]
    public double Yaw { get; set; }

    /// <summary>Vertical orbit angle.</summary>
    [JsonPropertyName("pitch")]
    public double Pitch { get; set; }

    /// <summary>X, Y, Z eye position in world space.</summary>
    [JsonPropertyName("eyeWorld")]
    public double[] EyeWorld { get; set; } = Array.Empty<double>();

    /// <summary>X, Y, Z reference point in world space.</summary>
    [JsonPropertyName("referenceWorld")]
    public double[] ReferenceWorld { get; set; } = Array.Empty<double>();

    /// <summary>Distance to the reference point.</summary>
    [JsonPropertyName("refDistance")]
    public double ReferenceDistance { get; set; }

    /// <summary>Projection mode; defaults to <c>"perspective"</c>.</summary>
    [JsonPropertyName("projection")]
    public string Projection { get; set; } = "perspective";
}

/// <summary>A section-plane clipping state.</summary>
public sealed class GalnetraSectionPlaneState
{
    /// <summary>Section-plane slot index.</summary>
    [JsonPropertyName("slot")]
    public int Slot { get; set; }

    /// <summary>X, Y, Z world-space point on the plane.</summary>
    [JsonPropertyName("pointWorld")]
    public double[] PointWorld { get; set; } = Array.Empty<double>();

    /// <summary>X, Y, Z plane normal.</summary>
    [JsonPropertyName("normal")]
    public double[] Normal { get; set; } = Array.Empty<double>();
}

/// <summary>Identifies an element by its model key, GUID and local index.</summary>
public sealed class GalnetraElementReference
{
    /// <summary>Key of the model that contains this element.</summary>
    [JsonPropertyName("modelKey")]
    public string ModelKey { get; set; } = "";

    /// <summary>GlobalId of the element.</summary>
    [JsonPropertyName("guid")]
    public string Guid { get; set; } = "";

    /// <summary>Local index of the element.</summary>
    [JsonPropertyName("localIndex")]
    public int LocalIndex { get; set; }
}

/// <summary>Persisted point-to-point measurement state.</summary>
public sealed class GalnetraMeasurementState
{
    /// <summary>Start point in world space.</summary>
    [JsonPropertyName("aWorld")]
    public double[] StartWorld { get; set; } = Array.Empty<double>();

    /// <summary>End point in world space.</summary>
    [JsonPropertyName("bWorld")]
    public double[] EndWorld { get; set; } = Array.Empty<double>();

    /// <summary>When <c>true</c> the measurement is forced to 3-D.</summary>
    [JsonPropertyName("force3d")]
    public bool Force3D { get; set; }
}

/// <summary>Result of restoring a workstand state.</summary>
public sealed record GalnetraWorkstandRestoreResult(
    bool Applied,
    string Message,
    IReadOnlyList<string> Warnings);
