/*
 * Turns an IFC file into one byte buffer: the ASCII tag "BRIVATO1", a 4-byte little-endian header
 * length, a UTF-8 JSON header (version 4, one model) and a body of binary blocks laid back to
 * back. Control runs open, then the optional own geometry engine, then xbim meshing (retried after
 * skipping failing items), then assembly and writing. Each stage reports progress through Report
 * with a phase name and the time elapsed since the start. Assembly shares local buffers
 * (positions, normals, indices, draws, bounds) that AddMesh fills. The own-engine report is both
 * read and counted up while meshes are built.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc.Extensions;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

// De conversie zelf: openen, eigen engine, xbim-geometrie en het BRIVATO1-model (versie 4).
public static partial class NativeIfcService
{
    /// <summary>
    /// When ownEngine is false the report stays null, so every xbim part is kept and the header
    /// gets no "engine" entry.
    /// </summary>
    private static ConversionResult ConvertToGalnetraCore(
        string ifcPath,
        Action<ConversionProgress>? progress,
        bool skipOpeningSubtractions,
        bool ownEngine,
        string? ownEngineSkipReason)
    {
        // This one clock times every progress message and gives openMs and geometryMs by
        // subtraction.
        var total = Stopwatch.StartNew();
        void Report(string phase, int percent, string detail)
            => progress?.Invoke(new ConversionProgress(phase, Math.Clamp(percent, 0, 100), detail, total.ElapsedMilliseconds));

        // Phase "open": the model is read into memory, so an unpacked IFCZIP copy can go at once.
        Report("open", 0, $"{Path.GetFileName(ifcPath)} openen");
        string? tempIfc = null;
        IfcStore model;
        try
        {
            model = OpenModelWithZipFallback(ifcPath, ref tempIfc,
                (percent, state) => Report("open", percent, state?.ToString() ?? "IFC lezen"));
        }
        finally
        {
            // Deletion runs whether opening succeeded or threw, and a failed delete is swallowed
            // so it cannot fail the conversion.
            if (tempIfc is not null) { try { File.Delete(tempIfc); } catch { } }
        }
        // The model is disposed when the method returns; everything that reads it, including the
        // georeference, comes before that.
        using var _ = model;
        // Example: a file in metres has factor 1, so mm = 1000; a file in millimetres has 0.001,
        // so mm = 1.
        double lengthToMetres = model.ModelFactors.LengthToMetresConversionFactor;
        // Geometry is written in millimetres: one model unit is this many millimetres.
        double mm = lengthToMetres / 0.001;
        Report("open", 100, "IFC gelezen");
        // geometryMs is measured from here, so it includes the own engine's run as well as xbim
        // meshing.
        long openMs = total.ElapsedMilliseconds;

        // Phase "own": with a retry reason the engine does not run; the report carries the reason.
        OwnGeometryEngine.Report? report = null;
        if (ownEngine)
        {
            // A skip reason gives a failed report without calling Run, so the reason still reaches
            // the header and the result.
            if (ownEngineSkipReason is not null) report = OwnGeometryEngine.Report.Failed(ownEngineSkipReason);
            else
            {
                try { report = OwnGeometryEngine.Run(model, (percent, detail) => Report("own", percent, detail)); }
                catch (Exception ex)
                {
                    // An engine exception does not stop the conversion: it becomes a failed report
                    // and xbim geometry is used as usual.
                    report = OwnGeometryEngine.Report.Failed($"{ex.GetType().Name}: {ex.Message}");
                    Note($"eigen geometrie mislukt: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        // Phase "geometry": items the engine names as failed are left out and the meshing retried.
        var warnings = new List<string>();
        // Kept across retries, so each new attempt skips everything named so far; its count shows
        // in the progress detail.
        var skippedLabels = new HashSet<int>();
        // The same Skip set later filters products, so an excluded type yields neither shapes nor
        // a product entry.
        var context = new Xbim3DModelContext(model) { ExcludedTypes = Skip };
        IReadOnlyList<XbimShapeInstance> shapes;
        // The loop ends only on success or on an exception the filter rejects; a rejected
        // exception leaves the method unhandled.
        while (true)
        {
            try
            {
                shapes = context.CreateContext(!skipOpeningSubtractions,
                    (percent, state) => Report("geometry", percent, $"{state} ({skippedLabels.Count} overgeslagen)"));
                break;
            }
            catch (Exception ex) when (TrySkipExplicitFailedGeometry(model, ex, skippedLabels, warnings))
            {
                Note($"geometrie opnieuw na overslaan van {skippedLabels.Count} vormdelen");
            }
        }
        long geometryMs = total.ElapsedMilliseconds - openMs;

        // Phase "assembly": products sorted by label, independent of the engine.
        var assembly = Stopwatch.StartNew();
        Report("assembly", 0, "Producten verzamelen");
        // A product's position in this label-sorted list is its id everywhere below: emeta,
        // esystem, draws, plabel, pdraw and alpha.
        var products = model.Instances.OfType<IIfcProduct>()
            .Where(product => !Skip.Contains(product.ExpressType.Name))
            .OrderBy(product => product.EntityLabel)
            .ToList();
        var productIndex = new Dictionary<int, int>();
        for (int i = 0; i < products.Count; i++) productIndex[products[i].EntityLabel] = i;

        var types = new List<string>();
        var cats = new List<string>();
        // Interns a string by linear search. Example: with types ["IfcWall"], "IfcWall" returns 0
        // and "IfcSlab" is appended and returns 1.
        int IndexOf(List<string> list, string value, StringComparer comparer)
        {
            int found = list.FindIndex(item => comparer.Equals(item, value));
            if (found >= 0) return found;
            list.Add(value);
            return list.Count - 1;
        }
        // Storeys are ordered by the Z of their placement origin in millimetres, ties by label;
        // storeyIndex maps a label to that rank.
        var storeyEntities = model.Instances.OfType<IIfcProduct>()
            .Where(product => string.Equals(product.ExpressType.Name, "IfcBuildingStorey", StringComparison.Ordinal))
            .Select(storey => (storey, z: TransformPoint(storey.ObjectPlacement?.ToMatrix3D() ?? XbimMatrix3D.Identity, 0, 0, 0).z * mm))
            .OrderBy(item => item.z).ThenBy(item => item.storey.EntityLabel)
            .ToList();
        var storeyIndex = storeyEntities.Select((item, index) => (item.storey.EntityLabel, index))
            .ToDictionary(pair => pair.EntityLabel, pair => pair.index);
        var systemTypes = new List<string>();
        // Nine ints per product: type index, category index, storey rank, then offset and length
        // of GUID, of name (both in estr) and of property JSON (in eprops).
        var emeta = new List<int>(products.Count * 9);
        var esystem = new List<int>(products.Count);
        var estr = new MemoryStream();
        var eprops = new MemoryStream();
        foreach (var product in products)
        {
            string typeName = product.ExpressType.Name;
            // Returns the stream length before writing, i.e. the byte offset; length counts UTF-8
            // bytes, and null text gives length 0.
            int Append(MemoryStream stream, string? text, out int length)
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                int offset = (int)stream.Length;
                stream.Write(bytes);
                length = bytes.Length;
                return offset;
            }
            int guidOffset = Append(estr, product.GlobalId, out int guidLength);
            int nameOffset = Append(estr, product.Name?.ToString(), out int nameLength);
            // Each property set becomes {"n": name, "p": {property: value}}; bool, double and long
            // stay JSON values, any other value becomes its string form.
            var sets = product.PropertySets.Select(set => new JsonObject
            {
                ["n"] = set.Name,
                ["p"] = new JsonObject(set.Properties.Select(property => new KeyValuePair<string, JsonNode?>(
                    property.Name, property.Value switch
                    {
                        null => null,
                        bool flag => flag,
                        double number => number,
                        long number => number,
                        var other => other.ToString()
                    }))),
            }).ToArray();
            int propsOffset = 0, propsLength = 0;
            // Products without property sets keep offset 0 and length 0 and add nothing to eprops.
            if (sets.Length > 0) propsOffset = Append(eprops, new JsonArray(sets).ToJsonString(), out propsLength);
            // -1 when the product has no container or the container is not a storey ranked above.
            int storey = product.IsContainedIn is { } container && storeyIndex.TryGetValue(container.EntityLabel, out var s) ? s : -1;
            emeta.AddRange(new[]
            {
                IndexOf(types, typeName, StringComparer.Ordinal), IndexOf(cats, TrimIfcTypeName(typeName), StringComparer.Ordinal),
                storey, guidOffset, guidLength, nameOffset, nameLength, propsOffset, propsLength,
            });
            // The first non-blank system name is trimmed and interned case-insensitively; -1 means
            // no system.
            esystem.Add(product.SystemNames.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) is { } system
                ? IndexOf(systemTypes, TrimSystemName(system), StringComparer.OrdinalIgnoreCase) : -1);
        }
        Report("assembly", 30, "Geometrie samenvoegen");

        // Meshes: one per shape geometry, its instances as consecutive draws; own-engine parts
        // replace the xbim parts of the same host and item.
        var pos = new List<float>();
        var normals = new List<ushort>();
        var idx = new List<uint>();
        var meshes = new JsonArray();
        var draws = new List<(int Product, XbimMatrix3D Transform, float[] Color, byte Opacity)>();
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        var replaced = new Dictionary<(int Host, int Item), XbimShapeInstance>();
        (float[] color, byte opacity) Material(XbimColour? colour, string typeName)
            => ApplyOpaqueMaterialDefaults(colour is { } c
                ? (new[] { c.Red, c.Green, c.Blue }, (byte)Math.Round(Math.Clamp(c.Alpha, 0, 1) * 255))
                : (ColorFor(typeName), (byte)255), typeName);
        void AddMesh(IReadOnlyList<XbimPoint3D> vertices, IReadOnlyList<ushort> packed, IReadOnlyList<int> indices,
            IEnumerable<(int Product, XbimMatrix3D Transform, XbimColour? Colour)> instances)
        {
            // Indices are shifted to global vertex numbers. Example: with 10 vertices already in
            // pos (30 floats), local index 2 is stored as 12.
            int baseVertex = pos.Count / 3, firstIndex = idx.Count, firstDraw = draws.Count;
            // Vertices stay in the shape's own coordinates, only scaled to millimetres; the
            // per-draw matrix places them later.
            foreach (var v in vertices) pos.AddRange(new[] { (float)(v.X * mm), (float)(v.Y * mm), (float)(v.Z * mm) });
            normals.AddRange(packed);
            foreach (int i in indices) idx.Add((uint)(baseVertex + i));
            foreach (var (product, transform, colour) in instances)
            {
                string typeName = products[product].ExpressType.Name;
                // Material takes the shape colour's RGB and scales its 0..1 alpha to a byte (0.5
                // gives 128), or uses ColorFor(typeName) at 255 when there is no colour.
                var (color, opacity) = Material(colour, typeName);
                draws.Add((product, transform, color, opacity));
                // The bounds are taken over every vertex of every instance after its transform, so
                // they cover the world extent in millimetres.
                foreach (var v in vertices)
                {
                    var (x, y, z) = TransformPoint(transform, v.X, v.Y, v.Z);
                    min[0] = Math.Min(min[0], x * mm); min[1] = Math.Min(min[1], y * mm); min[2] = Math.Min(min[2], z * mm);
                    max[0] = Math.Max(max[0], x * mm); max[1] = Math.Max(max[1], y * mm); max[2] = Math.Max(max[2], z * mm);
                }
            }
            // A mesh entry gives its first index, index count, first draw and draw count.
            meshes.Add(new JsonObject { ["i"] = firstIndex, ["n"] = indices.Count, ["f"] = firstDraw, ["c"] = draws.Count - firstDraw });
        }
        // Shapes sharing one geometry become one mesh whose instances are consecutive draws.
        foreach (var group in shapes.Where(shape => productIndex.ContainsKey(shape.IfcProductLabel))
                     .GroupBy(shape => shape.Geometry))
        {
            var kept = new List<(int, XbimMatrix3D, XbimColour?)>();
            foreach (var shape in group)
            {
                // For hosts the own engine handled, its parts drop the matching xbim instance (the
                // first is kept in replaced for its colour); other xbim parts stay and are
                // counted.
                if (report is not null && report.Hosts.ContainsKey(shape.IfcProductLabel))
                {
                    if (report.HasPart(shape.IfcProductLabel, shape.RepresentationItemLabel))
                    {
                        replaced.TryAdd((shape.IfcProductLabel, shape.RepresentationItemLabel), shape);
                        continue;
                    }
                    report.ExtraXbimParts++;
                }
                kept.Add((productIndex[shape.IfcProductLabel], shape.Transformation, shape.Colour));
            }
            // A geometry whose instances were all replaced adds no mesh at all.
            if (kept.Count > 0)
                AddMesh(group.Key.Vertices, group.Key.Normals.Select(n => n.ToUnit16()).ToList(), group.Key.Indices, kept);
        }
        if (report is not null)
        {
            // Hosts in label order keep the output the same from run to run; hosts that are not
            // collected products are skipped.
            foreach (var host in report.Hosts.Values.OrderBy(host => host.Label))
            {
                if (!productIndex.TryGetValue(host.Label, out int product)) continue;
                // Own-engine parts get the product's placement matrix as their single draw
                // transform.
                var placement = products[product].ObjectPlacement?.ToMatrix3D() ?? XbimMatrix3D.Identity;
                foreach (var part in host.Parts)
                {
                    XbimColour? colour;
                    // The colour comes from the replaced xbim instance if there was one, otherwise
                    // from the surface colour of the item.
                    if (replaced.TryGetValue((host.Label, part.ItemLabel), out var xbimPart)) colour = xbimPart.Colour;
                    else
                    {
                        report.PartsWithoutXbimInstance++;
                        colour = context.SurfaceColour(part.ItemLabel);
                    }
                    // Flat shading: every triangle gets its own three vertices and its facet normal.
                    var vertices = new List<XbimPoint3D>(part.Triangles.Length);
                    var packed = new List<ushort>(part.Triangles.Length);
                    // t + 2 < Length drops a trailing incomplete triple; each index is multiplied
                    // by 3 to address X, Y, Z in Xyz.
                    for (int t = 0; t + 2 < part.Triangles.Length; t += 3)
                    {
                        var corners = Enumerable.Range(0, 3).Select(k => part.Triangles[t + k] * 3)
                            .Select(o => new XbimPoint3D(part.Xyz[o], part.Xyz[o + 1], part.Xyz[o + 2])).ToArray();
                        double ux = corners[1].X - corners[0].X, uy = corners[1].Y - corners[0].Y, uz = corners[1].Z - corners[0].Z;
                        double vx = corners[2].X - corners[0].X, vy = corners[2].Y - corners[0].Y, vz = corners[2].Z - corners[0].Z;
                        // The unnormalised cross product (B - A) x (C - A) gives the facet normal.
                        var normal = new XbimPackedNormal(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx).ToUnit16();
                        vertices.AddRange(corners);
                        packed.AddRange(new[] { normal, normal, normal });
                    }
                    // Vertices are not shared here, so the index list is simply 0 through count -
                    // 1.
                    AddMesh(vertices, packed, Enumerable.Range(0, vertices.Count).ToList(),
                        new[] { (product, placement, colour) });
                    report.Draws++;
                    report.Triangles += part.Triangles.Length / 3;
                }
            }
        }
        Report("assembly", 60, "Model schrijven");

        // Draw opacity, the window fallback, and per product its most transparent draw.
        var drawProducts = draws.Select(draw => draw.Product).ToArray();
        var drawOpacity = draws.Select(draw => draw.Opacity).ToArray();
        // alpha and the ialpha block below read drawOpacity after this call.
        var windows = ApplyOpaqueWindowTransparencyFallback(drawProducts, drawOpacity,
            products.Select(product => product.ExpressType.Name.StartsWith("IfcWindow", StringComparison.Ordinal)).ToArray());
        // A product's alpha is the lowest opacity of its draws, 255 if it has none. Example: draws
        // at 255 and 128 give 128. pdraw counts its draws.
        var alpha = Enumerable.Repeat((byte)255, products.Count).ToArray();
        var pdraw = new int[products.Count];
        for (int d = 0; d < draws.Count; d++)
        {
            alpha[drawProducts[d]] = Math.Min(alpha[drawProducts[d]], drawOpacity[d]);
            pdraw[drawProducts[d]]++;
        }
        var displayNotes = new JsonArray();
        if (windows.Products > 0)
            displayNotes.Add($"{windows.Products} ramen zonder transparant materiaal half doorzichtig weergegeven ({windows.Draws} draws)");

        // World positions are relative to the origin, the whole millimetre nearest the centre.
        bool any = draws.Count > 0;
        // Without draws min and max hold their start values, so origin and bbox fall back to 0.
        // Example: x from 1000.4 to 3001 gives origin 2001.
        var origin = Enumerable.Range(0, 3).Select(a => any ? Math.Round((min[a] + max[a]) / 2) : 0).ToArray();
        var inst = new List<float>(draws.Count * 16);
        // Sixteen floats per draw: three rows of the linear part plus translation, then RGB and
        // the product id. The linear part is not scaled because pos is already in millimetres;
        // only the translation is converted to mm and shifted by origin, which keeps the floats
        // small.
        foreach (var (product, m, color, _) in draws)
        {
            inst.AddRange(new[]
            {
                (float)m.M11, (float)m.M21, (float)m.M31, (float)(m.OffsetX * mm - origin[0]),
                (float)m.M12, (float)m.M22, (float)m.M32, (float)(m.OffsetY * mm - origin[1]),
                (float)m.M13, (float)m.M23, (float)m.M33, (float)(m.OffsetZ * mm - origin[2]),
                color[0], color[1], color[2], product,
            });
        }

        // The body: blocks back to back, each 'o' relative to the start of the body.
        var body = new MemoryStream();
        // Offsets are the body length before the write, so blocks follow in the order they are
        // created in blok.
        JsonObject Block(byte[] bytes, string? encoding = null)
        {
            var descriptor = new JsonObject { ["o"] = (int)body.Length, ["l"] = bytes.Length };
            if (encoding is not null) descriptor["encoding"] = encoding;
            body.Write(bytes);
            return descriptor;
        }
        // Bit-for-bit reinterpretation, so -1 (no storey, no system) is stored as 0xFFFFFFFF.
        byte[] Ints(IEnumerable<int> values) => UintsToBytes(values.Select(value => unchecked((uint)value)).ToList());
        var blok = new JsonObject
        {
            ["pos"] = Block(FloatsToBytes(pos)),
            ["nrm"] = Block(PackedNormalsToBytes(normals), "xbim-u8x2"),
            ["idx"] = Block(UintsToBytes(idx)),
            ["inst"] = Block(FloatsToBytes(inst)),
            ["emeta"] = Block(Ints(emeta)),
            ["estr"] = Block(estr.ToArray()),
            ["eprops"] = Block(eprops.ToArray()),
            ["plabel"] = Block(Ints(products.Select(product => product.EntityLabel))),
            ["pdraw"] = Block(Ints(pdraw)),
            ["alpha"] = Block(alpha, "u8-opacity"),
            ["ialpha"] = Block(drawOpacity, "u8-opacity"),
        };
        // esystem and systemTypes are only written when at least one product named a system.
        if (systemTypes.Count > 0) blok["esystem"] = Block(Ints(esystem));

        // The bbox is relative to origin; each storey's "e" and "z" both carry its elevation in
        // millimetres.
        var modelHeader = new JsonObject
        {
            ["naam"] = Path.GetFileNameWithoutExtension(ifcPath),
            ["origin"] = new JsonArray(origin.Select(value => JsonValue.Create(value)).ToArray<JsonNode?>()),
            ["bbox"] = new JsonObject
            {
                ["min"] = new JsonArray(Enumerable.Range(0, 3).Select(a => JsonValue.Create(any ? min[a] - origin[a] : 0)).ToArray<JsonNode?>()),
                ["max"] = new JsonArray(Enumerable.Range(0, 3).Select(a => JsonValue.Create(any ? max[a] - origin[a] : 0)).ToArray<JsonNode?>()),
            },
            ["units"] = new JsonObject { ["sourceLengthToMetres"] = lengthToMetres, ["geometryScaleToMetres"] = 0.001 },
            ["blok"] = blok,
            ["meshes"] = meshes,
            ["types"] = new JsonArray(types.Select(value => JsonValue.Create(value)).ToArray<JsonNode?>()),
            ["cats"] = new JsonArray(cats.Select(value => JsonValue.Create(value)).ToArray<JsonNode?>()),
            ["storeys"] = new JsonArray(storeyEntities.Select(item => new JsonObject
            {
                ["n"] = item.storey.Name?.ToString() ?? "",
                ["e"] = item.z,
                ["z"] = item.z,
            }).ToArray<JsonNode?>()),
            ["conversionWarnings"] = new JsonArray(warnings.Select(value => JsonValue.Create(value)).ToArray<JsonNode?>()),
            ["displayNotes"] = displayNotes,
            ["geo"] = ReadGeoreference(model, lengthToMetres),
        };
        if (systemTypes.Count > 0)
            modelHeader["systemTypes"] = new JsonArray(systemTypes.Select(value => JsonValue.Create(value)).ToArray<JsonNode?>());
        if (report is not null) modelHeader["engine"] = report.ToHeader();

        var headerBytes = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["versie"] = 4,
            ["modellen"] = new JsonArray(modelHeader),
        }.ToJsonString());
        // 12 bytes are the 8-byte tag plus the 4-byte header length.
        using var output = new MemoryStream(12 + headerBytes.Length + (int)body.Length);
        output.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
        Span<byte> headerLength = stackalloc byte[sizeof(int)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(headerLength, headerBytes.Length);
        output.Write(headerLength);
        output.Write(headerBytes);
        // Writing left body at its end, and CopyTo copies from the current position, so it must be
        // rewound first.
        body.Position = 0;
        body.CopyTo(output);
        Report("assembly", 100, $"{products.Count} producten, {draws.Count} draws");
        // The warnings list is the one filled by the geometry retry filter; assembly time comes
        // from its own stopwatch.
        return new ConversionResult(output.ToArray(),
            new ConversionTimings(openMs, geometryMs, assembly.ElapsedMilliseconds, total.ElapsedMilliseconds),
            context.MaxThreads, warnings)
        {
            OwnEngine = report,
        };
    }
}
