/*
 * Cuts building elements that have openings with its own geometry instead of using xBIM's
 * tessellation. Run reads every element with openings, in label order, on the calling thread.
 * Prepare turns the host's body items and each opening's items into Solid records: extrusions from
 * ProfileReader loops, or faceted brep faces, with the openings already moved into the host's
 * coordinates. Compute then runs per host in parallel: AddSolid turns each Solid into a triangle
 * Soup, and the openings that overlap a part are grown slightly, joined and subtracted with
 * Manifold. Each result is checked for volume and closedness before it is stored as a PartMesh. A
 * host that cannot be handled goes into the Report's fallback list with a reason instead of a
 * mesh.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using LibTessDotNet;
using ManifoldSharp;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc.Extensions;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace LorviTix;

/// <summary>
/// Own geometry for elements with openings: host and openings are read from the IFC model
/// as extrusions and faceted breps, placed relative to the host and cut with Manifold
/// booleans. Tolerances are fixed in millimetres and converted to the model's length unit,
/// so the result does not depend on xBIM settings. Elements with unsupported shapes or an
/// implausible boolean result keep the xBIM tessellation, with the reason recorded.
/// </summary>
internal static class OwnGeometryEngine
{
    /// <summary>How far every cutter grows beyond its surface: 0,02 mm, always in millimetres.</summary>
    internal const double GrowMm = 0.02;
    /// <summary>Overlap larger than this counts as real, in millimetres: 0,01 mm.</summary>
    internal const double TouchMm = 0.01;
    /// <summary>Maximum distance between a circle and its straight chords, in millimetres: 0,1 mm.</summary>
    internal const double CircleToleranceMm = 0.1;
    // A circle of 225 mm gets 106 segments at this tolerance; the bounds keep tiny and
    // huge circles in range.
    internal const int MinCircleSegments = 16;
    internal const int MaxCircleSegments = 256;
    /// <summary>
    /// Upper bound on pairs of openings whose boxes overlap within one host; Compute gives up on
    /// the host once the count passes this value, since it compares every pair.
    /// </summary>
    internal const int MaxOverlappingOpeningPairs = 2000;
    // A cut result may be at most 0,01 % larger than the uncut body; anything above is a bad boolean.
    internal const double MaxVolumeGrowth = 1.0001;
    /// <summary>
    /// Read by ThreadCount: a whole number of at least 1 sets the worker count, capped at 64; any
    /// other value is ignored.
    /// </summary>
    internal const string ThreadsEnvironmentVariable = "BRIVATO_OWN_ENGINE_THREADS";
    /// <summary>
    /// Read at the start of Run: the value 1 throws an exception and the value crash ends the
    /// process, so callers' failure handling can be exercised; any other value does nothing.
    /// </summary>
    internal const string FailEnvironmentVariable = "BRIVATO_OWN_ENGINE_FAIL";

    /// <summary>
    /// Example: 12 logical processors and no override give 10 workers; 2 or fewer processors still
    /// give 1, and an override of 100 becomes 64.
    /// </summary>
    internal static int ThreadCount()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable(ThreadsEnvironmentVariable), out int requested) && requested >= 1)
        {
            return Math.Min(requested, 64);
        }
        return Math.Max(1, Environment.ProcessorCount - 2);
    }

    /// <summary>
    /// The phases run in a fixed order. All IFC reading happens on the calling thread in the first
    /// loop. Only the prepared HostWork, which holds plain numbers, matrices and points, goes to
    /// the parallel loop. Progress runs from 0 to 10 during preparation and from 10 to 100 during
    /// cutting.
    /// </summary>
    internal static Report Run(IModel model, Action<int, string>? progress = null)
    {
        string? injectedFailure = Environment.GetEnvironmentVariable(FailEnvironmentVariable);
        if (injectedFailure == "1")
        {
            throw new InvalidOperationException("opgewekte testfout (BRIVATO_OWN_ENGINE_FAIL=1)");
        }
        if (injectedFailure == "crash")
        {
            // A native crash that no exception handler survives: the process dies.
            Environment.FailFast("opgewekte harde stop (BRIVATO_OWN_ENGINE_FAIL=crash)");
        }

        // PerMm is model length units per millimetre. A model in metres has a conversion factor of
        // 1, so PerMm is 0.001 and the 0,02 mm growth becomes 0.00002. A model in millimetres
        // gives PerMm 1.
        var units = new Units(0.001 / model.ModelFactors.LengthToMetresConversionFactor);
        // A zero or missing conversion factor gives infinity or NaN here. The whole run then fails
        // instead of applying tolerances at the wrong scale.
        if (!double.IsFinite(units.PerMm) || units.PerMm <= 0)
        {
            throw new InvalidDataException("IFC-lengte-eenheid kan niet betrouwbaar naar millimeters worden omgerekend.");
        }
        // The reader gets the circle tolerance already in model units, plus the angle factor that
        // converts parameter trims on circles.
        var reader = new ProfileReader(units.CircleTolerance, model.ModelFactors.AngleToRadiansConversionFactor);

        // 1. The cheap pass over the model: reject what cannot be described as plainly as
        //    possible and collect the geometry that every job needs.
        var sw = Stopwatch.StartNew();
        // Fallback reasons and exception texts, keyed by host entity label. A host rejected during
        // preparation never reaches the parallel phase, so each label is written by one phase
        // only.
        var reasons = new Dictionary<int, string>();
        var details = new Dictionary<int, string>();
        var work = new List<HostWork>();
        // Pairs each element with its distinct openings: null references are dropped, and an
        // opening linked twice is used once. Elements without openings are left out entirely, so
        // they keep xBIM geometry without being counted as fallbacks.
        var openingsByHost = model.Instances.OfType<IIfcElement>()
            .Select(host => (host, opening: host.HasOpenings
                .Select(rel => rel.RelatedOpeningElement)
                .Where(opening => opening is not null)
                .DistinctBy(opening => opening!.EntityLabel)
                .ToList()))
            .Where(item => item.opening.Count > 0)
            .OrderBy(item => item.host.EntityLabel)
            .ToList();
        progress?.Invoke(0, $"Eigen geometrie: {openingsByHost.Count:N0} elementen met sparingen voorbereiden");
        for (int index = 0; index < openingsByHost.Count; index++)
        {
            var (host, openings) = openingsByHost[index];
            try
            {
                // A null result means the host was read without error but holds a shape this
                // engine does not support; reason then says which one.
                var prepared = Prepare(host, openings, reader, out string? reason);
                if (prepared is not null) work.Add(prepared);
                else reasons[host.EntityLabel] = reason ?? "niet ondersteund";
            }
            catch (Exception ex)
            {
                // The engine's guarantee is that an element is never left out ungrounded:
                // every error here is an honest fallback, not a crash of the job.
                reasons[host.EntityLabel] = "fout bij voorbereiden: " + ex.GetType().Name;
                details[host.EntityLabel] = ex.ToString();
            }
            // Reports on every 64th element, starting with the first. With 1,000 elements, index
            // 640 reports 10 * 640 / 1000 = 6 percent.
            if ((index & 63) == 0 && progress is not null)
            {
                progress(10 * index / Math.Max(1, openingsByHost.Count), $"Eigen geometrie: {index:N0} van {openingsByHost.Count:N0} elementen voorbereid");
            }
        }
        long prepareMs = sw.ElapsedMilliseconds;
        sw.Restart();

        // 2. The expensive part, in parallel: every job is alone, so the outcome does not
        //    depend on the number of threads.
        int threads = ThreadCount();
        // Keyed by host label; each job writes only its own key, so concurrent writes never target
        // the same entry.
        var results = new ConcurrentDictionary<int, (HostResult? result, string? reason, string? detail)>();
        // Heaviest jobs come first, with the label as tie breaker, so the longest cuts start early
        // instead of trailing at the end of the run.
        var ordered = work.OrderByDescending(item => item.Weight).ThenBy(item => item.Label).ToList();
        int done = 0;
        // The loop runs in a task so that progress can be reported every 250 ms while it works.
        var running = Task.Run(() => Parallel.ForEach(
            Partitioner.Create(ordered, EnumerablePartitionerOptions.NoBuffering),
            new ParallelOptions { MaxDegreeOfParallelism = threads },
            item =>
            {
                (HostResult? result, string? reason, string? detail) outcome;
                try
                {
                    (HostResult? result, string reason) computed = Compute(item, units);
                    outcome = (computed.result, computed.reason, null);
                }
                catch (Exception ex)
                {
                    // No exception may escape a job: one poisoned element would otherwise
                    // stop the whole run.
                    outcome = (null, "fout: " + ex.GetType().Name, ex.ToString());
                }
                results[item.Label] = outcome;
                // The counter is raised only after the outcome is stored; the reporting loop reads
                // it with Volatile.Read.
                Interlocked.Increment(ref done);
            }));
        // Wait returns true once the loop has finished; until then progress is reported every 250
        // ms, mapped onto 10 to 100 percent.
        while (!running.Wait(250))
        {
            int current = Volatile.Read(ref done);
            progress?.Invoke(10 + 90 * current / Math.Max(1, ordered.Count), $"Eigen geometrie: {current:N0} van {ordered.Count:N0} elementen gesneden");
        }
        // Rethrows any failure of the loop itself; exceptions from single jobs were already caught
        // inside it.
        running.GetAwaiter().GetResult();
        long computeMs = sw.ElapsedMilliseconds;

        var hosts = new Dictionary<int, HostResult>();
        // Results are merged in label order, so the dictionaries are filled in the same order
        // whatever the thread count or the order in which jobs finished.
        foreach (var (label, outcome) in results.OrderBy(pair => pair.Key))
        {
            if (outcome.result is not null) hosts[label] = outcome.result;
            else
            {
                // The text onbekend is used only when a job stored neither a result nor a reason.
                reasons[label] = outcome.reason ?? "onbekend";
                if (outcome.detail is not null) details[label] = outcome.detail;
            }
        }
        progress?.Invoke(100, $"Eigen geometrie: {hosts.Count:N0} elementen gesneden, {reasons.Count:N0} via xBIM");
        return new Report
        {
            HostsWithOpenings = openingsByHost.Count,
            Hosts = hosts,
            Fallbacks = reasons,
            FallbackDetails = details,
            PrepareMilliseconds = prepareMs,
            ComputeMilliseconds = computeMs,
            Threads = threads,
        };
    }

    /// <summary>
    /// Everything one host needs: its parts in its own coordinates and its openings placed
    /// relative to it. The weight orders the parallel work, heaviest first.
    /// </summary>
    static HostWork? Prepare(IIfcElement host, List<IIfcFeatureElementSubtraction> openings, ProfileReader reader, out string? reason)
    {
        // Projection elements add material to the host, and this engine only subtracts, so such
        // hosts fall back.
        if (host.HasProjections.Any())
        {
            reason = "uitsteeksels (IfcProjectionElement)";
            return null;
        }
        if (!BodyItems(host, out var items, out reason)) return null;
        // The host's parts are read in its own object coordinates. toHost is the inverse of the
        // host placement and brings the openings into that same frame.
        var hostPlacement = host.ObjectPlacement is null ? XbimMatrix3D.Identity : host.ObjectPlacement.ToMatrix3D();
        var toHost = hostPlacement;
        // Invert changes toHost in place; because the matrix is a struct, hostPlacement keeps its
        // original value.
        toHost.Invert();

        var parts = new Solid[items.Count];
        long weight = 0;
        for (int i = 0; i < items.Count; i++)
        {
            // Host parts use the identity transform, so their points stay in the host's object
            // frame and so do the final meshes.
            var solid = Flatten(items[i], XbimMatrix3D.Identity, reader, out reason);
            if (solid is null) return null;
            parts[i] = solid;
            weight += solid.Size;
        }

        var cutters = new Solid[openings.Count][];
        for (int i = 0; i < openings.Count; i++)
        {
            var opening = openings[i];
            // One unreadable opening fails the whole host, because cutting with only some of its
            // openings would give the wrong body.
            if (!BodyItems(opening, out var openingItems, out string? openingReason))
            {
                reason = "sparing: " + openingReason;
                return null;
            }
            var openingPlacement = opening.ObjectPlacement is null ? XbimMatrix3D.Identity : opening.ObjectPlacement.ToMatrix3D();
            // Combines the opening's placement with the inverse host placement, so the cutter
            // points end up in the host's coordinates.
            var relative = XbimMatrix3D.Multiply(openingPlacement, toHost);
            cutters[i] = new Solid[openingItems.Count];
            for (int j = 0; j < openingItems.Count; j++)
            {
                var solid = Flatten(openingItems[j], relative, reader, out openingReason);
                if (solid is null)
                {
                    reason = "sparing: " + openingReason;
                    return null;
                }
                cutters[i][j] = solid;
                // Cutter points weigh four times as much as part points in the job weight.
                weight += 4L * solid.Size;
            }
        }
        reason = null;
        // The weight adds 64 for every ordered pair of openings. Example: one part of 4 points and
        // 3 openings of 8 points each give 4 + 4*24 + 64*9 = 4 + 96 + 576 = 676.
        return new HostWork(host.EntityLabel, parts, cutters, weight + 64L * openings.Count * openings.Count);
    }

    /// <summary>A body representation that is drawn: identifier Body or Facetation, of a solid type.</summary>
    static bool IsDrawnBody(IIfcRepresentation representation)
    {
        // Only representations named Body or Facetation are taken, compared case-insensitively; an
        // empty or missing identifier is rejected.
        string identifier = representation.RepresentationIdentifier?.ToString() ?? "";
        if (identifier.Length == 0) return false;
        string lower = identifier.ToLowerInvariant();
        if (lower != "body" && lower != "facetation") return false;
        var type = representation.RepresentationType;
        // A missing representation type is accepted. A given type must appear in
        // SolidRepresentationTypes, whose entries are lower case, hence the lowering before the
        // ordinal lookup.
        return !type.HasValue || SolidRepresentationTypes.Contains((type.Value.ToString() ?? "").ToLowerInvariant());
    }

    static bool BodyItems(IIfcProduct product, out List<IIfcRepresentationItem> items, out string? reason)
    {
        items = new List<IIfcRepresentationItem>();
        // An element without a representation yields no bodies and so ends with the reason geen
        // vorm.
        var bodies = product.Representation?.Representations.Where(IsDrawnBody).ToList() ?? new List<IIfcRepresentation>();
        // More than one drawn body is not handled, and the element falls back.
        if (bodies.Count > 1)
        {
            reason = "meer dan één vormrepresentatie";
            return false;
        }
        // A single body with an empty item list is treated the same as no body.
        if (bodies.Count == 1) items = bodies[0].Items.ToList();
        if (items.Count == 0)
        {
            reason = "geen vorm";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>One representation item as a solid in the coordinates given by <paramref name="transform"/>.</summary>
    static Solid? Flatten(IIfcRepresentationItem item, XbimMatrix3D transform, ProfileReader reader, out string? reason)
    {
        reason = null;
        switch (item)
        {
            // Tested before the plain extrusion case because the tapered solid is a subtype of it
            // and would otherwise be read as an untapered prism.
            case IIfcExtrudedAreaSolidTapered:
                reason = "vorm niet ondersteund: IfcExtrudedAreaSolidTapered";
                return null;
            case IIfcExtrudedAreaSolid extrusion:
            {
                if (!reader.Loops(extrusion.SweptArea, out var outer, out var voids, out string? profileReason))
                {
                    reason = "profiel niet ondersteund: " + profileReason;
                    return null;
                }
                double depth = extrusion.Depth;
                var direction = extrusion.ExtrudedDirection;
                // The direction may have any length: it is normalised and then scaled by the
                // depth, so (0, 0, 2) with depth 300 gives the vector (0, 0, 300).
                double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
                // The negated comparisons also catch NaN, for which every comparison is false.
                if (!(depth > 0) || !double.IsFinite(depth) || !(length > 0) || !double.IsFinite(length))
                {
                    reason = "vorm niet ondersteund: extrusie zonder lengte";
                    return null;
                }
                double vx = direction.X / length * depth;
                double vy = direction.Y / length * depth;
                double vz = direction.Z / length * depth;
                // A vector without a Z component would sweep the profile within its own plane and
                // enclose no volume; the threshold is 1e-9 of the depth.
                if (Math.Abs(vz) <= 1e-9 * depth)
                {
                    reason = "vorm niet ondersteund: extrusie in het profielvlak";
                    return null;
                }
                // Full maps profile coordinates into the caller's frame: first the solid's own
                // position, then the transform. The extrusion vector stays in profile coordinates
                // and is added before Full is applied in AddExtrusion.
                var position = extrusion.Position is null ? XbimMatrix3D.Identity : extrusion.Position.ToMatrix3D();
                return new Solid
                {
                    Label = extrusion.EntityLabel,
                    Outer = outer,
                    Voids = voids,
                    Full = XbimMatrix3D.Multiply(position, transform),
                    Vx = vx, Vy = vy, Vz = vz,
                };
            }
            // Tested before IfcFacetedBrep for the same subtype reason as the tapered case; the
            // general brep case reads only the outer shell.
            case IIfcFacetedBrepWithVoids:
                reason = "vorm niet ondersteund: IfcFacetedBrepWithVoids";
                return null;
            case IIfcFacetedBrep brep:
            {
                var faces = new List<Face>();
                // Only the outer shell's faces are read. Every point is transformed here, so the
                // faces are already in the caller's frame.
                foreach (var ifcFace in brep.Outer.CfsFaces)
                {
                    var face = new Face();
                    int outerIndex = -1;
                    foreach (var bound in ifcFace.Bounds)
                    {
                        if (bound.Bound is not IIfcPolyLoop polyLoop)
                        {
                            reason = "vorm niet ondersteund: vlak zonder PolyLoop";
                            return null;
                        }
                        var points = polyLoop.Polygon.Select(c => transform.Transform(new XbimPoint3D(c.X, c.Y, c.Z))).ToArray();
                        if (points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)))
                        {
                            reason = "vorm niet ondersteund: ongeldige coördinaat";
                            return null;
                        }
                        // A bound with Orientation false runs opposite to its face, so its points
                        // are reversed and all loops follow the face's own sense.
                        if (!bound.Orientation) Array.Reverse(points);
                        // When several bounds are marked as outer, the last one is used.
                        if (bound is IIfcFaceOuterBound) outerIndex = face.Loops.Count;
                        face.Loops.Add(points);
                    }
                    if (face.Loops.Count != 0)
                    {
                        face.Outer = outerIndex >= 0 ? outerIndex : LargestLoop(face.Loops);
                        faces.Add(face);
                    }
                }
                return new Solid { Label = brep.EntityLabel, Faces = faces };
            }
            default:
                reason = "vorm niet ondersteund: " + item.ExpressType.Name;
                return null;
        }
    }

    /// <summary>The loop with the largest Newell normal: the outer loop when none is marked.</summary>
    static int LargestLoop(List<XbimPoint3D[]> loops)
    {
        int best = 0;
        double bestLength = -1;
        for (int i = 0; i < loops.Count; i++)
        {
            // Loop area decides, because the Newell vector's length is twice the polygon area. On
            // a tie the first loop is kept, since only a strictly larger length replaces it.
            var (nx, ny, nz) = Newell(loops[i]);
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length > bestLength)
            {
                bestLength = length;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Segments of a full circle so that no chord lies further than <paramref name="tolerance"/> from it.</summary>
    internal static int CircleSegments(double radius, double tolerance)
    {
        if (!(radius > 0) || !double.IsFinite(radius)) return MinCircleSegments;
        // A chord spanning angle θ lies r(1 − cos(θ/2)) from the circle. So the largest allowed
        // half-angle is acos(1 − tolerance/r), and a full circle needs π divided by that
        // half-angle segments.
        double cos = 1 - tolerance / radius;
        // cos reaches 1 only when the tolerance is zero or negative; no finite count meets that,
        // so the maximum is used.
        if (cos >= 1) return MaxCircleSegments;
        // cos at −1 or below means the tolerance is at least the diameter; any polygon then fits,
        // so the minimum applies.
        if (cos <= -1) return MinCircleSegments;
        // Example: r = 225 with tolerance 0.1 gives cos = 0.999556, acos = 0.02981 and π / 0.02981
        // = 105.4, rounded up to 106. The same circle in metres with tolerance 0.0001 has the same
        // ratio and the same count.
        double segments = Math.Ceiling(Math.PI / Math.Acos(cos));
        return segments >= MaxCircleSegments ? MaxCircleSegments : Math.Max(MinCircleSegments, (int)segments);
    }

    static double Dist(P2 a, P2 b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Signed area: positive for counter-clockwise loops.</summary>
    static double Area(List<P2> loop)
    {
        // Shoelace formula; the modulo closes the loop from the last point back to the first. A
        // unit square listed counter-clockwise gives 1, and listed clockwise gives −1.
        double sum = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    /// <summary>
    /// One host: every part is cut with the grown openings that overlap it, and the result
    /// is checked for volume and closedness.
    /// </summary>
    static (HostResult? result, string? reason) Compute(HostWork work, Units units)
    {
        var sw = Stopwatch.StartNew();
        // Every part gets its own soup, while all items of one opening share one soup, so an
        // opening with several items acts as a single cutter.
        var partSoups = new Soup[work.Parts.Length];
        for (int i = 0; i < work.Parts.Length; i++)
        {
            partSoups[i] = new Soup();
            if (!AddSolid(work.Parts[i], partSoups[i], units, out string? reason))
            {
                return (null, "vorm niet ondersteund: " + reason);
            }
        }
        var openingSoups = new Soup[work.Openings.Length];
        for (int i = 0; i < work.Openings.Length; i++)
        {
            openingSoups[i] = new Soup();
            foreach (var solid in work.Openings[i])
            {
                if (!AddSolid(solid, openingSoups[i], units, out string? reason))
                {
                    return (null, "sparing: vorm niet ondersteund: " + reason);
                }
            }
        }
        // Boxes are taken before growing, so the overlap tests below use the ungrown openings, and
        // the touch margin decides what counts as contact.
        var partBoxes = partSoups.Select(Box3.Of).ToArray();
        var openingBoxes = openingSoups.Select(Box3.Of).ToArray();
        int overlappingPairs = 0;
        // Every pair of openings is tested, which is quadratic in their number; counting stops as
        // soon as it passes MaxOverlappingOpeningPairs.
        for (int x = 0; x < openingBoxes.Length; x++)
        {
            for (int y = x + 1; y < openingBoxes.Length; y++)
            {
                // The counter is raised only for overlapping pairs, because && skips the increment
                // when the boxes do not overlap.
                if (openingBoxes[x].Overlaps(openingBoxes[y], units.Touch) && ++overlappingPairs > MaxOverlappingOpeningPairs)
                {
                    return (null, "veel overlappende sparingen");
                }
            }
        }

        // Cutters are built lazily and cached per opening. An opening that hits several parts is
        // grown and converted once, and one that overlaps no part is never converted.
        var cutters = new ManifoldSharp.Manifold?[openingSoups.Length];
        var parts = new PartMesh[work.Parts.Length];
        double uncutVolume = 0, resultVolume = 0, cutterArea = 0;
        int emptyParts = 0;
        for (int part = 0; part < work.Parts.Length; part++)
        {
            // Each part is checked on its own: a part that is not a closed surface, or has zero or
            // negative volume, fails the whole host.
            var body = ToManifold(partSoups[part]);
            if (body is null) return (null, "vormdeel niet gesloten");
            double bodyVolume = body.Volume();
            // A negative volume means the triangles face inward; NaN is caught by the negated
            // comparison.
            if (!(bodyVolume > 0) || !double.IsFinite(bodyVolume)) return (null, "vormdeel binnenstebuiten");

            var hits = new List<ManifoldSharp.Manifold>();
            for (int o = 0; o < openingSoups.Length; o++)
            {
                // Openings whose boxes only touch the part within the touch margin are skipped, so
                // an opening that merely meets the part's side does not cut it.
                if (!openingBoxes[o].Overlaps(partBoxes[part], units.Touch)) continue;
                if (cutters[o] is null)
                {
                    // Grow changes the soup in place; the cached cutter check above ensures it
                    // runs only once per opening.
                    Grow(openingSoups[o], units.Grow);
                    var cutter = ToManifold(openingSoups[o]);
                    if (cutter is null) return (null, "sparing niet gesloten");
                    double cutterVolume = cutter.Volume();
                    if (!(cutterVolume > 0) || !double.IsFinite(cutterVolume)) return (null, "sparing binnenstebuiten");
                    cutters[o] = cutter;
                    // Each built cutter's surface area is counted once, even if that cutter cuts
                    // several parts.
                    cutterArea += cutter.SurfaceArea();
                }
                hits.Add(cutters[o]!);
            }

            var cut = body;
            if (hits.Count > 0)
            {
                // Several cutters are first joined into one solid, so the part needs only a single
                // difference operation.
                var union = hits.Count == 1 ? hits[0] : ManifoldSharp.Manifold.BatchBooleanWithEngine(hits, ManifoldSharp.OpType.Add, ManifoldSharp.BooleanEngine.Robust);
                if (union.Status() != ManifoldSharp.Error.NoError) return (null, "boolean mislukt: " + union.Status());
                cut = body.DifferenceWithEngine(union, ManifoldSharp.BooleanEngine.Robust);
                if (cut.Status() != ManifoldSharp.Error.NoError) return (null, "boolean mislukt: " + cut.Status());
            }
            double cutVolume = cut.Volume();
            if (!double.IsFinite(cutVolume)) return (null, "boolean mislukt: inhoud ongeldig");
            // Example: a part of 200,000,000 cubic units fails here when its cut result exceeds
            // 200,020,000.
            if (cutVolume > bodyVolume * MaxVolumeGrowth) return (null, "resultaat groter dan ongesneden vorm");

            // The resulting mesh is read back into plain arrays: positions as x, y, z triples,
            // triangles as index triples.
            var mesh = cut.GetMeshGL64(-1);
            int vertexCount = mesh.NumVert();
            int triangleCount = mesh.NumTri();
            var xyz = new double[vertexCount * 3];
            for (int v = 0; v < vertexCount; v++)
            {
                var (px, py, pz) = mesh.GetVertPos(v);
                xyz[v * 3] = px;
                xyz[v * 3 + 1] = py;
                xyz[v * 3 + 2] = pz;
            }
            var triangles = new int[triangleCount * 3];
            for (int t = 0; t < triangleCount; t++)
            {
                var (a, b, c) = mesh.GetTriVerts(t);
                // checked makes an index beyond the int range throw; the exception reaches the
                // job's catch in Run and becomes a fallback for the host.
                triangles[t * 3] = checked((int)a);
                triangles[t * 3 + 1] = checked((int)b);
                triangles[t * 3 + 2] = checked((int)c);
            }
            // A part that is cut away completely fails the whole host.
            if (triangles.Length == 0) return (null, "vormdeel volledig weggesneden");
            // Closedness is tested again on the exported arrays, independently of Manifold's own
            // status.
            if (!Closed(xyz, triangles)) return (null, "resultaat niet gesloten");

            // Any failure returns early, so a returned result always covers every part and both
            // volume sums include all of them.
            uncutVolume += bodyVolume;
            resultVolume += cutVolume;
            parts[part] = new PartMesh(work.Parts[part].Label, xyz, triangles);
        }
        // Openings records how many openings the host has, not how many of them actually cut a
        // part.
        return (new HostResult(work.Label, parts, work.Openings.Length, uncutVolume, resultVolume, cutterArea, emptyParts, sw.Elapsed.TotalMilliseconds, MeshHash(parts)), null);
    }

    /// <summary>
    /// Entries are lower case and compared ordinally; IsDrawnBody lowers the representation type
    /// before the lookup.
    /// </summary>
    static readonly HashSet<string> SolidRepresentationTypes = new(StringComparer.Ordinal)
    {
        "solidmodel",
        "sweptsolid",
        "surfacemodel",
        "tessellation",
        "advancedbrep",
        "brep",
        "csg",
        "clipping",
        "advancedsweptsolid",
        "boundingbox",
        "sectionedspine",
        "mappedrepresentation",
    };

    /// <summary>
    /// Normal handed to the tessellator. Every contour it gets lies in the XY plane, either as
    /// profile coordinates or as face points projected into the face's own plane.
    /// </summary>
    static readonly Vec3 Up = new Vec3 { X = 0, Y = 0, Z = 1 };

    /// <summary>
    /// One cut part: vertex positions in the host's object coordinates as x, y, z triples, with
    /// triangles as index triples into them. ItemLabel is the representation item's label.
    /// </summary>
    internal sealed record PartMesh(int ItemLabel, double[] Xyz, int[] Triangles);

    /// <summary>
    /// Per-host outcome: volumes summed over the parts, the summed surface area of the cutters, the
    /// compute time in milliseconds and a hash over all part meshes.
    /// </summary>
    internal sealed record HostResult(
        int Label,
        PartMesh[] Parts,
        int Openings,
        double UncutVolume,
        double ResultVolume,
        double CutterArea,
        int EmptyParts,
        double Milliseconds,
        string MeshHash);

    /// <summary>
    /// Outcome of one run: the cut hosts and the fallback reasons and details, each keyed by host
    /// label, plus timings and the thread count.
    /// </summary>
    internal sealed class Report
    {
        /// <summary>
        /// PartsWithoutXbimInstance, ExtraXbimParts, Draws and Triangles are plain public fields,
        /// written after the report is built and copied unchanged into the header.
        /// </summary>
        public int PartsWithoutXbimInstance;
        public int ExtraXbimParts;
        public int Draws;
        public long Triangles;
        /// <summary>
        /// Set of (host, item) pairs, built on the first HasPart call and reused after that.
        /// </summary>
        private HashSet<(int Host, int Item)>? _parts;

        /// <summary>
        /// Number of elements with at least one opening, whether they were cut here or left to
        /// xBIM.
        /// </summary>
        public required int HostsWithOpenings { get; init; }
        public required IReadOnlyDictionary<int, HostResult> Hosts { get; init; }
        public required IReadOnlyDictionary<int, string> Fallbacks { get; init; }
        public required IReadOnlyDictionary<int, string> FallbackDetails { get; init; }
        public required long PrepareMilliseconds { get; init; }
        public required long ComputeMilliseconds { get; init; }
        public required int Threads { get; init; }
        public long TotalMilliseconds => PrepareMilliseconds + ComputeMilliseconds;

        /// <summary>Set when the whole run stopped before it could decide anything per
        /// host; the header records this too.</summary>
        public string? RunFailure { get; init; }

        /// <summary>A run that decided nothing at all: every element keeps the xBIM
        /// tessellation, and the reason travels with the result.</summary>
        public static Report Failed(string reason) => new()
        {
            HostsWithOpenings = 0,
            Hosts = new Dictionary<int, HostResult>(),
            Fallbacks = new Dictionary<int, string>(),
            FallbackDetails = new Dictionary<int, string>(),
            PrepareMilliseconds = 0,
            ComputeMilliseconds = 0,
            Threads = 0,
            RunFailure = reason,
        };

        /// <summary>Whether this host/item pair has a mesh from this engine.</summary>
        public bool HasPart(int host, int item)
            => (_parts ??= Hosts.Values.SelectMany(h => h.Parts.Select(p => (h.Label, p.ItemLabel))).ToHashSet()).Contains((host, item));

        /// <summary>
        /// Counts each fallback reason, most frequent first, with ties ordered by the reason text.
        /// Example: the reasons a, b, a give (a, 2), (b, 1).
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, int>> Reasons => Fallbacks.Values
            .GroupBy(reason => reason, StringComparer.Ordinal)
            .Select(group => new KeyValuePair<string, int>(group.Key, group.Count()))
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .ToArray();

        /// <summary>Summary of the run for the output header: how many elements each engine
        /// handled, the fallback reasons and the timings.</summary>
        public System.Text.Json.Nodes.JsonObject ToHeader()
        {
            // Each distinct reason becomes a key, with its count as the value.
            var reasons = new System.Text.Json.Nodes.JsonObject();
            foreach (var (reason, count) in Reasons) reasons[reason] = count;
            // The keys are fixed names. mislukt stays null unless RunFailure was set, and
            // leegGesneden sums the hosts' EmptyParts.
            return new System.Text.Json.Nodes.JsonObject
            {
                ["versie"] = 1,
                ["eigen"] = Hosts.Count,
                ["xbim"] = Fallbacks.Count,
                ["redenen"] = reasons,
                ["vormdelen"] = Hosts.Values.Sum(host => host.Parts.Length),
                ["leegGesneden"] = Hosts.Values.Sum(host => host.EmptyParts),
                ["zonderXbimInstance"] = PartsWithoutXbimInstance,
                ["extraXbimVormdelen"] = ExtraXbimParts,
                ["draws"] = Draws,
                ["driehoeken"] = Triangles,
                ["ms"] = TotalMilliseconds,
                ["voorbereidenMs"] = PrepareMilliseconds,
                ["rekenenMs"] = ComputeMilliseconds,
                ["draden"] = Threads,
                ["mislukt"] = RunFailure,
            };
        }
    }

    /// <summary>A point in the profile plane.</summary>
    readonly record struct P2(double X, double Y);

    /// <summary>
    /// Either an extrusion or a faceted brep. An extrusion uses Outer and Voids as profile loops,
    /// Full as placement and Vx, Vy, Vz as the extrusion vector in profile coordinates. A brep uses
    /// Faces, which are already in target coordinates. AddSolid tells the two apart by whether
    /// Faces is set.
    /// </summary>
    sealed class Solid
    {
        public int Label;
        public List<P2>? Outer;
        public List<List<P2>>? Voids;
        public XbimMatrix3D Full;
        public double Vx, Vy, Vz;
        public List<Face>? Faces;

        /// <summary>
        /// Point count used for the job weight: all loop points of a brep, or the outline plus void
        /// points of an extrusion.
        /// </summary>
        public int Size => Faces?.Sum(face => face.Loops.Sum(loop => loop.Length))
            ?? (Outer?.Count ?? 0) + (Voids?.Sum(loop => loop.Count) ?? 0);
    }

    /// <summary>A planar face of a faceted brep: its loops, already transformed, and which one is the outer loop.</summary>
    sealed class Face
    {
        /// <summary>
        /// Index in Loops of the outer boundary, chosen in Flatten.
        /// </summary>
        public int Outer;
        public readonly List<XbimPoint3D[]> Loops = new();
    }

    /// <summary>
    /// Label is the host's entity label. Openings holds, per opening, the solids of all its items,
    /// already in host coordinates.
    /// </summary>
    sealed record HostWork(int Label, Solid[] Parts, Solid[][] Openings, long Weight);

    /// <summary>
    /// All tolerances derive from PerMm. With PerMm 0.001, a model in metres, Touch is 0.00001 and
    /// Grow 0.00002.
    /// </summary>
    sealed record Units(double PerMm)
    {
        public double Grow => GrowMm * PerMm;
        public double Touch => TouchMm * PerMm;
        public double CircleTolerance => CircleToleranceMm * PerMm;
        /// <summary>Grid and minimum length of the side wall edges: 0,001 mm.</summary>
        public double EdgeEps => 0.001 * PerMm;
    }

    /// <summary>
    /// Reads IFC profile definitions as XY loops in the model's length unit, placed by the
    /// profile's own position. Depth, extrusion direction and the solid's placement are read
    /// by the caller. Unsupported profiles give a reason, and the element falls back to xBIM.
    /// </summary>
    sealed class ProfileReader
    {
        readonly double _circleTolerance;
        readonly double _angleToRadians;

        public ProfileReader(double circleTolerance, double angleToRadians)
        {
            _circleTolerance = circleTolerance;
            _angleToRadians = angleToRadians;
        }

        /// <summary>
        /// Scales the full-circle segment count by the fraction of the circle swept, with at least
        /// 2 segments; the small subtraction keeps exact fractions from rounding up. Example: r =
        /// 225 mm and a quarter turn give 106 / 4 = 26.5, so 27 segments.
        /// </summary>
        int ArcSegments(double radius, double sweep)
            => Math.Max(2, (int)Math.Ceiling(CircleSegments(radius, _circleTolerance) * Math.Abs(sweep) / (2 * Math.PI) - 1e-9));

        public bool Loops(IIfcProfileDef profile, out List<P2> outer, out List<List<P2>> voids, out string? reason)
        {
            bool ok = LoopsCore(profile, out outer, out voids, out reason);
            // NaN or infinite sizes make every later comparison false: reject them here.
            if (ok && (outer.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))
                || voids.Any(loop => loop.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))))
            {
                reason = "ongeldige maat";
                return false;
            }
            return ok;
        }

        /// <summary>
        /// Each case returns the profile's loops after applying its 2D Position. Subtypes are
        /// tested before their supertypes: hollow and rounded rectangles before rectangles, hollow
        /// circles before circles, voided before closed arbitrary profiles, asymmetric before
        /// symmetric I-shapes. The general case therefore never takes a special one.
        /// </summary>
        bool LoopsCore(IIfcProfileDef profile, out List<P2> outer, out List<List<P2>> voids, out string? reason)
        {
            outer = new List<P2>();
            voids = new List<List<P2>>();
            reason = null;
            switch (profile)
            {
                case IIfcRectangleHollowProfileDef hollow:
                {
                    bool filleted = Positive(hollow.InnerFilletRadius) || Positive(hollow.OuterFilletRadius);
                    if (filleted) { reason = "kokerprofiel met afronding"; return false; }
                    // XDim and YDim are full sizes, halved to centre the rectangle on the profile
                    // origin; the wall thickness is taken inward from each side.
                    double w = hollow.XDim / 2.0, d = hollow.YDim / 2.0, t = hollow.WallThickness;
                    outer = Place(hollow.Position, new List<P2> { new(-w, -d), new(w, -d), new(w, d), new(-w, d) });
                    // The void is wound opposite to the outline, independent of the position.
                    voids.Add(Place(hollow.Position, new List<P2> { new(-w + t, -d + t), new(-w + t, d - t), new(w - t, d - t), new(w - t, -d + t) }));
                    return true;
                }
                case IIfcRoundedRectangleProfileDef rounded:
                {
                    double w = rounded.XDim / 2.0, d = rounded.YDim / 2.0;
                    // The rounding radius is capped at half the smaller side; a 400 by 100 profile
                    // with radius 80 uses 50.
                    double radius = Math.Min((double)rounded.RoundingRadius, Math.Min(w, d));
                    int steps = ArcSegments(radius, Math.PI / 2);
                    var pts = new List<P2>();
                    // Adds a quarter arc of steps + 1 points, including both ends. The straight
                    // sides come from joining the end of one corner to the start of the next.
                    void Corner(double cx, double cy, double start)
                    {
                        for (int i = 0; i <= steps; i++)
                        {
                            double angle = start + (Math.PI / 2) * i / steps;
                            pts.Add(new P2(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle)));
                        }
                    }
                    // Starting at the right bottom: right, top, left, bottom.
                    Corner(w - radius, -d + radius, -Math.PI / 2);
                    Corner(w - radius, d - radius, 0);
                    Corner(-w + radius, d - radius, Math.PI / 2);
                    Corner(-w + radius, -d + radius, Math.PI);
                    outer = Place(rounded.Position, pts);
                    return true;
                }
                case IIfcCircleHollowProfileDef chollow:
                {
                    double inner = (double)chollow.Radius - (double)chollow.WallThickness;
                    // The negated test also rejects NaN; a wall as thick as the radius leaves no
                    // hole and is rejected.
                    if (!(inner > 0)) { reason = "holle cirkel zonder binnenruimte"; return false; }
                    outer = Place(chollow.Position, CirclePoints(chollow.Radius));
                    var hole = CirclePoints(inner);
                    hole.Reverse();
                    voids.Add(Place(chollow.Position, hole));
                    return true;
                }
                case IIfcRectangleProfileDef rect:
                {
                    // The plain rectangle is centred on the origin, with its corners
                    // counter-clockwise from the bottom left.
                    double w = rect.XDim / 2.0, d = rect.YDim / 2.0;
                    outer = Place(rect.Position, new List<P2> { new(-w, -d), new(w, -d), new(w, d), new(-w, d) });
                    return true;
                }
                case IIfcCircleProfileDef circle:
                    // Circle points start on the profile's X axis and run counter-clockwise.
                    outer = Place(circle.Position, CirclePoints(circle.Radius));
                    return true;
                case IIfcArbitraryProfileDefWithVoids withVoids:
                    // Voids keep the order of InnerCurves; a failure on any one of them rejects
                    // the whole profile.
                    if (!CurveLoop(withVoids.OuterCurve, out outer, out reason)) return false;
                    foreach (var curve in withVoids.InnerCurves)
                    {
                        if (!CurveLoop(curve, out var hole, out reason)) return false;
                        voids.Add(hole);
                    }
                    return true;
                case IIfcArbitraryClosedProfileDef closed:
                    return CurveLoop(closed.OuterCurve, out outer, out reason);
                case IIfcAsymmetricIShapeProfileDef:
                    reason = "asymmetrisch I-profiel"; return false;
                case IIfcIShapeProfileDef ishape:
                {
                    if (Positive(ishape.FlangeSlope))
                        { reason = "I-profiel met hellende flens"; return false; }
                    // Widths are halved for symmetry around the origin. The flange thickness is
                    // not, because it is measured inward from the top and bottom edges.
                    double w = ishape.OverallWidth / 2.0, d = ishape.OverallDepth / 2.0, tw = ishape.WebThickness / 2.0, tf = ishape.FlangeThickness;
                    // Twelve corners, counter-clockwise from the bottom left: the bottom flange,
                    // the right side of the web, the top flange, then back down the left side.
                    var pts = new List<P2>
                    {
                        new(-w, -d), new(w, -d), new(w, -d + tf), new(tw, -d + tf),
                        new(tw, d - tf), new(w, d - tf), new(w, d), new(-w, d),
                        new(-w, d - tf), new(-tw, d - tf), new(-tw, -d + tf), new(-w, -d + tf),
                    };
                    double[] fillet = new double[12];
                    // Corners 3, 4, 9 and 10 are where web meets flange and take the fillet
                    // radius. Corners 2, 5, 8 and 11 are the flange tips and take the edge radius,
                    // while 0, 1, 6 and 7 stay sharp. A missing radius counts as 0 and leaves the
                    // corner as it is.
                    foreach (int i in new[] { 3, 4, 9, 10 }) fillet[i] = ishape.FilletRadius ?? 0d;
                    foreach (int i in new[] { 2, 5, 8, 11 }) fillet[i] = ishape.FlangeEdgeRadius ?? 0d;
                    outer = Place(ishape.Position, RoundCorners(pts, fillet));
                    return true;
                }
                case IIfcLShapeProfileDef lshape:
                {
                    if (Positive(lshape.FilletRadius) || Positive(lshape.EdgeRadius) || Positive(lshape.LegSlope))
                        { reason = "L-profiel met afronding of helling"; return false; }
                    // Width defaults to Depth when absent; the outline is centred on its bounding
                    // box.
                    double d = lshape.Depth, w = lshape.Width ?? lshape.Depth, t = lshape.Thickness;
                    double left = -w / 2, bottom = -d / 2;
                    // The corner of the L lies at the bottom left, with the vertical leg along the
                    // left edge.
                    outer = Place(lshape.Position, new List<P2>
                    {
                        new(left, bottom), new(left + w, bottom), new(left + w, bottom + t),
                        new(left + t, bottom + t), new(left + t, bottom + d), new(left, bottom + d),
                    });
                    return true;
                }
                case IIfcTShapeProfileDef tshape:
                {
                    if (Positive(tshape.FilletRadius) || Positive(tshape.FlangeEdgeRadius) || Positive(tshape.WebEdgeRadius) || Positive(tshape.WebSlope) || Positive(tshape.FlangeSlope))
                        { reason = "T-profiel met afronding of helling"; return false; }
                    // Web half-thickness, flange half-width and the full flange thickness; the web
                    // runs down from a flange at the top.
                    double d = tshape.Depth / 2, wf = tshape.FlangeWidth / 2, tw = tshape.WebThickness / 2, tf = tshape.FlangeThickness;
                    outer = Place(tshape.Position, new List<P2>
                    {
                        new(-tw, -d), new(tw, -d), new(tw, d - tf), new(wf, d - tf),
                        new(wf, d), new(-wf, d), new(-wf, d - tf), new(-tw, d - tf),
                    });
                    return true;
                }
                case IIfcUShapeProfileDef ushape:
                {
                    if (Positive(ushape.FilletRadius) || Positive(ushape.EdgeRadius) || Positive(ushape.FlangeSlope))
                        { reason = "U-profiel met afronding of helling"; return false; }
                    // The web stands at the left with its full thickness tw, and both flanges
                    // reach to the right edge.
                    double d = ushape.Depth / 2, wf = ushape.FlangeWidth / 2, tw = ushape.WebThickness, tf = ushape.FlangeThickness;
                    outer = Place(ushape.Position, new List<P2>
                    {
                        new(-wf, -d), new(wf, -d), new(wf, -d + tf), new(-wf + tw, -d + tf),
                        new(-wf + tw, d - tf), new(wf, d - tf), new(wf, d), new(-wf, d),
                    });
                    return true;
                }
                case IIfcZShapeProfileDef zshape:
                {
                    if (Positive(zshape.FilletRadius) || Positive(zshape.EdgeRadius))
                        { reason = "Z-profiel met afronding"; return false; }
                    // wf is the full flange width. Each flange reaches wf from the web's far side:
                    // the bottom one to the left, the top one to the right.
                    double d = zshape.Depth / 2, wf = zshape.FlangeWidth, tw = zshape.WebThickness / 2, tf = zshape.FlangeThickness;
                    outer = Place(zshape.Position, new List<P2>
                    {
                        new(-wf + tw, -d), new(tw, -d), new(tw, d - tf), new(wf - tw, d - tf),
                        new(wf - tw, d), new(-tw, d), new(-tw, -d + tf), new(-wf + tw, -d + tf),
                    });
                    return true;
                }
                case IIfcEllipseProfileDef ellipse:
                {
                    // The segment count comes from the larger semi-axis, and the points are spaced
                    // evenly in the parameter angle.
                    int steps = CircleSegments(Math.Max((double)ellipse.SemiAxis1, (double)ellipse.SemiAxis2), _circleTolerance);
                    var pts = new List<P2>(steps);
                    for (int i = 0; i < steps; i++)
                    {
                        double angle = 2 * Math.PI * i / steps;
                        pts.Add(new P2((double)ellipse.SemiAxis1 * Math.Cos(angle), (double)ellipse.SemiAxis2 * Math.Sin(angle)));
                    }
                    outer = Place(ellipse.Position, pts);
                    return true;
                }
                default:
                    // The reason here is only the profile's IFC type name; Flatten adds the
                    // prefix.
                    reason = profile.ExpressType.Name;
                    return false;
            }
        }

        List<P2> CirclePoints(double radius)
        {
            // There is no closing point: the last point stops one segment short of the first, and
            // the loop closes implicitly.
            int steps = CircleSegments(radius, _circleTolerance);
            var pts = new List<P2>(steps);
            for (int i = 0; i < steps; i++)
            {
                double angle = 2 * Math.PI * i / steps;
                pts.Add(new P2(radius * Math.Cos(angle), radius * Math.Sin(angle)));
            }
            return pts;
        }

        /// <summary>Rounds the corners of the outline: per corner radius, 0 means unchanged.</summary>
        List<P2> RoundCorners(List<P2> pts, double[] radii)
        {
            var outline = new List<P2>();
            for (int i = 0; i < pts.Count; i++)
            {
                double radius = radii[i];
                var p = pts[i];
                // Radii up to 1e-9 keep the original corner point.
                if (radius <= 1e-9) { outline.Add(p); continue; }
                var prev = pts[(i + pts.Count - 1) % pts.Count];
                var next = pts[(i + 1) % pts.Count];
                double lenPrev = Dist(prev, p), lenNext = Dist(next, p);
                var uPrev = new P2((prev.X - p.X) / lenPrev, (prev.Y - p.Y) / lenPrev);
                var uNext = new P2((next.X - p.X) / lenNext, (next.Y - p.Y) / lenNext);
                // half is half the angle between the two edges at the corner. For a right angle it
                // is 45°, so the tangent distance equals the radius and the centre lies radius ×
                // √2 from the corner.
                double half = Math.Acos(Math.Clamp(uPrev.X * uNext.X + uPrev.Y * uNext.Y, -1, 1)) / 2;
                double tangent = radius / Math.Tan(half);
                var t1 = new P2(p.X + uPrev.X * tangent, p.Y + uPrev.Y * tangent);
                var t2 = new P2(p.X + uNext.X * tangent, p.Y + uNext.Y * tangent);
                // The sum of the two unit edge directions points into the corner along its
                // bisector, towards the arc centre.
                var bisector = new P2(uPrev.X + uNext.X, uPrev.Y + uNext.Y);
                double dist = Math.Sqrt(bisector.X * bisector.X + bisector.Y * bisector.Y);
                double centreDist = radius / Math.Sin(half);
                var centre = new P2(p.X + bisector.X / dist * centreDist, p.Y + bisector.Y / dist * centreDist);
                double a1 = Math.Atan2(t1.Y - centre.Y, t1.X - centre.X);
                double a2 = Math.Atan2(t2.Y - centre.Y, t2.X - centre.X);
                // The sweep is brought to at most half a turn either way, so the arc takes the
                // short way between the two tangent points.
                double sweep = a2 - a1;
                while (sweep > Math.PI) sweep -= 2 * Math.PI;
                while (sweep < -Math.PI) sweep += 2 * Math.PI;
                int steps = ArcSegments(radius, sweep);
                for (int j = 0; j <= steps; j++)
                {
                    double angle = a1 + sweep * j / steps;
                    outline.Add(new P2(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)));
                }
            }
            return outline;
        }

        /// <summary>A closed boundary curve as a polygon: polylines, indexed poly curves and composite curves.</summary>
        bool CurveLoop(IIfcCurve curve, out List<P2> loop, out string? reason)
        {
            loop = new List<P2>();
            reason = null;
            switch (curve)
            {
                case IIfcPolyline polyline:
                    // Only X and Y are read, so the points are taken in the profile plane.
                    loop = polyline.Points.Select(p => new P2(p.X, p.Y)).ToList();
                    break;
                // Only 2D point lists match here; any other indexed curve falls to the default
                // case and is rejected.
                case IIfcIndexedPolyCurve indexed when indexed.Points is IIfcCartesianPointList2D list:
                {
                    var vertices = list.CoordList.Select(c => new P2((double)c[0], (double)c[1])).ToList();
                    // Without segments, the point list itself is the polygon, in list order.
                    if (indexed.Segments == null || indexed.Segments.Count == 0)
                    {
                        loop = vertices;
                        break;
                    }
                    foreach (var segment in indexed.Segments)
                    {
                        if (segment is IfcLineIndex line)
                        {
                            // Consecutive segments share their end points, and AddUnique keeps
                            // each shared point once.
                            foreach (int i in SegmentIndices(line.Value)) AddUnique(loop, vertices[i]);
                        }
                        else if (segment is IfcArcIndex arc)
                        {
                            var idx = SegmentIndices(arc.Value);
                            if (idx.Count != 3) { reason = "boog zonder drie punten"; return false; }
                            foreach (var p in Arc(vertices[idx[0]], vertices[idx[1]], vertices[idx[2]])) AddUnique(loop, p);
                        }
                        else { reason = "onbekend segment"; return false; }
                    }
                    break;
                }
                case IIfcCompositeCurve composite:
                    // Each segment is sampled on its own; SameSense false reverses it before
                    // joining, so the segments run head to tail.
                    foreach (var segment in composite.Segments)
                    {
                        if (!SegmentPoints(segment.ParentCurve, out var pts, out reason)) return false;
                        if (!segment.SameSense) pts.Reverse();
                        foreach (var p in pts) AddUnique(loop, p);
                    }
                    break;
                default:
                    reason = "rand " + curve.ExpressType.Name;
                    return false;
            }
            // A closed end point belongs to the start point.
            if (loop.Count > 1 && Near(loop[0], loop[^1])) loop.RemoveAt(loop.Count - 1);
            // Fewer than three distinct points cannot bound an area.
            if (loop.Count < 3) { reason = "te weinig punten"; return false; }
            return true;
        }

        /// <summary>
        /// The point indices of a segment, 1-based in IFC and returned 0-based. xBIM may wrap
        /// them in value types such as IfcPositiveInteger: those are read through their value.
        /// </summary>
        static List<int> SegmentIndices(object value)
            => ((System.Collections.IEnumerable)value).Cast<object>()
                .Select(o => (int)Convert.ToInt64(o is IExpressValueType wrapped ? wrapped.Value : o) - 1)
                .ToList();

        /// <summary>A curve as part of a <see cref="CurveLoop"/>.</summary>
        bool SegmentPoints(IIfcCurve curve, out List<P2> pts, out string? reason)
        {
            pts = new List<P2>();
            reason = null;
            switch (curve)
            {
                case IIfcPolyline line:
                    pts = line.Points.Select(p => new P2(p.X, p.Y)).ToList();
                    return true;
                case IIfcCompositeCurve:
                    // A nested composite curve is read through CurveLoop, which also drops a
                    // closing duplicate and requires three points.
                    return CurveLoop(curve, out pts, out reason);
                case IIfcTrimmedCurve trimmed:
                {
                    // Cartesian trims are preferred unless the master representation is PARAMETER,
                    // so both CARTESIAN and UNSPECIFIED try the point first.
                    bool preferCartesian = trimmed.MasterRepresentation != IfcTrimmingPreference.PARAMETER;
                    // Lines and circles in the plane: point or measure on the basis curve.
                    switch (trimmed.BasisCurve)
                    {
                        case IIfcLine basis:
                        {
                            var origin = new P2(basis.Pnt.X, basis.Pnt.Y);
                            double magnitude = (double)basis.Dir.Magnitude;
                            var direction = new P2(basis.Dir.Orientation.X * magnitude, basis.Dir.Orientation.Y * magnitude);
                            // The parameter is scaled by the vector's magnitude: with the point at
                            // (0, 0), orientation (1, 0) and magnitude 2, parameter 3 gives (6,
                            // 0).
                            P2 Value(double t) => new(origin.X + t * direction.X, origin.Y + t * direction.Y);
                            P2? Point(IEnumerable<IIfcTrimmingSelect> trim)
                            {
                                // Each trim falls back to the other form when the preferred one is
                                // absent.
                                if (preferCartesian)
                                    return CartesianTrim(trim) ?? (ParameterTrim(trim) is double t ? (P2?)Value(t) : null);
                                return ParameterTrim(trim) is double p ? Value(p) : CartesianTrim(trim);
                            }
                            var from = Point(trimmed.Trim1);
                            var to = Point(trimmed.Trim2);
                            if (from == null || to == null) { reason = "lijn zonder trim"; return false; }
                            pts = new() { from.Value, to.Value };
                            return true;
                        }
                        case IIfcCircle basis when basis.Position is IIfcAxis2Placement2D place2:
                        {
                            double radius = basis.Radius;
                            // The centre and one point on the local X axis are placed through the
                            // circle's 2D position, which gives the angle at which parameter 0
                            // lies.
                            var centre = Place(place2, new List<P2> { new(0, 0) })[0];
                            var onAxis = Place(place2, new List<P2> { new(1, 0) })[0];
                            double baseAngle = Math.Atan2(onAxis.Y - centre.Y, onAxis.X - centre.X);
                            double? TrimAngle(IEnumerable<IIfcTrimmingSelect> trim)
                            {
                                var point = CartesianTrim(trim);
                                var parameter = ParameterTrim(trim);
                                if (preferCartesian && point is { } p) return Math.Atan2(p.Y - centre.Y, p.X - centre.X);
                                // Parameters are angles in the model's plane angle unit, converted
                                // to radians and counted from the placed X axis.
                                if (parameter is { } t) return baseAngle + t * _angleToRadians;
                                if (point is { } q) return Math.Atan2(q.Y - centre.Y, q.X - centre.X);
                                return null;
                            }
                            var from = TrimAngle(trimmed.Trim1);
                            var to = TrimAngle(trimmed.Trim2);
                            if (from == null || to == null) { reason = "boog zonder trim"; return false; }
                            double sweep = to.Value - from.Value;
                            // With sense agreement the arc runs counter-clockwise with a sweep in
                            // (0, 2π]; otherwise it runs clockwise in [−2π, 0), and equal trims
                            // give a full turn. Example: from 0 to π/2 against the sense gives π/2
                            // − 2π = −3π/2.
                            if (trimmed.SenseAgreement) { while (sweep <= 0) sweep += 2 * Math.PI; while (sweep > 2 * Math.PI) sweep -= 2 * Math.PI; }
                            else { while (sweep >= 0) sweep -= 2 * Math.PI; while (sweep < -2 * Math.PI) sweep += 2 * Math.PI; }
                            int steps = ArcSegments(radius, sweep);
                            for (int i = 0; i <= steps; i++)
                            {
                                double angle = from.Value + sweep * i / steps;
                                pts.Add(new P2(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)));
                            }
                            return true;
                        }
                        default:
                            reason = "getrimde " + trimmed.BasisCurve.ExpressType.Name;
                            return false;
                    }
                }
                default:
                    reason = "deel " + curve.ExpressType.Name;
                    return false;
            }
        }

        /// <summary>Circle through three points, sampled at the circular tolerance.</summary>
        IEnumerable<P2> Arc(P2 a, P2 m, P2 b)
        {
            // d is zero exactly when the three points are collinear; it is the shared denominator
            // of the circumcentre formulas below.
            double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            if (Math.Abs(d) < 1e-12)
            {
                yield return a; yield return b; // Collinear: no circle to describe.
                yield break;
            }
            // (ux, uy) is the circumcentre, the point at equal distance from a, m and b.
            double ux = ((a.X * a.X + a.Y * a.Y) * (m.Y - b.Y) + (m.X * m.X + m.Y * m.Y) * (b.Y - a.Y) + (b.X * b.X + b.Y * b.Y) * (a.Y - m.Y)) / d;
            double uy = ((a.X * a.X + a.Y * a.Y) * (b.X - m.X) + (m.X * m.X + m.Y * m.Y) * (a.X - b.X) + (b.X * b.X + b.Y * b.Y) * (m.X - a.X)) / d;
            double r = Math.Sqrt((a.X - ux) * (a.X - ux) + (a.Y - uy) * (a.Y - uy));
            double t0 = Math.Atan2(a.Y - uy, a.X - ux);
            double tm = Math.Atan2(m.Y - uy, m.X - ux);
            double tb = Math.Atan2(b.Y - uy, b.X - ux);
            // sweep is the counter-clockwise angle from a to b. Example: a at angle 0, b at π/2
            // and m at π give sweep π/2, but m lies further round, so the sweep becomes π/2 − 2π =
            // −3π/2.
            double sweep = Angle(tb - t0);
            if (Angle(tm - t0) > sweep) sweep -= 2 * Math.PI; // Wind so the third point lies on the arc.
            int steps = ArcSegments(r, sweep);
            for (int i = 0; i <= steps; i++)
            {
                double angle = t0 + sweep * i / steps;
                yield return new P2(ux + r * Math.Cos(angle), uy + r * Math.Sin(angle));
            }
        }

        /// <summary>
        /// Null counts as not positive, and values up to 1e-9 are treated as zero.
        /// </summary>
        static bool Positive(double? value) => value is > 1e-9;

        /// <summary>Points in the local XY plane, through the extra placement (2D).</summary>
        static List<P2> Place(IIfcAxis2Placement2D? placement, List<P2> points)
        {
            if (placement == null) return points;
            double ox = placement.Location.X, oy = placement.Location.Y;
            double rx = 1, ry = 0; // Orientation of the X axis.
            if (placement.RefDirection != null)
            {
                double length = Math.Sqrt(placement.RefDirection.X * placement.RefDirection.X + placement.RefDirection.Y * placement.RefDirection.Y);
                // RefDirection is normalised; a zero-length direction keeps the default X axis.
                if (length > 0) { rx = placement.RefDirection.X / length; ry = placement.RefDirection.Y / length; }
            }
            // Rotates by the X axis direction, then translates to Location: the point (1, 0) lands
            // on Location plus the unit RefDirection.
            return points.Select(p => new P2(ox + p.X * rx - p.Y * ry, oy + p.X * ry + p.Y * rx)).ToList();
        }

        /// <summary>Adds the next point unless it is a duplicate of the end.</summary>
        static void AddUnique(List<P2> loop, P2 p)
        {
            if (loop.Count == 0 || !Near(loop[^1], p))
            {
                loop.Add(p);
            }
        }

        /// <summary>
        /// Absolute tolerance in model units, applied to each axis separately.
        /// </summary>
        static bool Near(in P2 a, in P2 b)
            => Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;

        /// <summary>The first trim given as a point, if any.</summary>
        internal static P2? CartesianTrim(IEnumerable<IIfcTrimmingSelect> trims)
            => trims.OfType<IIfcCartesianPoint>().Select<IIfcCartesianPoint, P2?>(p => new P2(p.X, p.Y)).FirstOrDefault();

        /// <summary>The first trim given as a parameter, if any; arcs convert it with the model's plane angle unit.</summary>
        internal static double? ParameterTrim(IEnumerable<IIfcTrimmingSelect> trims)
        {
            foreach (var trim in trims)
            {
                // Returns the raw parameter: the circle case converts it to radians, and the line
                // case uses it as it is.
                if (trim is IfcParameterValue parameter) return (double)parameter;
            }
            return null;
        }

        /// <summary>
        /// Normalises to [0, 2π); for example −π/2 becomes 3π/2.
        /// </summary>
        internal static double Angle(double t)
        {
            while (t < 0) t += 2 * Math.PI;
            while (t >= 2 * Math.PI) t -= 2 * Math.PI;
            return t;
        }
    }

    /// <summary>Triangle soup: loose vertices and triangle indices.</summary>
    sealed class Soup
    {
        /// <summary>
        /// Flat coordinate list: vertex v occupies entries 3v to 3v + 2.
        /// </summary>
        public readonly List<double> Xyz = new();
        /// <summary>
        /// Triples of vertex indices, one triple per triangle.
        /// </summary>
        public readonly List<int> Tri = new();
        public int VertexCount => Xyz.Count / 3;
        public void Add(XbimPoint3D p)
        {
            Xyz.Add(p.X); Xyz.Add(p.Y); Xyz.Add(p.Z);
        }
    }

    /// <summary>
    /// Axis-aligned box in host coordinates. For Overlaps, boxes spanning 0 to 10 and 10 to 20 on X
    /// have a penetration of 0, which is not above a touch margin of 0.01, so touching boxes do not
    /// overlap.
    /// </summary>
    readonly record struct Box3(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
    {
        public static Box3 Of(Soup soup)
        {
            // An empty soup leaves min at MaxValue and max at MinValue, an inverted box whose
            // overlap tests are always false.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int i = 0; i + 2 < soup.Xyz.Count; i += 3)
            {
                minX = Math.Min(minX, soup.Xyz[i]); maxX = Math.Max(maxX, soup.Xyz[i]);
                minY = Math.Min(minY, soup.Xyz[i + 1]); maxY = Math.Max(maxY, soup.Xyz[i + 1]);
                minZ = Math.Min(minZ, soup.Xyz[i + 2]); maxZ = Math.Max(maxZ, soup.Xyz[i + 2]);
            }
            return new Box3(minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>Penetration that is larger than <paramref name="margin"/> on every axis: volume.</summary>
        public bool Overlaps(in Box3 other, double margin)
            => Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX) > margin
            && Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY) > margin
            && Math.Min(MaxZ, other.MaxZ) - Math.Max(MinZ, other.MinZ) > margin;
    }

    /// <summary>
    /// Adds a solid to the soup: a faceted brep face by face, an extrusion as caps and side
    /// walls whose edges are matched on the <see cref="Units.EdgeEps"/> grid.
    /// </summary>
    static bool AddSolid(Solid solid, Soup soup, Units units, out string? reason)
    {
        reason = null;
        // A brep can fail on self-intersecting face boundaries; an extrusion always succeeds here.
        if (solid.Faces != null) return AddBrep(solid.Faces, soup, out reason);
        AddExtrusion(solid, soup, units.EdgeEps);
        return true;
    }

    static void AddExtrusion(Solid e, Soup soup, double edgeEps)
    {
        // Outline and voids are oriented first, so the positive winding rule fills the material
        // and leaves the voids empty.
        var tess = NewTess(e.Outer!, e.Voids!);
        tess.Tessellate(LibTessDotNet.WindingRule.Positive, ElementType.Polygons, 3, null, Up);
        // This solid's indices start after whatever the soup already holds; bottom is that offset.
        int bottom = soup.VertexCount;
        int n = tess.VertexCount;

        // Points are built in profile coordinates and mapped through Full at once, so the soup
        // holds final host-frame positions.
        void PushXy(double x, double y, double z) => soup.Add(e.Full.Transform(new XbimPoint3D(x, y, z)));

        // Boven- en onderkant: exact het 2D-tesselatienet van het profiel.
        for (int i = 0; i < n; i++) { var p = At2(tess, i); PushXy(p.X, p.Y, 0); }
        // The top copies follow at bottom + n as the same points moved by the extrusion vector, so
        // indices k and k + n are the two ends of one profile point.
        for (int i = 0; i < n; i++)
        {
            var p = At2(tess, i);
            PushXy(p.X + e.Vx, p.Y + e.Vy, e.Vz);
        }
        // A downward extrusion swaps which side of each cap faces outward, so caps and walls both
        // swap winding.
        bool reversed = e.Vz < 0;
        for (int k = 0; k < tess.ElementCount; k++)
        {
            int a = tess.Elements[k * 3], b = tess.Elements[k * 3 + 1], c = tess.Elements[k * 3 + 2];
            // Triangles with a negative index are skipped.
            if (a < 0 || b < 0 || c < 0) continue;
            if (!reversed)
            {
                // With an upward vector, the bottom cap is wound a, c, b so it faces down, away
                // from the solid, and the top cap a, b, c faces up.
                soup.Tri.AddRange(new[] { bottom + a, bottom + c, bottom + b, bottom + n + a, bottom + n + b, bottom + n + c });
            }
            else
            {
                soup.Tri.AddRange(new[] { bottom + a, bottom + b, bottom + c, bottom + n + a, bottom + n + c, bottom + n + b });
            }
        }
        // Each wall gets four new vertices. They match cap vertices only by position and are
        // welded later by Merge in ToManifold.
        foreach (var (p1, p2) in SideEdges(e.Outer!, e.Voids!, edgeEps))
        {
            int i = soup.VertexCount;
            // Four corners per side edge, wound outward.
            PushXy(p1.X, p1.Y, 0);
            PushXy(p2.X, p2.Y, 0);
            PushXy(p2.X + e.Vx, p2.Y + e.Vy, e.Vz);
            PushXy(p1.X + e.Vx, p1.Y + e.Vy, e.Vz);
            // Two triangles per quad. With the outline counter-clockwise and the vector up, an
            // edge along +X with vector +Z gives a normal along −Y, pointing out of the profile.
            soup.Tri.AddRange(!reversed ? new[] { i, i + 1, i + 2, i, i + 2, i + 3 } : new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
    }

    static double Dot((double x, double y, double z) a, (double x, double y, double z) b)
        => a.x * b.x + a.y * b.y + a.z * b.z;

    /// <summary>
    /// Faces of a faceted brep: every face is tessellated in its own plane with its inner
    /// loops as holes, and the vertices keep their exact 3D positions. A tessellation that
    /// needs new points where the boundary intersects itself gives an honest fallback.
    /// </summary>
    static bool AddBrep(List<Face> faces, Soup soup, out string? reason)
    {
        reason = null;
        foreach (var face in faces)
        {
            // The face frame is built from the outer loop's normal; faces whose outer loop has no
            // area are skipped.
            var outline = face.Loops[face.Outer];
            var (nx, ny, nz) = Newell(outline);
            double normalLength = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (normalLength == 0) continue; // A face without area: nothing to describe.
            nx /= normalLength; ny /= normalLength; nz /= normalLength;
            double ux, uy, uz;
            // u is chosen perpendicular to the normal by crossing the X axis with it, or the Y
            // axis when the normal lies close to X, so the cross product never comes near zero.
            if (Math.Abs(nx) < 0.9) { ux = 0; uy = -nz; uz = ny; } else { ux = nz; uy = 0; uz = -nx; }
            double uLength = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            ux /= uLength; uy /= uLength; uz /= uLength;
            // v = n × u completes the right-handed frame (u, v, n), so a loop that is
            // counter-clockwise about n stays counter-clockwise in (u, v).
            double vx = ny * uz - nz * uy, vy = nz * ux - nx * uz, vz = nx * uy - ny * ux;
            // Coordinates are taken relative to the first outline point before the cast to float,
            // which keeps the rounding small for points far from the origin.
            var o = outline[0];
            int firstVertex = soup.VertexCount;
            var loops = new List<XbimPoint3D>();
            var tess = new Tess();
            for (int i = 0; i < face.Loops.Count; i++)
            {
                var pts = face.Loops[i];
                // An inner loop whose normal points the same way as the outline is reversed, so
                // holes always run opposite to the outline and the positive winding rule leaves
                // them open.
                bool flipped = i != face.Outer && Dot(Newell(pts), (nx, ny, nz)) > 0;
                // Data holds each point's index among all loop points of this face, counted across
                // loops, which matches its position in the loops list.
                var contour = new ContourVertex[pts.Length];
                for (int j = 0; j < pts.Length; j++)
                {
                    var p = pts[flipped ? pts.Length - 1 - j : j];
                    double x = p.X - o.X, y = p.Y - o.Y, z = p.Z - o.Z;
                    contour[j] = new ContourVertex
                    {
                        Position = new Vec3
                        {
                            X = (float)(x * ux + y * uy + z * uz),
                            Y = (float)(x * vx + y * vy + z * vz), Z = 0,
                        },
                        Data = loops.Count,
                    };
                    loops.Add(p);
                }
                tess.AddContour(contour, ContourOrientation.Original);
            }
            tess.Tessellate(LibTessDotNet.WindingRule.Positive, ElementType.Polygons, 3, null, Up);
            // Every loop point is added, including those that no triangle uses. The indices in
            // Data stay valid because they start at firstVertex.
            foreach (var p in loops) soup.Add(p);
            for (int k = 0; k < tess.ElementCount; k++)
            {
                int a = tess.Elements[k * 3], b = tess.Elements[k * 3 + 1], c = tess.Elements[k * 3 + 2];
                if (a < 0 || b < 0 || c < 0) continue;
                // Vertices that the tessellator creates where boundaries cross carry no index and
                // have no exact 3D position, so the face is rejected instead.
                if (tess.Vertices[a].Data is not int ia || tess.Vertices[b].Data is not int ib || tess.Vertices[c].Data is not int ic)
                {
                    reason = "vlak met snijpunten in de rand";
                    return false;
                }
                // Triangles refer to the exact 3D loop points rather than the projected float
                // positions, so vertices shared with neighbouring faces coincide exactly.
                soup.Tri.AddRange(new[] { firstVertex + ia, firstVertex + ib, firstVertex + ic });
            }
        }
        return true;
    }

    /// <summary>Newell's normal of a polygon; its length is twice the area.</summary>
    static (double x, double y, double z) Newell(XbimPoint3D[] loop)
    {
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < loop.Length; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Length];
            // Each edge adds its share to the three components. For a planar loop the sum is
            // perpendicular to it and points to the side from which the loop appears
            // counter-clockwise.
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        return (nx, ny, nz);
    }

    /// <summary>A tessellator with the outline counter-clockwise and the holes clockwise.</summary>
    static Tess NewTess(List<P2> outer, List<List<P2>> holes)
    {
        var tess = new Tess();
        tess.AddContour(Oriented(outer, true), ContourOrientation.Original);
        foreach (var hole in holes) tess.AddContour(Oriented(hole, false), ContourOrientation.Original);
        return tess;
    }

    /// <summary>
    /// Reverses the loop when the sign of its area does not match the requested orientation; zero
    /// area counts as counter-clockwise. Data keeps the exact double point for At2.
    /// </summary>
    static ContourVertex[] Oriented(List<P2> loop, bool positive)
        => (Area(loop) >= 0 == positive ? loop : loop.AsEnumerable().Reverse().ToList()).Select(
            p => new ContourVertex { Position = new Vec3 { X = (float)p.X, Y = (float)p.Y, Z = 0 }, Data = p }).ToArray();

    /// <summary>
    /// The tessellator works in float. The exact P2 in Data is used when present, and only vertices
    /// it created itself fall back to the float position.
    /// </summary>
    static P2 At2(Tess tess, int i)
        => tess.Vertices[i].Data is P2 p ? p : new P2(tess.Vertices[i].Position.X, tess.Vertices[i].Position.Y);

    /// <summary>
    /// The boundary edges of the profile, split at corners that lie on them, that have no
    /// opposite partner on the <paramref name="eps"/> grid: each of them gets a side wall.
    /// </summary>
    static List<(P2, P2)> SideEdges(List<P2> outer, List<List<P2>> holes, double eps)
    {
        // Edges are matched on a grid with the edge tolerance as its cell size.
        (long, long) Key(P2 p) => ((long)Math.Round(p.X / eps), (long)Math.Round(p.Y / eps));
        var tess = NewTess(outer, holes);
        // Boundary contours are the borders of the area the positive winding rule fills, each
        // stored in Elements as a start index and a count.
        tess.Tessellate(LibTessDotNet.WindingRule.Positive, ElementType.BoundaryContours, 3, null, Up);
        var edges = new List<(P2, P2)>();
        var corners = new List<P2>();
        for (int c = 0; c < tess.ElementCount; c++)
        {
            int start = tess.Elements[c * 2], count = tess.Elements[c * 2 + 1];
            for (int i = 0; i < count; i++)
            {
                var a = At2(tess, start + i);
                var b = At2(tess, start + (i + 1) % count);
                edges.Add((a, b));
                corners.Add(a);
            }
        }
        // Split every edge at the corners that lie on it, so that edges which only partly
        // overlap still pair up; edges not longer than the tolerance are dropped.
        var split = new List<(P2, P2)>();
        foreach (var edge in edges)
        {
            var (a, b) = edge;
            double len = Dist(a, b);
            // Edges not longer than eps, which is 0,001 mm in model units, are dropped.
            if (len <= eps) continue;
            // A corner splits an edge when it lies more than eps from both ends and within eps of
            // the line; the cross product divided by the length gives that distance. t is its
            // position along the edge, so a corner at the middle has t = 0.5.
            var cuts = corners.Where(p => Dist(p, a) > eps && Dist(p, b) > eps
                && Math.Abs((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) / len <= eps)
                .Select(p => (t: ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / (len * len), p))
                .Where(x => x.t > 0 && x.t < 1).OrderBy(x => x.t).Select(x => x.p).ToList();
            var from = a;
            foreach (var cut in cuts) { split.Add((from, cut)); from = cut; }
            split.Add((from, b));
        }
        edges = split;
        // Edges are counted per direction on the rounded grid keys; with eps 0.001, x = 12.3456
        // rounds to key 12346.
        var counts = new Dictionary<((long, long), (long, long)), int>();
        foreach (var (a, b) in edges)
        {
            var edgeKey = (Key(a), Key(b));
            counts[edgeKey] = counts.GetValueOrDefault(edgeKey) + 1;
        }
        // Edges that run both ways lie inside the outline and get no side wall.
        var result = new List<(P2, P2)>();
        foreach (var (a, b) in edges)
        {
            var reverse = (Key(b), Key(a));
            var forward = (Key(a), Key(b));
            // An edge whose count was already used up by an earlier partner is skipped.
            if (counts.GetValueOrDefault(forward) == 0) continue;
            // An edge with a reverse partner cancels one of each, so where two faces share a
            // border no wall is built. Every unpaired edge becomes a wall.
            if (counts.GetValueOrDefault(reverse) > 0) { counts[reverse]--; counts[forward]--; }
            else { counts[forward]--; result.Add((a, b)); }
        }
        return result;
    }

    /// <summary>
    /// Moves every vertex of the soup outward by <paramref name="grow"/> along its averaged
    /// face normal; vertices at the same position move together.
    /// </summary>
    static void Grow(Soup soup, double grow)
    {
        (double, double, double) Key(int v) => (soup.Xyz[v * 3], soup.Xyz[v * 3 + 1], soup.Xyz[v * 3 + 2]);
        // Normals are summed per exact position, so the separate vertex copies of caps and walls
        // at one corner share one direction.
        var normals = new Dictionary<(double, double, double), (double x, double y, double z)>();
        for (int i = 0; i + 2 < soup.Tri.Count; i += 3)
        {
            int a = soup.Tri[i], b = soup.Tri[i + 1], c = soup.Tri[i + 2];
            double ux = soup.Xyz[b * 3] - soup.Xyz[a * 3], uy = soup.Xyz[b * 3 + 1] - soup.Xyz[a * 3 + 1], uz = soup.Xyz[b * 3 + 2] - soup.Xyz[a * 3 + 2];
            double vx = soup.Xyz[c * 3] - soup.Xyz[a * 3], vy = soup.Xyz[c * 3 + 1] - soup.Xyz[a * 3 + 1], vz = soup.Xyz[c * 3 + 2] - soup.Xyz[a * 3 + 2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles contribute nothing.
            if (length < 1e-15) continue;
            nx /= length; ny /= length; nz /= length;
            // Unit normals are added once per triangle, so a face weighs in proportion to how many
            // of its triangles touch the vertex.
            foreach (int v in new[] { a, b, c })
            {
                var key = Key(v);
                var current = normals.GetValueOrDefault(key);
                normals[key] = (current.x + nx, current.y + ny, current.z + nz);
            }
        }
        var offsets = new Dictionary<(double, double, double), (double, double, double)>();
        foreach (var (key, n) in normals)
        {
            double length = Math.Sqrt(n.x * n.x + n.y * n.y + n.z * n.z);
            // Where the normals cancel out, the vertex stays in place.
            if (length < 1e-12) continue;
            offsets[key] = (n.x / length * grow, n.y / length * grow, n.z / length * grow);
        }
        // Example: a vertex inside a flat face, away from its edges, moves exactly grow along that
        // face's normal, which is 0,02 in a model in millimetres.
        for (int v = 0; v < soup.VertexCount; v++)
        {
            if (offsets.TryGetValue(Key(v), out var o))
            {
                soup.Xyz[v * 3] += o.Item1;
                soup.Xyz[v * 3 + 1] += o.Item2;
                soup.Xyz[v * 3 + 2] += o.Item3;
            }
        }
    }

    static ManifoldSharp.Manifold? ToManifold(Soup soup)
    {
        // Three properties per vertex: the position only.
        var mesh = new ManifoldSharp.MeshGL64 { NumProp = 3 };
        mesh.VertProperties.AddRange(soup.Xyz);
        foreach (int v in soup.Tri) mesh.TriVerts.Add((ulong)v);
        // The soup has separate vertices per face: Merge welds the coincident ones so that
        // the mesh becomes one closed surface.
        mesh.Merge();
        var m = ManifoldSharp.Manifold.FromMeshGL64(mesh);
        if (m.Status() == ManifoldSharp.Error.NoError && !m.IsEmpty()) return m;
        // Falls back to the robust import when the plain one reports an error or gives an empty
        // solid. When both fail the result is null, which Compute turns into a not-closed reason.
        m = ManifoldSharp.Manifold.FromMeshGL64Robust(mesh);
        if (m.Status() != ManifoldSharp.Error.NoError || m.IsEmpty()) return null;
        return m;
    }

    static bool Closed(double[] xyz, int[] triangles)
    {
        int vertexCount = xyz.Length / 3;
        // Vertices at exactly the same position get one id, so edges are compared by position
        // rather than by vertex index.
        var positions = new Dictionary<(double x, double y, double z), int>(vertexCount);
        var weldPositions = new int[vertexCount];
        for (int v = 0; v < vertexCount; v++)
        {
            var position = (xyz[v * 3], xyz[v * 3 + 1], xyz[v * 3 + 2]);
            weldPositions[v] = positions.TryGetValue(position, out int id) ? id : positions[position] = positions.Count;
        }
        var directedEdges = new Dictionary<long, int>(triangles.Length);
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            for (int j = 0; j < 3; j++)
            {
                int first = weldPositions[triangles[i + j]];
                int second = weldPositions[triangles[i + (j + 1) % 3]];
                // Edges collapsed to a single point are ignored.
                if (first == second) continue;
                // Packs the two ids into one long, with the first in the upper 32 bits.
                long directedEdge = (long)first << 32 | (uint)second;
                directedEdges[directedEdge] = directedEdges.GetValueOrDefault(directedEdge) + 1;
            }
        }
        // Closed means every directed edge has a matching edge from the other side.
        foreach (var (edge, count) in directedEdges)
        {
            // Swaps the two halves to find the opposite edge. A closed tetrahedron has each edge
            // once in each direction, while a lone triangle has edges without a reverse and fails.
            long reversed = ((edge & 0xffff_ffffL) << 32) | (edge >> 32);
            if (directedEdges.GetValueOrDefault(reversed) != count) return false;
        }
        return true;
    }

    static string MeshHash(PartMesh[] parts)
    {
        // 64-bit FNV-1a, fed byte by byte starting from the low byte of each value.
        ulong hash = 14695981039346656037;
        void Mix(ulong value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (value >> (i * 8)) & 0xff;
                hash *= 1099511628211;
            }
        }
        // Parts, coordinates and indices are hashed in array order, so equal meshes in equal order
        // give the same 16 hex digits, and any change in order changes the hash.
        foreach (var part in parts)
        {
            Mix((ulong)part.ItemLabel);
            foreach (double value in part.Xyz) Mix((ulong)BitConverter.DoubleToInt64Bits(value));
            foreach (int value in part.Triangles) Mix((ulong)value);
        }
        return hash.ToString("x16");
    }

    /// <summary>
    /// Checks without a model file: the circle arithmetic, the box overlap test and one cut
    /// through a block, with its removed volume, its uncut volume and a closed result.
    /// </summary>
    internal static bool SelfTest(out string detail)
    {
        // A box from (x0, y0) to (x1, y1), extruded by depth starting at height z0.
        static Solid Block(int label, double x0, double y0, double x1, double y1, double z0, double depth)
            => new()
            {
                Label = label,
                Outer = new List<P2> { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) },
                Voids = new List<List<P2>>(),
                Full = XbimMatrix3D.CreateTranslation(0, 0, z0),
                Vx = 0, Vy = 0, Vz = depth,
            };
        var failures = new List<string>();
        void Check(bool ok, string what)
        {
            if (!ok) failures.Add(what);
        }

        // Circle arithmetic: 225 mm measured against 0,1 mm.
        Check(CircleSegments(225, CircleToleranceMm) == 106, "cirkel r=225 mm: 106 segmenten");
        Check(CircleSegments(1, CircleToleranceMm) == MinCircleSegments, "kleine cirkel: minimum");
        Check(CircleSegments(50000, CircleToleranceMm) == MaxCircleSegments, "grote cirkel: maximum");
        Check(CircleSegments(0.225, 0.0001) == 106, "zelfde cirkel in meters");

        // Intersection: only penetration beyond the touch margin counts.
        var unit = new Units(1);
        Check(new Box3(0, 0, 0, 10, 10, 10).Overlaps(new Box3(5, 5, 5, 20, 20, 20), unit.Touch), "dozen overlappen");
        Check(!new Box3(0, 0, 0, 10, 10, 10).Overlaps(new Box3(10, 0, 0, 20, 10, 10), unit.Touch), "rakende dozen tellen niet");

        // One host with one opening right through it and one that only touches its side.
        var work = new HostWork(1,
            new[]
            {
                Block(10, 0, 0, 1000, 1000, 0, 200),
            },
            new Solid[][]
            {
                new[] { Block(20, 400, 400, 600, 600, -50, 300) },   // right through the block
                new[] { Block(30, 1000, 0, 1200, 200, 0, 200) },     // only touches the side
            }, 0);
        try
        {
            (HostResult? result, string reason) = Compute(work, unit);
            if (result is null) { failures.Add("rekenronde: " + reason); }
            else
            {
                // The 200 by 200 opening through the 200 thick block removes exactly 8,000,000.
                // Growing the cutter by 0,02 on each side allows at most 200.04 × 200.04 × 200 =
                // 8,003,200.16, and the touching opening removes nothing because its box does not
                // overlap.
                double removed = result.UncutVolume - result.ResultVolume;
                Check(removed > 200.0 * 200 * 200 && removed <= 200.04 * 200.04 * 200,
                    FormattableString.Invariant($"weggesneden {removed:F1} mm3, verwacht tussen 8000000 en 8003200"));
                // 1000 × 1000 × 200 = 200,000,000 for the uncut block.
                Check(Math.Abs(result.UncutVolume - 1000.0 * 1000 * 200) <= 0.001, "ongesneden inhoud");
                Check(result.Parts.Length == 1 && result.Parts[0].Triangles.Length > 0 && Closed(result.Parts[0].Xyz, result.Parts[0].Triangles), "gesloten net");
            }
        }
        catch (Exception ex)
        {
            failures.Add("rekenronde: " + ex.GetType().Name + ": " + ex.Message);
        }

        // All failed checks are joined into one text; ok only when none failed.
        detail = failures.Count == 0 ? "ok" : string.Join("; ", failures);
        return failures.Count == 0;
    }
}
