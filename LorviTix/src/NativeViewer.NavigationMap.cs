/*
 * Builds a plan-view navigation map of the loaded models and keeps a camera marker on it.
 * BuildNavigationMapResult rasterises every part box into one global footprint. It then groups
 * parts by storey, resolves an elevation for each storey, merges storeys from different models
 * that lie at similar heights, and rasterises each merged group. ApplyNavigationMapResult turns
 * those rasters into frozen bitmaps, lays out the footprint and clears the cached camera values.
 * UpdateNavigationMapCamera then picks the storey layer nearest the eye height, or the manually
 * chosen one, places the marker and writes the heading and position texts. ResetNavigationMap
 * cancels a pending build and returns all shared map fields to their empty state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xbim.IO;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using IfcElement = Xbim.Ifc4.Interfaces.IIfcElement;
using IfcProject = Xbim.Ifc4.Interfaces.IIfcProject;

namespace LorviTix;

public partial class NativeViewer
{
    /// <summary>
    /// Returns the global raster plus one raster per merged storey group. Cancellation surfaces as
    /// OperationCanceledException from the token checks.
    /// </summary>
    private static NavigationMapBuildResult BuildNavigationMapResult(
        NavigationMapBuildInput input,
        CancellationToken cancellationToken)
    {
        // The global raster uses every part of every model whatever its storey, and keeps the
        // model fallback on so it is never empty.
        var rasterData = BuildNavigationMapRaster(
            input.MinX,
            input.MinY,
            input.MaxX,
            input.MaxY,
            input.Models.Select(model => model.PartBoxes).ToArray(),
            cancellationToken);
        // One candidate per (model, storey) pair that has usable geometry, holding its resolved
        // elevation and a flat array of six floats per box.
        var candidates = new List<(int Model, int Storey, string Name, float Elevation, float[] Boxes)>();
        for (var modelIndex = 0; modelIndex < input.Models.Length; modelIndex++)
        {
            var model = input.Models[modelIndex];
            // Both lists are indexed in parallel with model.Storeys.
            var storeyBoxes = model.Storeys.Select(_ => new List<float>()).ToArray();
            var storeyZLevels = model.Storeys.Select(_ => new List<float>()).ToArray();
            // Starts at +infinity so an element with no valid part stays non-finite and is skipped
            // when Z levels are collected.
            var elementMinimumZ = Enumerable.Repeat(float.PositiveInfinity, model.ElementStoreys.Length).ToArray();
            // PartBoxes holds six floats per part (minX, minY, minZ, maxX, maxY, maxZ) and
            // ElementIds maps each part to an element. The minimum guards against mismatched
            // lengths: 30 floats and 4 ids give 4 parts.
            var partCount = Math.Min(model.PartBoxes.Length / 6, model.ElementIds.Length);
            for (var partIndex = 0; partIndex < partCount; partIndex++)
            {
                // Checks for cancellation once every 8192 parts, whenever the low 13 bits of the
                // index are zero.
                if ((partIndex & 8191) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var elementIndex = model.ElementIds[partIndex];
                // Drops parts whose element index is out of range, and below that, elements whose
                // storey index is negative or out of range.
                if (elementIndex < 0 || elementIndex >= model.ElementStoreys.Length)
                {
                    continue;
                }

                var storeyIndex = model.ElementStoreys[elementIndex];
                if (storeyIndex < 0 || storeyIndex >= model.Storeys.Length)
                {
                    continue;
                }

                var offset = partIndex * 6;
                var minX = model.PartBoxes[offset];
                var minY = model.PartBoxes[offset + 1];
                var minZ = model.PartBoxes[offset + 2];
                var maxX = model.PartBoxes[offset + 3];
                var maxY = model.PartBoxes[offset + 4];
                var maxZ = model.PartBoxes[offset + 5];
                // NaN, infinite or inverted boxes are skipped, so they reach neither the storey
                // boxes nor the element's minimum Z.
                if (!float.IsFinite(minX) || !float.IsFinite(minY) || !float.IsFinite(minZ)
                    || !float.IsFinite(maxX) || !float.IsFinite(maxY) || !float.IsFinite(maxZ)
                    || maxX < minX || maxY < minY || maxZ < minZ)
                {
                    continue;
                }

                for (var value = 0; value < 6; value++)
                {
                    storeyBoxes[storeyIndex].Add(model.PartBoxes[offset + value]);
                }
                elementMinimumZ[elementIndex] = Math.Min(elementMinimumZ[elementIndex], minZ);
            }

            // Each element contributes a single value, its lowest part base, so the Z levels count
            // elements rather than parts.
            for (var elementIndex = 0; elementIndex < elementMinimumZ.Length; elementIndex++)
            {
                var storeyIndex = model.ElementStoreys[elementIndex];
                if (storeyIndex >= 0 && storeyIndex < storeyZLevels.Length
                    && float.IsFinite(elementMinimumZ[elementIndex]))
                {
                    storeyZLevels[storeyIndex].Add(elementMinimumZ[elementIndex]);
                }
            }

            // The 25th percentile of element bases approximates the storey's slab level. For bases
            // [0, 100, 3000, 3100, 3200] the scaled index is 1.0, giving 100.
            var storeyZLevelBySlab = Enumerable.Repeat(float.NaN, model.Storeys.Length).ToArray();
            var slabOffsets = new List<float>();
            for (var storeyIndex = 0; storeyIndex < model.Storeys.Length; storeyIndex++)
            {
                if (storeyBoxes[storeyIndex].Count < 6 || storeyZLevels[storeyIndex].Count == 0)
                {
                    continue;
                }

                storeyZLevelBySlab[storeyIndex] = NavigationMapQuantile(storeyZLevels[storeyIndex], 0.25f);
                // A storey with no finite exported world elevation but a finite declared one
                // records how far its observed slab sits from the declared value. The median of
                // these differences becomes one offset for the whole model.
                var hasTrustedWorldElevation = storeyIndex < model.StoreyWorldElevations.Length
                    && float.IsFinite(model.StoreyWorldElevations[storeyIndex]);
                var storeyElevation = model.Storeys[storeyIndex].ElevationM;
                if (!hasTrustedWorldElevation && float.IsFinite(storeyElevation))
                {
                    slabOffsets.Add(storeyZLevelBySlab[storeyIndex] - storeyElevation);
                }
            }

            // NaN when no storey qualified, which sends the resolution below to the slab level.
            var worldOffset = slabOffsets.Count > 0
                ? NavigationMapQuantile(slabOffsets, 0.5f)
                : float.NaN;
            for (var storeyIndex = 0; storeyIndex < model.Storeys.Length; storeyIndex++)
            {
                if (!float.IsFinite(storeyZLevelBySlab[storeyIndex])
                    || storeyBoxes[storeyIndex].Count < 6)
                {
                    continue;
                }

                // Resolution order is the exported world elevation, then the declared elevation
                // plus the model offset, then the slab quantile. With no export, declared 3000 and
                // offset 250, the storey gets 3250.
                var (name, remappedElevation) = model.Storeys[storeyIndex];
                var exportedElevation = storeyIndex < model.StoreyWorldElevations.Length
                    ? model.StoreyWorldElevations[storeyIndex]
                    : float.NaN;
                // Trust exported Z verbatim. Only remap when export is absent.
                var resolvedStoreyElevation = float.IsFinite(exportedElevation)
                    ? exportedElevation
                    : float.IsFinite(remappedElevation) && float.IsFinite(worldOffset)
                        ? remappedElevation + worldOffset
                        : storeyZLevelBySlab[storeyIndex];
                candidates.Add((modelIndex, storeyIndex, name, resolvedStoreyElevation, storeyBoxes[storeyIndex].ToArray()));
            }
        }

        // Ascending order lets the grouping below compare each candidate only with the most recent
        // group.
        candidates.Sort((left, right) => left.Elevation.CompareTo(right.Elevation));

        // With no candidates the global raster is still returned, with an empty storey list.
        if (candidates.Count == 0)
        {
            return new NavigationMapBuildResult(rasterData, Array.Empty<NavigationMapStoreyRaster>());
        }

        // Greedy merge: a candidate joins the last group when it lies within the tolerance of that
        // group's mean elevation, otherwise it starts a new group. With a tolerance of 200,
        // elevations 0, 150 and 300 give {0, 150} (mean 75) and {300}, because 300 is 225 from 75.
        var groups = new List<List<(int Model, int Storey, string Name, float Elevation, float[] Boxes)>>();
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (groups.Count == 0)
            {
                groups.Add(new List<(int Model, int Storey, string Name, float Elevation, float[] Boxes)> { candidate });
                continue;
            }

            var previousGroup = groups[^1];
            // The mean is recomputed from the whole group for every candidate, so it drifts as
            // members are added.
            var previousElevation = previousGroup.Average(item => item.Elevation);
            if (Math.Abs(candidate.Elevation - previousElevation) <= NavigationMapStoreyMergeTolerance)
            {
                previousGroup.Add(candidate);
            }
            else
            {
                groups.Add(new List<(int Model, int Storey, string Name, float Elevation, float[] Boxes)> { candidate });
            }
        }

        var storeys = new List<NavigationMapStoreyRaster>(groups.Count);
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            // Trimmed, non-empty names, de-duplicated case-insensitively. These are what a manual
            // storey name is matched against.
            var names = group
                .Select(item => item.Name?.Trim() ?? "")
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Uses the shortest name, with ties broken alphabetically. With no names it falls back
            // to "LAAG" and the 1-based group index. That index also counts groups dropped below,
            // so generated numbers can skip.
            var label = names
                .OrderBy(name => name.Length)
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault() ?? $"LAAG {index + 1}";
            var elevation = group.Average(item => item.Elevation);
            var boxes = group
                .Select(item => item.Boxes)
                .Where(part => part.Length >= 6)
                .ToArray();
            // The fallback is off, so a group that covers no pixels yields an empty raster and is
            // filtered out next.
            var raster = BuildNavigationMapRaster(
                input.MinX,
                input.MinY,
                input.MaxX,
                input.MaxY,
                boxes,
                cancellationToken,
                useModelFallback: false);
            if (raster.OccupiedPixels > 0)
            {
                storeys.Add(new NavigationMapStoreyRaster(label, elevation, names, raster));
            }
        }

        return new NavigationMapBuildResult(rasterData, storeys.ToArray());
    }

    /// <summary>
    /// Linear-interpolated quantile. It sorts the caller's list in place. For [10, 20, 30, 40] and
    /// 0.5 the scaled index is 1.5, giving 20 + (30 − 20) × 0.5 = 25. An empty list gives NaN.
    /// </summary>
    private static float NavigationMapQuantile(List<float> values, float quantile)
    {
        if (values.Count == 0)
        {
            return float.NaN;
        }

        values.Sort();
        var scaledIndex = Math.Clamp(quantile, 0, 1) * (values.Count - 1);
        var lowerIndex = (int)Math.Floor(scaledIndex);
        var upperIndex = (int)Math.Ceiling(scaledIndex);
        if (lowerIndex == upperIndex)
        {
            return values[lowerIndex];
        }

        var weight = scaledIndex - lowerIndex;
        return values[lowerIndex] + (values[upperIndex] - values[lowerIndex]) * weight;
    }

    /// <summary>
    /// Rasterises box footprints with a 2D difference array. Each box writes four corner values,
    /// and a prefix sum then turns every covered cell positive. The extra column and row in the
    /// array let the end+1 writes stay in bounds.
    /// </summary>
    private static NavigationMapRaster BuildNavigationMapRaster(
        float minXBoundInput,
        float minYBoundInput,
        float maxXBoundInput,
        float maxYBoundInput,
        float[][] partBoxes,
        CancellationToken cancellationToken,
        bool useModelFallback = true)
    {
        var raster = new int[(NavigationMapRasterWidth + 1) * (NavigationMapRasterHeight + 1)];
        // The 1e-9 floor avoids dividing by zero when the bounds collapse to a line or point.
        var modelWidth = Math.Max(1e-9, maxXBoundInput - minXBoundInput);
        var modelHeight = Math.Max(1e-9, maxYBoundInput - minYBoundInput);

        // Counts across all part arrays, so the cancellation interval spans models. The
        // post-increment means the very first part is checked.
        var markChecks = 0;
        foreach (var parts in partBoxes)
        {
            var partCount = parts.Length / 6;
            for (var partIndex = 0; partIndex < partCount; partIndex++)
            {
                if ((markChecks++ & 8191) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var offset = partIndex * 6;
                var minX = parts[offset];
                var minY = parts[offset + 1];
                var maxX = parts[offset + 3];
                var maxY = parts[offset + 4];
                if (!float.IsFinite(minX) || !float.IsFinite(minY) || !float.IsFinite(maxX) || !float.IsFinite(maxY)
                    || maxX < minX || maxY < minY)
                {
                    continue;
                }

                // X maps left to right. Y is flipped so larger world Y lands in lower row numbers.
                // Clamping pins out-of-bounds boxes to the edge cells: with X bounds 0..10 and a
                // width of 200, minX 2.5 maps to column 50 and maxX 10 maps to 200, clamped to
                // 199.
                var startX = Math.Clamp((int)Math.Floor((minX - minXBoundInput) / modelWidth * NavigationMapRasterWidth),
                    0,
                    NavigationMapRasterWidth - 1);
                var endX = Math.Clamp((int)Math.Floor((maxX - minXBoundInput) / modelWidth * NavigationMapRasterWidth),
                    0,
                    NavigationMapRasterWidth - 1);
                var startY = Math.Clamp((int)Math.Floor((maxYBoundInput - maxY) / modelHeight * NavigationMapRasterHeight),
                    0,
                    NavigationMapRasterHeight - 1);
                var endY = Math.Clamp((int)Math.Floor((maxYBoundInput - minY) / modelHeight * NavigationMapRasterHeight),
                    0,
                    NavigationMapRasterHeight - 1);

                // Adds +1 at the top-left corner, −1 just right of the top edge, −1 just below the
                // left edge and +1 at the diagonal. The prefix sum then adds exactly 1 to every
                // cell inside the rectangle.
                if (endX >= startX && endY >= startY)
                {
                    raster[startY * (NavigationMapRasterWidth + 1) + startX]++;
                    raster[startY * (NavigationMapRasterWidth + 1) + endX + 1]--;
                    raster[(endY + 1) * (NavigationMapRasterWidth + 1) + startX]--;
                    raster[(endY + 1) * (NavigationMapRasterWidth + 1) + endX + 1]++;
                }
            }
        }

        var interior = new bool[NavigationMapRasterWidth * NavigationMapRasterHeight];
        var interiorCount = 0;
        // In-place row-major prefix sum over the visible cells. A positive value means at least
        // one box covers the cell. The extra column and row are never summed.
        for (var y = 0; y < NavigationMapRasterHeight; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < NavigationMapRasterWidth; x++)
            {
                var index = y * (NavigationMapRasterWidth + 1) + x;
                var value = raster[index];
                if (x > 0)
                {
                    value += raster[index - 1];
                }
                if (y > 0)
                {
                    value += raster[index - (NavigationMapRasterWidth + 1)];
                }
                if (x > 0 && y > 0)
                {
                    value -= raster[index - (NavigationMapRasterWidth + 1) - 1];
                }
                raster[index] = value;

                if (value > 0)
                {
                    interior[y * NavigationMapRasterWidth + x] = true;
                    interiorCount++;
                }
            }
        }

        // When nothing is covered, storey rasters come back fully transparent with zero count. The
        // global raster instead fills a rectangle inset by margins of at least 2 pixels, so the
        // map always shows a shape.
        if (interiorCount == 0)
        {
            if (!useModelFallback)
            {
                var pixels = new byte[NavigationMapRasterWidth * NavigationMapRasterHeight * 4];
                return new NavigationMapRaster(pixels, interiorCount);
            }

            var margin = Math.Max(2, NavigationMapRasterWidth / 18);
            var verticalMargin = Math.Max(2, NavigationMapRasterHeight / 20);
            for (var y = verticalMargin; y < NavigationMapRasterHeight - verticalMargin; y++)
            {
                for (var x = margin; x < NavigationMapRasterWidth - margin; x++)
                {
                    interior[y * NavigationMapRasterWidth + x] = true;
                    interiorCount++;
                }
            }
        }

        var pixelBytes = new byte[NavigationMapRasterWidth * NavigationMapRasterHeight * 4];
        for (var y = 0; y < NavigationMapRasterHeight; y++)
        {
            for (var x = 0; x < NavigationMapRasterWidth; x++)
            {
                var index = y * NavigationMapRasterWidth + x;
                if (!interior[index])
                {
                    continue;
                }

                // A pixel is an edge on the image border or when any 4-neighbour is empty. The
                // border tests short-circuit before index−1 or index±width could wrap or go out of
                // range.
                var edge = x == 0
                    || x == NavigationMapRasterWidth - 1
                    || y == 0
                    || y == NavigationMapRasterHeight - 1
                    || !interior[index - 1]
                    || !interior[index + 1]
                    || !interior[index - NavigationMapRasterWidth]
                    || !interior[index + NavigationMapRasterWidth];

                // Bgra32 order, four bytes per pixel. Edge pixels get a darker, more opaque colour
                // than interior ones, and untouched pixels stay zero, which is fully transparent.
                var pixelOffset = index * 4;
                if (edge)
                {
                    pixelBytes[pixelOffset] = 141;
                    pixelBytes[pixelOffset + 1] = 113;
                    pixelBytes[pixelOffset + 2] = 77;
                    pixelBytes[pixelOffset + 3] = 232;
                }
                else
                {
                    pixelBytes[pixelOffset] = 200;
                    pixelBytes[pixelOffset + 1] = 176;
                    pixelBytes[pixelOffset + 2] = 145;
                    pixelBytes[pixelOffset + 3] = 184;
                }
            }
        }

        return new NavigationMapRaster(pixelBytes, interiorCount);
    }

    /// <summary>
    /// Freezing makes the bitmap immutable, which lets WPF share it across threads and avoids
    /// change tracking.
    /// </summary>
    private static BitmapSource CreateNavigationMapImage(NavigationMapRaster raster)
    {
        var image = BitmapSource.Create(
            NavigationMapRasterWidth,
            NavigationMapRasterHeight,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            raster.Pixels,
            NavigationMapRasterWidth * 4);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Touches WPF elements, so it has to run on the UI thread.
    /// </summary>
    private void ApplyNavigationMapResult(NavigationMapBuildResult result)
    {
        _navigationMapGlobalImage = CreateNavigationMapImage(result.Global);
        _navigationMapGlobalOccupiedPixels = result.Global.OccupiedPixels;
        // Re-sorted by elevation. This order defines the indexes held in
        // _navigationMapActiveStorey.
        _navigationMapStoreys = result.Storeys
            .Select(storey => new NavigationMapStoreyLayer(
                storey.Label,
                storey.Elevation,
                storey.Names,
                CreateNavigationMapImage(storey.Raster),
                storey.Raster.OccupiedPixels))
            .OrderBy(storey => storey.Elevation)
            .ToArray();
        // −2 matches neither a storey index nor −1 (global), so the next layer update always
        // applies a source.
        _navigationMapActiveStorey = -2;

        // The image is stretched into this rectangle. The marker, projected from the same fields,
        // lines up with the footprint only when these fields hold the bounds the raster was built
        // from.
        var layout = GetNavigationMapLayout(
            _navigationMapMinX,
            _navigationMapMinY,
            _navigationMapMaxX,
            _navigationMapMaxY);
        NavigationMapFootprint.Width = layout.Width;
        NavigationMapFootprint.Height = layout.Height;
        Canvas.SetLeft(NavigationMapFootprint, layout.Left);
        Canvas.SetTop(NavigationMapFootprint, layout.Top);
        NavigationMapLoadingText.Visibility = Visibility.Collapsed;

        _navigationMapReady = true;
        _navigationMapBuilds++;
        // NaN makes every later tolerance comparison false, so the next camera update cannot take
        // its early return. Pitch is not reset here.
        _navigationMapEyeX = _navigationMapEyeY = _navigationMapEyeZ = _navigationMapYaw = float.NaN;
        UpdateNavigationMapCamera(force: true);
    }

    /// <summary>
    /// Returns a storey index, or −1 for the global model outline. A manual name wins: the first
    /// storey whose names contain it (case-insensitive) is used, and no match gives −1 rather than
    /// falling back to height. A non-finite camera Z also gives −1.
    /// </summary>
    private static int SelectNavigationMapStorey(
        NavigationMapStoreyLayer[] storeys,
        float cameraZ,
        int current,
        string manualStoreyName)
    {
        if (storeys.Length == 0)
        {
            return -1;
        }

        if (!string.IsNullOrWhiteSpace(manualStoreyName))
        {
            for (var index = 0; index < storeys.Length; index++)
            {
                if (storeys[index].Names.Any(name => string.Equals(name, manualStoreyName, StringComparison.OrdinalIgnoreCase)))
                {
                    return index;
                }
            }

            return -1;
        }

        if (!float.IsFinite(cameraZ))
        {
            return -1;
        }

        // Nearest elevation wins, and the strict comparison keeps the lower storey on ties.
        var best = 0;
        var bestDistance = Math.Abs(cameraZ - storeys[0].Elevation);
        for (var index = 1; index < storeys.Length; index++)
        {
            var distance = Math.Abs(cameraZ - storeys[index].Elevation);
            if (distance < bestDistance)
            {
                best = index;
                bestDistance = distance;
            }
        }

        // Hysteresis keeps the current storey while it is no more than the tolerance farther than
        // the best one. With the camera at 4600, current at 3000 (1600 away) and best at 6000
        // (1400 away), current is kept if the hysteresis is at least 200.
        if (current >= 0 && current < storeys.Length
            && string.IsNullOrWhiteSpace(manualStoreyName)
            && Math.Abs(cameraZ - storeys[current].Elevation) <= bestDistance + NavigationMapStoreySwitchHysteresis)
        {
            return current;
        }

        return best;
    }

    /// <summary>
    /// Without force, an unchanged selection leaves the image and texts untouched.
    /// </summary>
    private void UpdateNavigationMapStoreyLayer(bool force = false)
    {
        if (!_navigationMapReady || _navigationMapGlobalImage is null)
        {
            return;
        }

        var selected = SelectNavigationMapStorey(_navigationMapStoreys, _eye.Z, _navigationMapActiveStorey, _navigationMapManualStoreyName);
        if (!force && selected == _navigationMapActiveStorey)
        {
            return;
        }

        _navigationMapActiveStorey = selected;
        if (selected >= 0)
        {
            var storey = _navigationMapStoreys[selected];
            NavigationMapFootprint.Source = storey.Image;
            NavigationMapStoreyText.Text = storey.Label;
            // Elevations are divided by 1000 and shown in metres.
            NavigationMapStoreyText.ToolTip = $"Verdieping {storey.Label} ({storey.Elevation / 1000:0.##} m)";
            _navigationMapOccupiedPixels = storey.OccupiedPixels;
        }
        else
        {
            NavigationMapFootprint.Source = _navigationMapGlobalImage;
            NavigationMapStoreyText.Text = "MODEL";
            NavigationMapStoreyText.ToolTip = "Volledige modelcontour";
            _navigationMapOccupiedPixels = _navigationMapGlobalOccupiedPixels;
        }
    }

    /// <summary>
    /// Drives the map's storey context from a storey name.
    /// </summary>
    public void SetNavigationMapStoreyContext(string storeyName)
    {
        // Blank input clears manual mode, so selection returns to following the camera height.
        _navigationMapManualStoreyName = string.IsNullOrWhiteSpace(storeyName) ? null : storeyName.Trim();
        _navigationMapEyeZ = float.NaN;
        UpdateNavigationMapCamera(force: true);
    }

    /// <summary>
    /// Fits the model's aspect ratio into the canvas with 6 units of margin per side, centred. For
    /// a 200×150 canvas and a 20000×10000 model, the scale is min(188/20000, 138/10000) = 0.0094,
    /// giving 188×94 at left 6, top 28.
    /// </summary>
    private static NavigationMapLayout GetNavigationMapLayout(float minX, float minY, float maxX, float maxY)
    {
        var modelWidth = Math.Max(1e-9, maxX - minX);
        var modelHeight = Math.Max(1e-9, maxY - minY);
        const double availableWidth = NavigationMapCanvasWidth - 12;
        const double availableHeight = NavigationMapCanvasHeight - 12;
        var scale = Math.Min(availableWidth / modelWidth, availableHeight / modelHeight);
        var width = modelWidth * scale;
        var height = modelHeight * scale;
        return new NavigationMapLayout(
            (NavigationMapCanvasWidth - width) * 0.5,
            (NavigationMapCanvasHeight - height) * 0.5,
            width,
            height);
    }

    /// <summary>
    /// Uses the same Y flip as the raster, so the marker sits over the matching pixel. The out flag
    /// reports whether clamping moved the point by more than 0.01.
    /// </summary>
    private static Point ProjectNavigationMapPoint(
        float x,
        float y,
        float minX,
        float minY,
        float maxX,
        float maxY,
        out bool clamped)
    {
        var layout = GetNavigationMapLayout(minX, minY, maxX, maxY);
        var normalizedX = (x - minX) / Math.Max(1e-9, maxX - minX);
        var normalizedY = (maxY - y) / Math.Max(1e-9, maxY - minY);
        var rawLeft = layout.Left + normalizedX * layout.Width;
        var rawTop = layout.Top + normalizedY * layout.Height;
        // The marker is clamped inside the footprint by its radius; a footprint no wider than the
        // marker diameter puts it at the centre. This is why a camera outside the model still shows on
        // the map edge.
        var left = layout.Width <= 2 * NavigationMapMarkerRadius
            ? layout.Left + layout.Width * 0.5
            : Math.Clamp(rawLeft, layout.Left + NavigationMapMarkerRadius, layout.Left + layout.Width - NavigationMapMarkerRadius);
        var top = layout.Height <= 2 * NavigationMapMarkerRadius
            ? layout.Top + layout.Height * 0.5
            : Math.Clamp(rawTop, layout.Top + NavigationMapMarkerRadius, layout.Top + layout.Height - NavigationMapMarkerRadius);
        clamped = Math.Abs(left - rawLeft) > 0.01 || Math.Abs(top - rawTop) > 0.01;
        return new Point(left, top);
    }

    /// <summary>
    /// The panel is hidden only when there is no scene or no GPU content. A map that is merely not
    /// ready keeps its current panel state.
    /// </summary>
    private void UpdateNavigationMapCamera(bool force = false)
    {
        if (!_navigationMapReady || _scene == null || _gpu.Count == 0)
        {
            if (_scene == null || _gpu.Count == 0)
            {
                NavigationMapPanel.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // Runs before the movement check, so a manual storey change or forced refresh swaps the
        // layer even when the camera is still.
        UpdateNavigationMapStoreyLayer(force);

        if (!force
            && Math.Abs(_eye.X - _navigationMapEyeX) < 1e-5f
            && Math.Abs(_eye.Y - _navigationMapEyeY) < 1e-5f
            && Math.Abs(_eye.Z - _navigationMapEyeZ) < 1e-5f
            && Math.Abs(_yaw - _navigationMapYaw) < 1e-6f
            && Math.Abs(_pitch - _navigationMapPitch) < 1e-6f)
        {
            return;
        }

        _navigationMapEyeX = _eye.X;
        _navigationMapEyeY = _eye.Y;
        _navigationMapEyeZ = _eye.Z;
        _navigationMapYaw = _yaw;
        _navigationMapPitch = _pitch;

        // Inside/outside is tested against the model bounds fields, which are separate from the
        // map bounds used for projection. It selects the marker colours and the "buiten" prefix.
        var stylingIsOutside = _eye.X < _navigationMapModelMinX
            || _eye.X > _navigationMapModelMaxX
            || _eye.Y < _navigationMapModelMinY
            || _eye.Y > _navigationMapModelMaxY;
        _navigationMapCameraOutside = stylingIsOutside;
        var marker = ProjectNavigationMapPoint(
            _eye.X,
            _eye.Y,
            _navigationMapMinX,
            _navigationMapMinY,
            _navigationMapMaxX,
            _navigationMapMaxY,
            out _);

        Canvas.SetLeft(NavigationMapCameraMarker, marker.X - NavigationMapMarkerRadius);
        Canvas.SetTop(NavigationMapCameraMarker, marker.Y - NavigationMapMarkerRadius);
        // atan2(cos yaw, sin yaw) equals 90° minus the yaw in degrees: yaw 0 gives 90 and yaw π/2
        // gives 0. Adding 360 before the modulo folds the −180..180 result into [0, 360).
        var viewAngle = ((Math.Atan2(Math.Cos(_yaw), Math.Sin(_yaw)) * 180 / Math.PI) + 360) % 360;
        NavigationMapCameraRotation.Angle = viewAngle;
        var compassAngle = (viewAngle + _groundCompassNorthDegrees + 360) % 360;
        NavigationMapCameraCone.Stroke = _navigationMapCameraOutside
            ? NavigationMapCameraOutsideStroke
            : NavigationMapCameraInsideStroke;
        NavigationMapCameraCone.Fill = _navigationMapCameraOutside
            ? NavigationMapCameraOutsideConeFill
            : NavigationMapCameraInsideConeFill;
        NavigationMapCameraPoint.Fill = _navigationMapCameraOutside
            ? NavigationMapCameraOutsideFill
            : NavigationMapCameraInsideFill;
        NavigationMapCameraMarker.Visibility = Visibility.Visible;
        // Rounds to the nearest degree, so 359.6 becomes 360 and the modulo folds it to 0.
        var roundedHeading = (int)Math.Floor(compassAngle + 0.5) % 360;
        // Uses 45° sectors centred on each direction: 100° gives floor(2.72) = 2. The modulo wraps
        // 337.5° and above back to index 0 for an eight-entry compass.
        var headingIndex = (int)Math.Floor(compassAngle / 45.0 + 0.5) % GizmoCompass.Length;
        // Pitch is rounded to whole degrees. 1° or less reads as horizontal, and otherwise the
        // sign picks down or up.
        var cameraPitchDegrees = (int)Math.Floor(Math.Abs(_pitch) * 180 / Math.PI + 0.5);
        var pitchText = cameraPitchDegrees <= 1
            ? "horizontaal"
            : $"{cameraPitchDegrees}° {(_pitch < 0f ? "omlaag" : "omhoog")}";
        NavigationMapHeadingText.Text = $"Kijkt {GizmoCompass[headingIndex]} {roundedHeading}° · {pitchText}";
        var outsidePrefix = _navigationMapCameraOutside ? "buiten · " : "";
        NavigationMapPositionText.Text = $"{outsidePrefix}X {_eye.X / 1000:0.0} · Y {_eye.Y / 1000:0.0} · "
            + $"Z {_eye.Z / 1000:0.0} m";
        NavigationMapPanel.Visibility = Visibility.Visible;
        _navigationMapCameraUpdates++;
    }

    /// <summary>
    /// Cancels before disposing so a running build observes the cancellation, then returns every
    /// field to the same initial values the build result path expects.
    /// </summary>
    private void ResetNavigationMap()
    {
        _navigationMapBuildCancellation?.Cancel();
        _navigationMapBuildCancellation?.Dispose();
        _navigationMapBuildCancellation = null;
        _navigationMapReady = false;
        _navigationMapCameraOutside = false;
        _navigationMapOccupiedPixels = 0;
        _navigationMapGlobalImage = null;
        _navigationMapGlobalOccupiedPixels = 0;
        _navigationMapStoreys = Array.Empty<NavigationMapStoreyLayer>();
        _navigationMapActiveStorey = -2;
        _navigationMapManualStoreyName = null;
        _navigationMapEyeX = _navigationMapEyeY = _navigationMapEyeZ = _navigationMapYaw = _navigationMapPitch = float.NaN;
        NavigationMapFootprint.Source = null;
        NavigationMapStoreyText.Text = "MODEL";
        NavigationMapLoadingText.Visibility = Visibility.Visible;
        NavigationMapCameraMarker.Visibility = Visibility.Collapsed;
        NavigationMapPanel.Visibility = Visibility.Collapsed;
    }

    private void NavigationMapToggle_Click(object sender, RoutedEventArgs e)
    {
        // Collapsing only hides the body. Expanding forces a camera refresh, since the marker is
        // not repositioned while hidden.
        _navigationMapExpanded = !_navigationMapExpanded;
        NavigationMapBody.Visibility = _navigationMapExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;
        NavigationMapToggle.Content = _navigationMapExpanded ? "−" : "+";
        NavigationMapToggle.ToolTip = _navigationMapExpanded ? "Navigatiekaart inklappen" : "Navigatiekaart uitklappen";
        AutomationProperties.SetName(NavigationMapToggle, NavigationMapToggle.ToolTip.ToString());
        if (_navigationMapExpanded)
        {
            UpdateNavigationMapCamera(force: true);
        }
        Focus();
    }

    /// <summary>
    /// The unforced update brings the values in line with the current camera before they are read.
    /// Adding the radius recovers the marker centre from its top-left corner. The ≥ 0 test maps
    /// both −1 and −2 to "MODEL".
    /// </summary>
    public NavigationMapDiagnostics GetNavigationMapDiagnostics()
    {
        UpdateNavigationMapCamera();

        var markerLeft = Canvas.GetLeft(NavigationMapCameraMarker) + NavigationMapMarkerRadius;
        var markerTop = Canvas.GetTop(NavigationMapCameraMarker) + NavigationMapMarkerRadius;

        return new NavigationMapDiagnostics(
            NavigationMapPanel.Visibility == Visibility.Visible,
            _navigationMapReady,
            _navigationMapExpanded,
            _navigationMapCameraOutside,
            markerLeft,
            markerTop,
            NavigationMapCameraRotation.Angle,
            _navigationMapOccupiedPixels,
            _navigationMapBuildRequests,
            _navigationMapBuilds,
            _navigationMapCameraUpdates,
            _navigationMapActiveStorey >= 0 ? _navigationMapStoreys[_navigationMapActiveStorey].Label : "MODEL",
            _navigationMapStoreys.Length,
            !string.IsNullOrWhiteSpace(_navigationMapManualStoreyName),
            string.Join(", ", _navigationMapStoreys.Select(storey => $"{storey.Label}@{storey.Elevation / 1000:0.##}m")));
    }
}
