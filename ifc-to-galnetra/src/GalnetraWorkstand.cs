using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LorviTix;

/// <summary>Saved viewing state ("werkstand") of a session .galnetra.</summary>
public sealed class GalnetraWorkstand
{
    /// <summary>Workstand format version; only 1 is written and read.</summary>
    [JsonPropertyName("version")]
    public int Version { get; set; }

    /// <summary>Unit of all world coordinates; <c>"mm"</c> when written by this version.</summary>
    [JsonPropertyName("coordinateUnit")]
    public string? CoordinateUnit { get; set; }

    [JsonPropertyName("camera")]
    public GalnetraCameraState? Camera { get; set; }

    [JsonPropertyName("section")]
    public GalnetraSectionState? Section { get; set; }

    [JsonPropertyName("color")]
    public GalnetraColorState? Color { get; set; }

    /// <summary>One entry per model of the session, paired by key.</summary>
    [JsonPropertyName("models")]
    public List<GalnetraModelState> Models { get; set; } = new();

    [JsonPropertyName("selection")]
    public GalnetraElementReference? Selection { get; set; }

    [JsonPropertyName("selectionSet")]
    public List<GalnetraElementReference>? SelectionSet { get; set; }

    [JsonPropertyName("isolation")]
    public GalnetraElementReference? Isolation { get; set; }

    [JsonPropertyName("isolationSet")]
    public List<GalnetraElementReference>? IsolationSet { get; set; }

    [JsonPropertyName("measurements")]
    public List<GalnetraMeasurementState>? Measurements { get; set; }
}

/// <summary>Per-model part of a saved workstand.</summary>
public sealed class GalnetraModelState
{
    /// <summary>Persistent session key of the model.</summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("elementCount")]
    public int ElementCount { get; set; }

    /// <summary>Digest of the element GUID order the visibility bits belong to.</summary>
    [JsonPropertyName("guidDigest")]
    public string? GuidDigest { get; set; }

    [JsonPropertyName("modelVisible")]
    public bool ModelVisible { get; set; }

    /// <summary>Where the element visibility bitset lies in the body.</summary>
    [JsonPropertyName("vis")]
    public GalnetraBlockReference? VisibilityBlock { get; set; }

    /// <summary>Visibility bitset, one bit per element; read from or written to the body, never to the JSON.</summary>
    [JsonIgnore]
    public byte[]? VisibilityBits { get; set; }

    /// <summary>Why the visibility block could not be read; set by the reader only.</summary>
    [JsonIgnore]
    public string? ReadWarning { get; set; }
}

/// <summary>A block in the body, relative to the start of the body.</summary>
public sealed class GalnetraBlockReference
{
    [JsonPropertyName("o")]
    public int Offset { get; set; }

    [JsonPropertyName("l")]
    public int Length { get; set; }

    /// <summary>Block encoding, e.g. <c>"bitset-lsb0"</c>.</summary>
    [JsonPropertyName("encoding")]
    public string Encoding { get; set; } = "";
}

/// <summary>Saved section box and free section planes.</summary>
public sealed class GalnetraSectionState
{
    /// <summary>Whether the section box is switched on.</summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    /// <summary>min/max X, Y, Z of the section box in world space.</summary>
    [JsonPropertyName("boxWorld")]
    public double[]? BoxWorld { get; set; }

    /// <summary>Face of the box that is being moved (0-5).</summary>
    [JsonPropertyName("activeFace")]
    public int ActiveFace { get; set; }

    /// <summary>X, Y, Z world point of the free section plane.</summary>
    [JsonPropertyName("planePointWorld")]
    public double[]? PlanePointWorld { get; set; }

    /// <summary>X, Y, Z normal of the free section plane.</summary>
    [JsonPropertyName("planeNormal")]
    public double[]? PlaneNormal { get; set; }

    [JsonPropertyName("planes")]
    public List<GalnetraSectionPlaneState>? Planes { get; set; }
}
