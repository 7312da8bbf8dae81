/*
 * Finds pairs of elements whose axis-aligned part boxes overlap between two models, or within one
 * model, and groups the resulting clashes. Run builds a SpatialIndex over one model, scans every
 * part of the other model against it, and keeps one hit per element pair. Group then merges hits
 * that share an element or lie close together, using a union-find. Boxes are stored as six floats
 * per part, min X/Y/Z followed by max X/Y/Z. ContractSelfTest and SyntheticModel run small fixed
 * models through Run.
 */
using System.Diagnostics;

namespace LorviTix;

internal static class ClashDetectionEngine
{
    /// <summary>
    /// Parts per leaf; any range of at most this many parts becomes a leaf node in
    /// SpatialIndex.Build.
    /// </summary>
    private const int LeafSize = 8;

    /// <summary>
    /// Returns at most MaxUniquePairs distinct element pairs, each with the largest overlap found
    /// among its parts. Cancellation is checked every 256 scanned parts and at every tree node
    /// visited.
    /// </summary>
    public static ClashCheckResult Run(
        long generation,
        ClashModelSpatialData modelA,
        ClashModelSpatialData modelB,
        ClashCheckOptions options,
        IProgress<ClashCheckProgress>? progress,
        CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        if (options.MinimumOverlapMetres < 0f || !float.IsFinite(options.MinimumOverlapMetres))
            throw new ArgumentOutOfRangeException(nameof(options), "Clashtolerantie moet een geldig positief getal zijn.");
        if (options.MaxUniquePairs is < 1 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(options), "Clashlimiet valt buiten het veilige bereik.");

        // The index is built over the model with fewer parts, or over modelB when counts are
        // equal. The larger model is scanned, and the swap is undone below so A and B keep their
        // caller roles.
        var swapped = modelA.PartCount < modelB.PartCount;
        var indexed = swapped ? modelA : modelB;
        var scan = swapped ? modelB : modelA;
        progress?.Report(new ClashCheckProgress("Ruimtelijke index bouwen", 0, scan.PartCount, 0, 0));
        var index = new SpatialIndex(indexed, token);
        var hits = new List<ClashHit>(Math.Min(options.MaxUniquePairs, 4096));
        var pairToHit = new Dictionary<ulong, int>(Math.Min(options.MaxUniquePairs, 16_384));
        var candidates = 0L;
        // Starts from the indexed model's invalid count; invalid scanned parts are added in the
        // loop, so a model passed as both inputs is counted twice.
        var invalidParts = index.InvalidParts;
        var truncated = false;
        // Matching slots mean a self-check, so each element pair is found from both sides and must
        // be normalised.
        var sameModel = modelA.ModelSlot == modelB.ModelSlot;

        // Once a hit would exceed the limit, truncated stops both the callback and this loop.
        for (var scanPart = 0; scanPart < scan.PartCount && !truncated; scanPart++)
        {
            if ((scanPart & 255) == 0) token.ThrowIfCancellationRequested();
            if (!IsValidPart(scan, scanPart))
            {
                invalidParts++;
                continue;
            }
            var scanBox = ReadBounds(scan, scanPart);
            var scanElement = scan.ElementIds[scanPart];
            index.Query(scanBox, indexedPart =>
            {
                if (truncated) return;
                candidates++;
                var indexedElement = indexed.ElementIds[indexedPart];
                var elementA = swapped ? indexedElement : scanElement;
                var elementB = swapped ? scanElement : indexedElement;
                // Pairs of an element with itself are skipped, and the smaller id goes first so
                // (1,2) and (2,1) share one key.
                if (sameModel)
                {
                    if (elementA == elementB) return;
                    if (elementA > elementB) (elementA, elementB) = (elementB, elementA);
                }

                var indexedBox = ReadBounds(indexed, indexedPart);
                var boxA = swapped ? indexedBox : scanBox;
                var boxB = swapped ? scanBox : indexedBox;
                // Overlap extent per axis; it is negative when the boxes are apart and zero when
                // they touch. Example: [0,1] and [0.95,1.4] on X give 1 - 0.95 = 0.05.
                var dx = MathF.Min(boxA.MaxX, boxB.MaxX) - MathF.Max(boxA.MinX, boxB.MinX);
                var dy = MathF.Min(boxA.MaxY, boxB.MaxY) - MathF.Max(boxA.MinY, boxB.MinY);
                var dz = MathF.Min(boxA.MaxZ, boxB.MaxZ) - MathF.Max(boxA.MinZ, boxB.MinZ);
                var tolerance = options.MinimumOverlapMetres;
                // Every axis must reach the tolerance, so with tolerance 0 touching boxes still
                // clash. With 0.05 on X, a tolerance of 0.1 rejects the pair.
                if (dx < tolerance || dy < tolerance || dz < tolerance) return;
                // Packs element A into the high 32 bits and B into the low 32 bits, giving one key
                // per ordered element pair.
                var key = ((ulong)(uint)elementA << 32) | (uint)elementB;
                var overlap = new ClashBounds(
                    MathF.Max(boxA.MinX, boxB.MinX), MathF.Max(boxA.MinY, boxB.MinY), MathF.Max(boxA.MinZ, boxB.MinZ),
                    MathF.Min(boxA.MaxX, boxB.MaxX), MathF.Min(boxA.MaxY, boxB.MaxY), MathF.Min(boxA.MaxZ, boxB.MaxZ));
                var volume = dx * dy * dz;
                // An element can own several parts; a repeated pair keeps only the overlap with
                // the largest volume. Its penetration is the smallest axis extent.
                if (pairToHit.TryGetValue(key, out var existing))
                {
                    if (volume > hits[existing].OverlapVolume)
                        hits[existing] = hits[existing] with { Overlap = overlap, PenetrationMetres = MathF.Min(dx, MathF.Min(dy, dz)), OverlapVolume = volume };
                    return;
                }
                // The limit is checked only for new pairs, so existing pairs keep being updated
                // until the limit is hit.
                if (hits.Count >= options.MaxUniquePairs)
                {
                    truncated = true;
                    return;
                }
                pairToHit[key] = hits.Count;
                hits.Add(new ClashHit(modelA.ModelSlot, elementA, modelB.ModelSlot, elementB, overlap, MathF.Min(dx, MathF.Min(dy, dz)), volume));
            }, token);
            // Reports after the first part, every 2048 parts, and after the last part.
            if ((scanPart & 2047) == 0 || scanPart + 1 == scan.PartCount)
                progress?.Report(new ClashCheckProgress("Mogelijke clashes toetsen", scanPart + 1, scan.PartCount, candidates, hits.Count));
        }

        token.ThrowIfCancellationRequested();
        progress?.Report(new ClashCheckProgress("Resultaten groeperen", scan.PartCount, scan.PartCount, candidates, hits.Count));
        var groups = Group(hits, options.GroupDistanceMetres, token);
        stopwatch.Stop();
        return new ClashCheckResult(generation, options, groups, hits.Count, candidates, invalidParts, truncated, stopwatch.Elapsed);
    }

