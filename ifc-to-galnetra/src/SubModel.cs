/*
 * Holds one converted model's geometry, element metadata and georeference data, and answers
 * lookups by element id. Per-element metadata lives in the flat EMeta array, with nine ints per
 * element: indices into Types, Cats and Storeys, then offset/length pairs into EStr (two strings)
 * and EProps. The release methods drop host-side arrays in stages once uploads are done, and
 * ReleaseRenderGeometry runs all three. SemanticTree groups elements by storey and category,
 * building the result once under a lock and then caching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace LorviTix;
/// <summary>
/// Count is treated as an index count, since TriangleCount divides it by three and multiplies the
/// result by InstCount.
/// </summary>
public sealed class MeshRange { public int First,Count,InstFirst,InstCount; }
public sealed class SubModel
{
  /// <summary>
  /// Pos holds three floats per vertex and Inst holds sixteen floats per instance. When normals are
  /// authored, Nrm holds two bytes per vertex.
  /// </summary>
  public int FormatVersion=2; public string Name=""; public string SessionModelKey=""; public string GuidDigest=""; public double[]Origin=new double[3]; public float[]Min=new float[3],Max=new float[3],Pos=Array.Empty<float>(),Offset=new float[3]; public byte[]Nrm=Array.Empty<byte>(); public uint[]Idx=Array.Empty<uint>(); public float[]Inst=Array.Empty<float>();public readonly List<MeshRange>Meshes=new();public bool[]Glass=Array.Empty<bool>(); public byte[]Opacity=Array.Empty<byte>();public byte[] DrawOpacity=Array.Empty<byte>(); public double LegacyMillimetresPerUnit=1; public string[] Types=Array.Empty<string>(),Cats=Array.Empty<string>(),SystemTypes=Array.Empty<string>(),ConversionWarnings=Array.Empty<string>(),DisplayNotes=Array.Empty<string>(); public (string Name,double Elevation)[]Storeys=Array.Empty<(string,double)>();public double[] StoreyWorldElevations=Array.Empty<double>();
  /// <summary>
  /// Flat snap index arrays with matching first/count arrays; ReleaseMeasureSnapUploadData empties
  /// all six.
  /// </summary>
  public uint[] MeasureSnapEdgeIdx=Array.Empty<uint>(),MeasureSnapVertexIdx=Array.Empty<uint>(); public int[] MeasureSnapEdgeFirst=Array.Empty<int>(),MeasureSnapEdgeCount=Array.Empty<int>(),MeasureSnapVertexFirst=Array.Empty<int>(),MeasureSnapVertexCount=Array.Empty<int>();
  public bool MeasureSnapPrepared; public long MeasureSnapBuildMilliseconds;
  public int ElementCount; public double SourceLengthToMetres, GeometryScaleToMetres; public GeoInfo? Geo; public GalnetraEngineInfo? Engine;
  /// <summary>
  /// EMeta layout per element id: [type, category, storey, str1Off, str1Len, str2Off, str2Len,
  /// propsOff, propsLen].
  /// </summary>
  public int[] EMeta=Array.Empty<int>(),ElementSystemTypes=Array.Empty<int>(),SourceEntityLabels=Array.Empty<int>(),ProductDrawCounts=Array.Empty<int>(); public byte[]EStr=Array.Empty<byte>(),EProps=Array.Empty<byte>();
  public ProductIdentityDiagnostics IdentityDiagnostics=ProductIdentityDiagnostics.Empty;
  /// <summary>
  /// HasSemantics needs only one full nine-int record. HasSystemTypes also needs one system index
  /// per element and at least one index that is in range.
  /// </summary>
  public bool HasSemantics=>EMeta.Length>=9; public bool HasSystemTypes=>SystemTypes.Length!=0 && ElementSystemTypes.Length==ElementCount && ElementSystemTypes.Any(index=>index>=0 && index<SystemTypes.Length);
  /// <summary>
  /// Every draw must be accounted for. For example, ProductDrawCounts {2,3} sums to 5, so
  /// DrawOpacity must have 5 entries, and with instances present Inst must hold 5×16 = 80 floats.
  /// </summary>
  public bool HasProductDrawContract=>FormatVersion>=4 && SourceEntityLabels.Length==ElementCount && ProductDrawCounts.Length==ElementCount && DrawOpacity.Length!=0 && (Inst.Length==0 || DrawOpacity.Length==InstanceCount) && ProductDrawCounts.Sum(drawCount=>(long)drawCount)==DrawOpacity.Length;
  /// <summary>
  /// Offset is Origin minus the federation origin, narrowed to float after subtracting. For
  /// example, 1000.5 against 1000 gives 0.5, which keeps render coordinates small. A null origin or
  /// one with fewer than three values throws.
  /// </summary>
  public void RebaseTo(double[] federationOrigin){ if(federationOrigin is null || federationOrigin.Length<3) throw new ArgumentException("Federatie-origin mist XYZ.",nameof(federationOrigin)); for(int a=0;a<3;a++) Offset[a]=(float)(Origin[a]-federationOrigin[a]); }
  // Once a renderer copy exists, staging arrays are fully duplicate of that copy. Drop them before runtime insertion.
  public void ReleaseUploadedRenderGeometry(){ Nrm=Array.Empty<byte>(); Inst=Array.Empty<float>(); }
  /// <summary>
  /// After measurement snapping has been built, or when the session disables the
  /// measure tool, the render payload is completely independent of raw positions
  /// and indices. This releases that final host-side duplicate while retaining
  /// bounds, semantics, and per-mesh drawing ranges.
  /// </summary>
  public void ReleaseMeasureSnapSource(){ Pos=Array.Empty<float>(); Idx=Array.Empty<uint>(); }
  /// <summary>
  /// Release measurement-snap arrays once the native viewer has received its
  /// upload copies, so no duplicate contiguous snap buffers remain alive in the C# host.
  /// </summary>
  public void ReleaseMeasureSnapUploadData(){ MeasureSnapEdgeIdx=Array.Empty<uint>(); MeasureSnapVertexIdx=Array.Empty<uint>(); MeasureSnapEdgeFirst=MeasureSnapEdgeCount=Array.Empty<int>(); MeasureSnapVertexFirst=MeasureSnapVertexCount=Array.Empty<int>(); }
  /// <summary>
  /// Drops normals and instances, then positions and indices, then snap buffers. Bounds, semantics
  /// and Meshes survive.
  /// </summary>
  public void ReleaseRenderGeometry(){ ReleaseUploadedRenderGeometry(); ReleaseMeasureSnapSource(); ReleaseMeasureSnapUploadData(); }
  /// <summary>
  /// For id 2, b is 18, so EMeta must have at least 27 entries. Table indices that are out of range
  /// give "", and string spans that are bad give "" through Utf8.
  /// </summary>
  public ElementInfo? Element(int id){int b=id*9;if(id<0||b+8>=EMeta.Length)return null;int t=EMeta[b],k=EMeta[b+1],s=EMeta[b+2];return new(t>=0&&t<Types.Length?Types[t]:"",k>=0&&k<Cats.Length?Cats[k]:"",s>=0&&s<Storeys.Length?Storeys[s].Name:"",Utf8(EStr,EMeta[b+3],EMeta[b+4]),Utf8(EStr,EMeta[b+5],EMeta[b+6]),Utf8(EProps,EMeta[b+7],EMeta[b+8]));}
  /// <summary>
  /// Uses the same record layout as Element, but carries the slot and id and leaves out the
  /// properties string.
  /// </summary>
  public ElementSemanticSummary? Semantic(int modelSlot,int id){int b=id*9;if(id<0||b+8>=EMeta.Length)return null;int t=EMeta[b],k=EMeta[b+1],s=EMeta[b+2];return new ElementSemanticSummary(modelSlot,id,Utf8(EStr,EMeta[b+3],EMeta[b+4]),Utf8(EStr,EMeta[b+5],EMeta[b+6]),t>=0&&t<Types.Length?Types[t]:"",k>=0&&k<Cats.Length?Cats[k]:"",s>=0&&s<Storeys.Length?Storeys[s].Name:"");}
  /// <summary>
  /// Returns false for an empty query, an id without a record, or a property span that is empty or
  /// outside EProps. The ASCII scan folds only A–Z on both sides. ASCII bytes never appear inside
  /// UTF-8 multi-byte sequences, so a byte match cannot start mid-character. A needle longer than
  /// the span makes end fall below off, and the result is false.
  /// </summary>
  public bool PropertiesContain(int id,string query){int b=id*9;if(id<0||b+8>=EMeta.Length||string.IsNullOrEmpty(query))return false;int off=EMeta[b+7],len=EMeta[b+8];if(off<0||len<=0||off+len>EProps.Length)return false;if(!query.All(ch=>ch<=127))return Encoding.UTF8.GetString(EProps,off,len).Contains(query,StringComparison.OrdinalIgnoreCase);
    // Ordinal ASCII fallback avoids one managed string allocation per element during the
    // synchronous Properties=result search API. Non-ASCII queries keep the exact UTF-8
    // OrdinalIgnoreCase comparison above.
    var needle=Encoding.UTF8.GetBytes(query);int end=off+len-needle.Length;for(int i=off;i<=end;i++){int k=0;for(;k<needle.Length;k++){byte a=EProps[i+k],b2=needle[k];if(a>=65&&a<=90)a+=32;if(b2>=65&&b2<=90)b2+=32;if(a!=b2)break;}if(k==needle.Length)return true;}return false;}
  /// <summary>
  /// For a mesh with Count 36 and InstCount 4, TriangleCount gives 12×4 = 48 triangles.
  /// </summary>
  public int InstanceCount=>Inst.Length/16; public int VertexCount=>Pos.Length/3; public bool HasAuthoredNormals=>VertexCount>0 && Nrm.Length==VertexCount*2; public long TriangleCount=>Meshes.Sum(m=>(long)(m.Count/3)*m.InstCount);
  // /check, /result summary, and global floor listing each require the same bounded
  // explorer projection. Cache it after first use without keeping a second element tree.
  private readonly object _semanticTreeGate=new();
  /// <summary>
  /// Null until the first SemanticTree call; it is then reused for the lifetime of the object.
  /// </summary>
  private IReadOnlyList<SemanticStoreySummary>? _semanticTree;
  public IReadOnlyList<SemanticStoreySummary> SemanticTree(){
    // Lock-free fast path; the null check is repeated inside the lock so that only one thread
    // builds the tree.
    if(_semanticTree is not null) return _semanticTree;
    // A model without semantics caches an empty list rather than building anything.
    if(!HasSemantics) return _semanticTree=Array.Empty<SemanticStoreySummary>();
    lock(_semanticTreeGate)
    {
      if(_semanticTree is not null)return _semanticTree;
      // Case-insensitive keys merge storey or category names that differ only in case.
      var byStorey=new Dictionary<string,Dictionary<string,List<int>>>(StringComparer.OrdinalIgnoreCase);
      for(int id=0;id<ElementCount;id++){
        // Reads past the end of EMeta become -1, which then select the fallback labels below.
        int b=id*9; int categoryIndex=b+1<EMeta.Length?EMeta[b+1]:-1; int storeyIndex=b+2<EMeta.Length?EMeta[b+2]:-1;
        string storey=storeyIndex>=0&&storeyIndex<Storeys.Length?Storeys[storeyIndex].Name:""; string category=categoryIndex>=0&&categoryIndex<Cats.Length?Cats[categoryIndex]:"Ongecategoriseerd";
        // Blank storey names, as well as missing ones, fall into a single fallback storey group.
        if(string.IsNullOrWhiteSpace(storey))storey="Niet toegewezen";
        if(!byStorey.TryGetValue(storey,out var byCategory))byStorey[storey]=byCategory=new(StringComparer.OrdinalIgnoreCase);
        if(!byCategory.TryGetValue(category,out var ids))byCategory[category]=ids=new();ids.Add(id);
      }
      // When storeys share a name, ignoring case, the first storey's elevation is used.
      var elevations=Storeys.GroupBy(s=>s.Name,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First().Elevation,StringComparer.OrdinalIgnoreCase);
      // Order puts the fallback storey last, then sorts by elevation ascending, with storeys
      // lacking an elevation placed after those that have one, then by name. Categories are sorted
      // by name, and ids keep ascending order.
      return _semanticTree=byStorey.OrderBy(x=>string.Equals(x.Key,"Niet toegewezen",StringComparison.OrdinalIgnoreCase)?1:0)
        .ThenBy(x=>elevations.TryGetValue(x.Key,out var z)?z:double.MaxValue)
        .ThenBy(x=>x.Key,StringComparer.CurrentCultureIgnoreCase)
        .Select(storey=>new SemanticStoreySummary(storey.Key,Array.AsReadOnly(storey.Value.OrderBy(x=>x.Key,StringComparer.CurrentCultureIgnoreCase)
          .Select(category=>new SemanticCategorySummary(category.Key,Array.AsReadOnly(category.Value.ToArray()))).ToArray()))).ToArray();
    }
  }
  /// <summary>
  /// Returns "" for a negative offset, a zero or negative length, or a span running past the blob.
  /// </summary>
  static string Utf8(byte[] blob,int off,int len) => off >=0 && len > 0 && off+len <= blob.Length ? Encoding.UTF8.GetString(blob,off,len) : "";
  /// <summary>
  /// Ids without an entry return 0, as DrawCount does below.
  /// </summary>
  public int SourceEntityLabel(int productId)=>productId<0||productId>=SourceEntityLabels.Length?0:SourceEntityLabels[productId];
  public int DrawCount(int productId)=>productId<0||productId>=ProductDrawCounts.Length?0:ProductDrawCounts[productId];
  /// <summary>
  /// Returns "" when the element has no system index or its index is outside SystemTypes.
  /// </summary>
  public string SystemType(int productId){int s=productId>=0&&productId<ElementSystemTypes.Length?ElementSystemTypes[productId]:-1;return s<0||s>=SystemTypes.Length?"":SystemTypes[s];}
  /// <summary>
  /// Reads the first string slot. Only the offset/length pair needs to exist, not the full nine-int
  /// record.
  /// </summary>
  public string ElementGuid(int productId){int b=productId*9;return productId<0||b+4>=EMeta.Length?"":Utf8(EStr,EMeta[b+3],EMeta[b+4]);}
}
/// <summary>
/// HasIfcTrueNorth holds only when the source is exactly "ifc", compared case-sensitively, and a
/// true-north angle is present.
/// </summary>
public sealed record GeoInfo(string? Schema,GeoSiteInfo? Site,GeoProjectInfo? Project,GeoMapConversionInfo? MapConversion,GeoCrsInfo? Crs,double? TrueNorthDeg,string? TrueNorthSource,double? LengthUnitToMetres,double? WcsRotationDeg,IReadOnlyList<string> Warnings)
{ public bool HasIfcTrueNorth=>string.Equals(TrueNorthSource,"ifc",StringComparison.Ordinal)&&TrueNorthDeg.HasValue; }
