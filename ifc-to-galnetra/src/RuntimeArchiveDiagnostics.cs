/*
 * Three immutable positional records hold diagnostic counts and byte sizes as plain values, with
 * no logic of their own, so record equality compares every field.
 */
namespace LorviTix;

public sealed record RuntimeSessionDiagnostics(
    int ActivePayloadCount,
    int ActiveGpuModelCount,
    long CpuRenderGeometryBytes,
    int GpuResourceObjectCount,
    long TotalInstances);

public sealed record GeometryNormalDiagnostics(
    int AuthoredModelCount,
    int FacetFallbackModelCount,
    long AuthoredVertexCount,
    long PackedNormalBytes,
    int DrawCallCount,
    int GpuResourceObjectCount);

/// <summary>
/// Nothing here checks how ContainerBytes relates to ExpandedBytes, or what Strategy may contain.
/// </summary>
public sealed record GalnetraLoadDiagnostics(
    string Strategy,
    long ContainerBytes,
    long ExpandedBytes);