    /// <summary>
    /// Returns groups numbered from 1, largest group first. A negative distance gives one group per
    /// hit, sorted by volume. Otherwise hits are joined when they share an element, and when
    /// distance is positive and finite also when their overlap centres are within distance. Zero,
    /// NaN or infinity therefore group by shared elements only.
    /// </summary>
    private static IReadOnlyList<ClashGroup> Group(IReadOnlyList<ClashHit> source, float distance, CancellationToken token)
    {
        if (source.Count == 0) return [];
        if (distance < 0)
        {
            return source.OrderByDescending(hit => hit.OverlapVolume)
                .Select((hit, index) => new ClashGroup(index + 1, [hit], hit.Overlap)).ToArray();
        }

        // Union-find arrays: parent links each hit toward its root, and rank bounds tree height in
        // Union.
        var parent = Enumerable.Range(0, source.Count).ToArray();
        var rank = new byte[source.Count];
        // Remembers the first hit seen for each model and element. A later hit touching the same
        // element is joined to it, e.g. hits (1/5, 2/7) and (1/5, 2/9) merge through element 5 of
        // model 1.
        var firstByElement = new Dictionary<(int Model, int Element), int>();
        for (var i = 0; i < source.Count; i++)
        {
            if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
            var hit = source[i];
            UnionElement((hit.ModelASlot, hit.ElementA), i);
            UnionElement((hit.ModelBSlot, hit.ElementB), i);
        }

        if (distance > 0 && float.IsFinite(distance))
        {
            // Spatial hash with cells one distance wide. Two centres within distance differ by at
            // most one cell per axis, so checking the 27 surrounding cells finds every close
            // earlier hit.
            var cells = new Dictionary<(int, int, int), List<int>>();
            var inverse = 1f / distance;
            var distanceSquared = distance * distance;
            for (var i = 0; i < source.Count; i++)
            {
                if ((i & 511) == 0) token.ThrowIfCancellationRequested();
                var bounds = source[i].Overlap;
                // Example: distance 2 and centre X 3.1 give cell floor(1.55) = 1.
                var x = (int)MathF.Floor(bounds.CenterX * inverse);
                var y = (int)MathF.Floor(bounds.CenterY * inverse);
                var z = (int)MathF.Floor(bounds.CenterZ * inverse);
                for (var ix = x - 1; ix <= x + 1; ix++)
                for (var iy = y - 1; iy <= y + 1; iy++)
                for (var iz = z - 1; iz <= z + 1; iz++)
                {
                    if (!cells.TryGetValue((ix, iy, iz), out var neighbors)) continue;
                    foreach (var neighborIndex in neighbors)
                    {
                        var neighbor = source[neighborIndex].Overlap;
                        var dx = bounds.CenterX - neighbor.CenterX;
                        var dy = bounds.CenterY - neighbor.CenterY;
                        var dz = bounds.CenterZ - neighbor.CenterZ;
                        if (dx * dx + dy * dy + dz * dz <= distanceSquared) Union(i, neighborIndex);
                    }
                }
                // The hit is stored only after its neighbours are checked, so each pair is tested
                // once and a hit is never compared with itself.
                if (!cells.TryGetValue((x, y, z), out var cellList)) cells[(x, y, z)] = cellList = [];
                cellList.Add(i);
            }
        }

        var collected = new Dictionary<int, List<ClashHit>>();
        for (var i = 0; i < source.Count; i++)
        {
            var root = Find(i);
            if (!collected.TryGetValue(root, out var list)) collected[root] = list = [];
            list.Add(source[i]);
        }

        // Hits in a group are sorted by volume, and the group bounds combine all their overlaps
        // through ClashBounds.Union. Groups are ordered by hit count, then by total overlap
        // volume.
        return collected.Values
            .Select(list =>
            {
                var ordered = list.OrderByDescending(hit => hit.OverlapVolume).ToArray();
                return (Hits: ordered, Bounds: list.Select(hit => hit.Overlap).Aggregate(ClashBounds.Union));
            })
            .OrderByDescending(group => group.Hits.Length)
            .ThenByDescending(group => group.Hits.Sum(hit => hit.OverlapVolume))
            .Select((group, index) => new ClashGroup(index + 1, group.Hits, group.Bounds))
            .ToArray();

        // Path halving: each step links a node to its grandparent, which flattens the tree for
        // later calls.
        int Find(int value)
        {
            while (parent[value] != value) { parent[value] = parent[parent[value]]; value = parent[value]; }
            return value;
        }
        // Union by rank hangs the lower tree under the higher one. Rank grows only when both are
        // equal, keeping trees shallow.
        void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a == b) return;
            if (rank[a] < rank[b]) parent[a] = b;
            else { parent[b] = a; if (rank[a] == rank[b]) rank[a]++; }
        }
        void UnionElement((int Model, int Element) key, int hitIndex)
        {
            if (firstByElement.TryGetValue(key, out var first)) Union(hitIndex, first);
            else firstByElement[key] = hitIndex;
        }
    }

    /// <summary>
    /// Bounding volume tree over the valid parts of one model. _order lists those part indices and
    /// is reordered while building, so each leaf covers a contiguous range of it. _nodes holds all
    /// nodes, with children referred to by list index.
    /// </summary>
    private sealed class SpatialIndex
    {
        private readonly ClashModelSpatialData _model;
        private readonly int[] _order;
        private readonly List<Node> _nodes;
        public int Root { get; }
        public int InvalidParts { get; }

        public SpatialIndex(ClashModelSpatialData model, CancellationToken token)
        {
            _model = model;
            var valid = new List<int>(model.PartCount);
            var invalid = 0;
            for (var part = 0; part < model.PartCount; part++)
            {
                if ((part & 4095) == 0) token.ThrowIfCancellationRequested();
                if (IsValidPart(model, part)) valid.Add(part); else invalid++;
            }
            _order = valid.ToArray();
            InvalidParts = invalid;
            // Capacity guess of two nodes per leaf-sized group; the list grows if more are needed.
            _nodes = new List<Node>(Math.Max(1, _order.Length / (LeafSize / 2)));
            // A model with no valid parts gets Root -1, which makes Query return without visiting
            // anything.
            Root = _order.Length == 0 ? -1 : Build(0, _order.Length, token);
        }

        /// <summary>
        /// Depth-first walk with a fixed 64-slot stack; it calls visit with the part index of every
        /// part in a leaf whose node box meets the query box. Parts are not filtered individually,
        /// so Run repeats the overlap test.
        /// </summary>
        public void Query(ClashBounds query, Action<int> visit, CancellationToken token)
        {
            if (Root < 0) return;
            Span<int> stack = stackalloc int[64];
            var top = 0;
            stack[top++] = Root;
            while (top > 0)
            {
                token.ThrowIfCancellationRequested();
                var node = _nodes[stack[--top]];
                if (!Intersects(node, query)) continue;
                if (node.IsLeaf)
                {
                    var end = node.Start + node.Count;
                    for (var i = node.Start; i < end; i++) visit(_order[i]);
                    continue;
                }
                // Guards the fixed stack; a tree this deep ends the check with an exception rather
                // than overflowing the span.
                if (top + 2 > stack.Length) throw new InvalidOperationException("Clashindex is onverwacht diep; verfijn de modelscope.");
                stack[top++] = node.Left;
                stack[top++] = node.Right;
            }
        }

        /// <summary>
        /// Returns the index of the new node. The node is added before its children so its slot is
        /// reserved. Node is a struct, so the filled copy must be written back into _nodes.
        /// </summary>
        private int Build(int start, int count, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var bounds = BoundsFor(start, count);
            var index = _nodes.Count;
            _nodes.Add(bounds);
            // Leaves always get Count between 1 and LeafSize, because splits only happen above
            // LeafSize and each half then holds at least four parts.
            if (count <= LeafSize)
            {
                bounds.Start = start;
                bounds.Count = count;
                _nodes[index] = bounds;
                return index;
            }

            var axis = LongestCenterAxis(start, count);
            // Median split; for example 20 parts at start 0 give middle 10, then halves of 10 that
            // each split into leaves of 5.
            var middle = start + (count / 2);
            QuickSelect(start, start + count - 1, middle, axis);
            bounds.Left = Build(start, middle - start, token);
            bounds.Right = Build(middle, start + count - middle, token);
            // Count 0 marks an internal node, which is what IsLeaf tests.
            bounds.Start = 0;
            bounds.Count = 0;
            _nodes[index] = bounds;
            return index;
        }

        /// <summary>
        /// Returns a Node whose box encloses every part in the range, starting from inverted
        /// infinities so the first part sets all six values.
        /// </summary>
        private Node BoundsFor(int start, int count)
        {
            var node = new Node
            {
                MinX = float.PositiveInfinity, MinY = float.PositiveInfinity, MinZ = float.PositiveInfinity,
                MaxX = float.NegativeInfinity, MaxY = float.NegativeInfinity, MaxZ = float.NegativeInfinity
            };
            var end = start + count;
            for (var i = start; i < end; i++)
            {
                var offset = _order[i] * 6;
                node.MinX = MathF.Min(node.MinX, _model.Boxes[offset]);
                node.MinY = MathF.Min(node.MinY, _model.Boxes[offset + 1]);
                node.MinZ = MathF.Min(node.MinZ, _model.Boxes[offset + 2]);
                node.MaxX = MathF.Max(node.MaxX, _model.Boxes[offset + 3]);
                node.MaxY = MathF.Max(node.MaxY, _model.Boxes[offset + 4]);
                node.MaxZ = MathF.Max(node.MaxZ, _model.Boxes[offset + 5]);
            }
            return node;
        }

        /// <summary>
        /// Picks the axis with the widest spread of part centres; ties prefer X, then Y.
        /// </summary>
        private int LongestCenterAxis(int start, int count)
        {
            var minX = float.PositiveInfinity; var minY = float.PositiveInfinity; var minZ = float.PositiveInfinity;
            var maxX = float.NegativeInfinity; var maxY = float.NegativeInfinity; var maxZ = float.NegativeInfinity;
            var end = start + count;
            for (var i = start; i < end; i++)
            {
                var part = _order[i];
                var x = Center(part, 0); var y = Center(part, 1); var z = Center(part, 2);
                minX = MathF.Min(minX, x); maxX = MathF.Max(maxX, x);
                minY = MathF.Min(minY, y); maxY = MathF.Max(maxY, y);
                minZ = MathF.Min(minZ, z); maxZ = MathF.Max(maxZ, z);
            }
            var dx = maxX - minX; var dy = maxY - minY; var dz = maxZ - minZ;
            return dx >= dy && dx >= dz ? 0 : dy >= dz ? 1 : 2;
        }

        /// <summary>
        /// Hoare-style selection that reorders _order[left..right] so the part at target has no
        /// greater centre before it and no smaller one after it on the given axis. Build uses this
        /// for the median split without a full sort.
        /// </summary>
        private void QuickSelect(int left, int right, int target, int axis)
        {
            while (left < right)
            {
                var pivot = Center(_order[left + ((right - left) >> 1)], axis);
                var i = left;
                var j = right;
                while (i <= j)
                {
                    while (Center(_order[i], axis) < pivot) i++;
                    while (Center(_order[j], axis) > pivot) j--;
                    if (i <= j)
                    {
                        (_order[i], _order[j]) = (_order[j], _order[i]);
                        i++;
                        j--;
                    }
                }
                // After a pass, [left..j] holds centres at most the pivot and [i..right] at least
                // it; anything between equals the pivot. The loop continues only in the side
                // holding target.
                if (target <= j) right = j;
                else if (target >= i) left = i;
                else return;
            }
        }

        /// <summary>
        /// Centre of a part on axis 0, 1 or 2, taken from its min and the matching max three floats
        /// later.
        /// </summary>
        private float Center(int part, int axis)
        {
            var offset = part * 6 + axis;
            return (_model.Boxes[offset] + _model.Boxes[offset + 3]) * 0.5f;
        }

        /// <summary>
        /// Inclusive test, so boxes that only touch still count as meeting.
        /// </summary>
        private static bool Intersects(Node node, ClashBounds box) =>
            node.MaxX >= box.MinX && node.MinX <= box.MaxX &&
            node.MaxY >= box.MinY && node.MinY <= box.MaxY &&
            node.MaxZ >= box.MinZ && node.MinZ <= box.MaxZ;
    }

    /// <summary>
    /// Tree node carrying its box. Internal nodes use Left and Right as _nodes indexes; leaves use
    /// Start and Count as a range in _order.
    /// </summary>
    private struct Node
    {
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public int Left, Right, Start, Count;
        public readonly bool IsLeaf => Count > 0;
    }

    /// <summary>
    /// A part is usable only if its index is in range, its element id lies in [0, ElementCount),
    /// all six coordinates are finite and each max is at least its min. Flat boxes are allowed.
    /// </summary>
    private static bool IsValidPart(ClashModelSpatialData model, int part)
    {
        if (part < 0 || part >= model.PartCount) return false;
        var element = model.ElementIds[part];
        if (element < 0 || element >= model.ElementCount) return false;
        var offset = part * 6;
        var minX = model.Boxes[offset]; var minY = model.Boxes[offset + 1]; var minZ = model.Boxes[offset + 2];
        var maxX = model.Boxes[offset + 3]; var maxY = model.Boxes[offset + 4]; var maxZ = model.Boxes[offset + 5];
        return float.IsFinite(minX) && float.IsFinite(minY) && float.IsFinite(minZ)
            && float.IsFinite(maxX) && float.IsFinite(maxY) && float.IsFinite(maxZ)
            && maxX >= minX && maxY >= minY && maxZ >= minZ;
    }

    /// <summary>
    /// Reads without checks; Run calls it only for scan parts that passed IsValidPart and for
    /// indexed parts, which are all valid.
    /// </summary>
    private static ClashBounds ReadBounds(ClashModelSpatialData model, int part)
    {
        var offset = part * 6;
        return new ClashBounds(model.Boxes[offset], model.Boxes[offset + 1], model.Boxes[offset + 2],
            model.Boxes[offset + 3], model.Boxes[offset + 4], model.Boxes[offset + 5]);
    }

    /// <summary>
    /// Runs Run on tiny models and reports each expectation as a flag, with "ok" set when all hold.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?> ContractSelfTest()
    {
        var first = new ClashModelSpatialData(1, "model-1", 3, true,
            [0, 0, 0, 1, 1, 1, 5, 5, 5, 6, 6, 6], [0, 1]);
        // Both parts belong to element 0 and overlap part 0 of the first model. Their overlaps are
        // 0.05 by 0.6 by 0.6 (volume 0.018) and 0.04 by 0.5 by 0.5 (volume 0.01). Deduplication
        // therefore leaves one hit with volume 0.018.
        var second = new ClashModelSpatialData(2, "model-2", 3, true,
            [0.95f, 0.2f, 0.2f, 1.4f, 0.8f, 0.8f, 0.96f, 0.25f, 0.25f, 1.3f, 0.75f, 0.75f], [0, 0]);
        var pass = Run(7, first, second, new ClashCheckOptions(1, 2, 0.01f, 0, 100000), null, CancellationToken.None);
        // Changes only the third argument from 0.01 to 0.1; both X overlaps, 0.05 and 0.04, fall
        // below it, so no hit is expected.
        var tolerance = Run(7, first, second, new ClashCheckOptions(1, 2, 0.1f, 0, 100000), null, CancellationToken.None);
        var self = new ClashModelSpatialData(3, "model-3", 2, true,
            [0, 0, 0, 1, 1, 1, .5f, .5f, .5f, 1.5f, 1.5f, 1.5f], [0, 1]);
        // Same model on both sides: elements 0 and 1 overlap by 0.5 on each axis and are found
        // from both parts. Normalising the pair must yield one hit.
        var sameModel = Run(8, self, self, new ClashCheckOptions(3, 3, 0.01f, -1, 100000), null, CancellationToken.None);
        var deduplicated = pass.UniqueHitCount == 1 && pass.Groups.Count == 1;
        var exactIdentity = pass.Groups[0].Hits[0] is { ModelASlot: 1, ElementA: 0, ModelBSlot: 2, ElementB: 0 };
        return new Dictionary<string, object?>
        {
            ["ok"] = deduplicated && tolerance.UniqueHitCount == 0 && sameModel.UniqueHitCount == 1 && exactIdentity,
            ["deduplicated"] = deduplicated,
            ["toleranceBoundary"] = tolerance.UniqueHitCount == 0,
            ["sameModelUnique"] = sameModel.UniqueHitCount == 1,
            ["identityPreserved"] = exactIdentity
        };
    }

    /// <summary>
    /// Builds a model for slot with the name "model-{slot}" and the given boxes and per-part
    /// element ids. The boxes array holds six floats per part.
    /// </summary>
    internal static ClashModelSpatialData SyntheticModel(int slot, float[] boxes, int[] elements, int elementCount = 3) =>
        new(slot, $"model-{slot}", elementCount, true, boxes, elements);
}
