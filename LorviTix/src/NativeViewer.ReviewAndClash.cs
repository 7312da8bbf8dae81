/*
 * Applies BCF review viewpoints (camera, section planes, element visibility and selection) to the
 * viewer, runs clash detection and parameter checks, and shows clash results. Public entry points
 * first check that they run on the dispatcher thread, then snapshot the loaded models so
 * background work never reads `_gpu`. `RuntimeGeneration` is captured before the background work
 * and compared afterwards, so results from a session that changed in the meantime are rejected or
 * ignored. Applying a viewpoint or clash result ends by raising dirty flags and calling `Wake`, so
 * the renderer rebuilds state, shadows and culling on its next frame.
 */
using OpenTK.Mathematics;

namespace LorviTix;

public partial class NativeViewer
{
    /// <summary>
    /// Resolves the viewpoint's GUIDs off the UI thread, then applies the camera, clipping,
    /// visibility and selection in that order. Every skipped or approximated part becomes a Dutch
    /// warning in the result instead of an exception. Only a missing model or a session change
    /// throws.
    /// </summary>
    public async Task<ReviewViewpointApplyResult> ApplyReviewViewpointAsync(
        ReviewViewpoint viewpoint, CancellationToken cancellationToken = default)
    {
        Dispatcher.VerifyAccess();
        ArgumentNullException.ThrowIfNull(viewpoint);
        // `_federationOrigin` must be set because the camera step subtracts it from the BCF
        // position without a null check.
        if (_gpu.Count == 0 || _federationOrigin is null)
        {
            throw new InvalidOperationException(
                "Laad eerst het IFC- of GALNETRA-model dat bij dit BCF-onderwerp hoort.");
        }

        long generation = RuntimeGeneration;
        // Only models with semantics are searched for GUIDs. The array is built here on the
        // dispatcher thread so the resolver never reads the live `_gpu` list.
        ReviewModelSnapshot[] models = _gpu
            .Where(static gpu => gpu.Src?.HasSemantics == true)
            .Select(static gpu => new ReviewModelSnapshot(gpu.Slot, gpu.Src))
            .ToArray();
        ReviewGuidResolution resolution = await Task.Run(
            () => ReviewGuidResolver.Resolve(generation, models, viewpoint, cancellationToken),
            cancellationToken);

        // The code after the await must again be on the dispatcher thread before it touches viewer
        // state.
        Dispatcher.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        // Both the generation captured before the await and the one the resolver echoes back must
        // still be current. Otherwise the element keys could point into reloaded models.
        if (generation != RuntimeGeneration || resolution.Generation != RuntimeGeneration)
        {
            throw new InvalidOperationException(
                "De modelsessie wijzigde tijdens het openen van het BCF-viewpoint.");
        }

        List<string> warnings = [];
        int totalGuids = resolution.Matches.Count;
        // `Matches` maps each GUID to its list of hits. With 5 GUIDs where 3 have one hit, 1 has
        // two and 1 has none: resolved is 4, missing is 1 and duplicate is 1. A duplicate GUID is
        // also counted as resolved.
        int resolvedGuids = resolution.Matches.Count(static pair => pair.Value.Count > 0);
        int missingGuids = totalGuids - resolvedGuids;
        int duplicateGuids = resolution.Matches.Count(static pair => pair.Value.Count > 1);
        if (missingGuids > 0)
        {
            warnings.Add($"{missingGuids} IFC-GUID{(missingGuids == 1 ? "" : "s")} niet gevonden in de geladen modellen");
        }
        if (duplicateGuids > 0)
        {
            warnings.Add($"{duplicateGuids} IFC-GUID{(duplicateGuids == 1 ? "" : "s")} komen in meerdere modellen voor; alle treffers zijn gebruikt");
        }

        using ReviewMutationScope mutation = BeginReviewMutation("BCF-viewpoint toepassen");
        // The camera, clipping and visibility steps each report whether they applied anything. A
        // failed step only adds a warning and does not stop the steps after it.
        bool cameraChanged = ApplyReviewCamera(viewpoint.Camera, warnings);
        bool clippingChanged = ApplyReviewClipping(viewpoint.ClippingPlanes, warnings);
        bool visibilityChanged = ApplyReviewVisibility(viewpoint.Visibility, resolution, warnings);
        int selectedCount = ApplyReviewSelection(viewpoint.SelectionGuids, resolution);
        // The warning is added only when the viewpoint named GUIDs for selection and not one of
        // them produced a selected element.
        if (viewpoint.SelectionGuids.Count > 0 && selectedCount == 0)
        {
            warnings.Add("selectie overgeslagen: geen genoemd element is zichtbaar in de geladen modellen");
        }
        if (viewpoint.HasColoring)
        {
            warnings.Add("BCF-kleurcodering is in deze eerste importring nog niet toegepast");
        }

        // Once the viewpoint is applied, the clash preview, isolation, picked face and pending
        // zoom are reset. The dirty flags then force the renderer to rebuild state, shadows,
        // culling and the section box.
        ClearClashPreviewState();
        _isolation.Clear();
        SyncInteractionStateBits();
        _selectedFace = -1;
        _zoomGoal = null;
        _zoomAnchorValid = false;
        _stateDirty = true;
        _shadowDirty = true;
        _cullDirty = true;
        _boxDirty = true;
        _idleT = 999d;
        InvalidateSurfaceSnap();
        InvalidateSectionShadowNow();
        SectionChanged?.Invoke(_boxOn);
        IsolateChanged?.Invoke(false);
        NotifySelection();
        NotifySelectionSetChanged();
        UpdateHud();
        Wake(true);

        // A viewpoint without selection GUIDs still counts as a scene change, because
        // `ApplyReviewSelection` has just cleared the existing selection.
        bool sceneChanged = cameraChanged || clippingChanged || visibilityChanged
            || selectedCount > 0 || viewpoint.SelectionGuids.Count == 0;
        return new ReviewViewpointApplyResult(
            sceneChanged, cameraChanged, visibilityChanged, clippingChanged,
            totalGuids, resolvedGuids, missingGuids, duplicateGuids, selectedCount, warnings);
    }

    /// <summary>
    /// Converts the BCF camera into a `GalnetraCameraState` in world millimetres. Whether the
    /// camera is applied is decided by `TryRestoreCamera`. The field-of-view and roll checks after
    /// it only add warnings.
    /// </summary>
    private bool ApplyReviewCamera(ReviewCamera? camera, List<string> warnings)
    {
        if (camera is null)
        {
            warnings.Add("camera ontbreekt in dit viewpoint");
            return false;
        }
        // The position, direction and up vector each need exactly three finite components.
        if (camera.PositionMetres is not { Length: 3 } ||
            camera.Direction is not { Length: 3 } ||
            camera.Up is not { Length: 3 } ||
            camera.PositionMetres.Any(static value => !double.IsFinite(value)) ||
            camera.Direction.Any(static value => !double.IsFinite(value)) ||
            camera.Up.Any(static value => !double.IsFinite(value)))
        {
            warnings.Add("camera overgeslagen: onvolledige waarden");
            return false;
        }

        var direction = new Vector3((float)camera.Direction[0], (float)camera.Direction[1], (float)camera.Direction[2]);
        // A near-zero direction is rejected before `Normalize`, which would otherwise divide by a
        // length of almost zero.
        if (!float.IsFinite(direction.LengthSquared) || direction.LengthSquared < 1e-8f)
        {
            warnings.Add("camera overgeslagen: kijkrichting is ongeldig");
            return false;
        }
        direction = Vector3.Normalize(direction);

        // Metres become millimetres and are shifted by the federation origin. Example: 12.5 m
        // becomes 12500 mm, and with an origin X of 10000 mm, `localX` is 2500.
        double xMm = camera.PositionMetres[0] * 1000d;
        double yMm = camera.PositionMetres[1] * 1000d;
        double zMm = camera.PositionMetres[2] * 1000d;
        double localX = xMm - _federationOrigin![0];
        double localY = yMm - _federationOrigin[1];
        double localZ = zMm - _federationOrigin[2];
        // Each value is tested after the cast to float, because a finite double beyond the float
        // range casts to infinity.
        if (!float.IsFinite((float)localX) || !float.IsFinite((float)localY) || !float.IsFinite((float)localZ))
        {
            warnings.Add("camera overgeslagen: positie valt buiten het rendererbereik");
            return false;
        }

        var eye = new Vector3((float)localX, (float)localY, (float)localZ);
        // The reference distance is the depth of the scene centre along the view direction. If the
        // centre lies behind the eye or closer than 0.5, it falls back to max(2, 1.5 × `_radius`).
        // For example, a radius of 10 gives 15.
        float referenceDistance = Vector3.Dot(_sceneCenter - eye, direction);
        if (!float.IsFinite(referenceDistance) || referenceDistance < 0.5f)
        {
            referenceDistance = MathF.Max(2f, _radius * 1.5f);
        }
        // For an orthographic view, the distance is chosen so that a one-radian view angle spans
        // the BCF view-to-world scale. Half that angle is 0.5 rad and tan(0.5) ≈ 0.546, so a 10 m
        // scale gives 10000 / 1.093 ≈ 9152 mm.
        if (camera.Orthographic && camera.ViewToWorldScaleMetres is > 0d and < 1e9)
        {
            referenceDistance = MathF.Max(
                0.5f,
                (float)(camera.ViewToWorldScaleMetres.Value * 1000d / (2d * Math.Tan(0.5))));
        }

        // Z is treated as up. Yaw is the heading in the XY plane and pitch is the elevation. A
        // direction of (0, 0, -1) gives a pitch of -π/2. The clamp keeps `Asin` defined if
        // rounding pushes Z just past ±1.
        float yaw = MathF.Atan2(direction.Y, direction.X);
        float pitch = MathF.Asin(Math.Clamp(direction.Z, -1f, 1f));
        // The eye and reference point are stored in world millimetres, not in the origin-shifted
        // float coordinates. The reference point lies `referenceDistance` along the view
        // direction.
        var state = new GalnetraCameraState
        {
            EyeWorld = [xMm, yMm, zMm],
            Yaw = yaw,
            Pitch = pitch,
            ReferenceDistance = referenceDistance,
            ReferenceWorld =
            [
                xMm + direction.X * referenceDistance,
                yMm + direction.Y * referenceDistance,
                zMm + direction.Z * referenceDistance,
            ],
            Projection = camera.Orthographic ? "orthographic" : "perspective",
        };
        bool restored = TryRestoreCamera(state, warnings);

        // 57.2957… degrees equals 180/π, which is one radian. A perspective BCF view angle that
        // differs by more than 1° is only reported. For example, 60° differs by 2.7° and produces
        // the warning.
        const double nativeFieldOfViewDegrees = 57.29577951308232;
        if (!camera.Orthographic && camera.FieldOfViewDegrees is not null &&
            Math.Abs(camera.FieldOfViewDegrees.Value - nativeFieldOfViewDegrees) > 1d)
        {
            warnings.Add(
                $"BCF-beeldhoek {camera.FieldOfViewDegrees.Value:0.#}° benaderd met de " +
                $"vaste native beeldhoek {nativeFieldOfViewDegrees:0.#}°");
        }

        // Builds the up vector that a camera with world Z on top would have for this direction,
        // then compares it with the BCF up vector. A dot product below 0.98 (roughly 11.5°) means
        // the BCF view is rolled, and this is only reported. A zero up vector, or a straight-up or
        // straight-down view where `cameraRight` vanishes, skips the check.
        var up = new Vector3((float)camera.Up[0], (float)camera.Up[1], (float)camera.Up[2]);
        if (up.LengthSquared > 1e-8f)
        {
            up = Vector3.Normalize(up);
            var expectedForward = -direction;
            var cameraRight = Vector3.Cross(Vector3.UnitZ, expectedForward);
            if (cameraRight.LengthSquared > 1e-8f)
            {
                cameraRight = Vector3.Normalize(cameraRight);
                float upAlignment = Vector3.Dot(Vector3.Normalize(Vector3.Cross(expectedForward, cameraRight)), up);
                if (upAlignment < 0.98f)
                {
                    warnings.Add("camerarol uit BCF is niet toegepast; de native viewer houdt wereld-Z boven");
                }
            }
        }
        return restored;
    }

    /// <summary>
    /// Each usable plane goes into the view slot chosen from its normal. Each slot holds at most
    /// one plane, and there are at most six. The first mapped plane becomes the active face. An
    /// empty list switches sectioning off.
    /// </summary>
    private bool ApplyReviewClipping(
        IReadOnlyList<ReviewClippingPlane> planes, List<string> warnings)
    {
        if (planes.Count == 0)
        {
            return TryRestoreSection(new GalnetraSectionState { Active = false }, warnings);
        }

        var mapped = new List<GalnetraSectionPlaneState>(6);
        var seenSlots = new HashSet<int>();
        foreach (ReviewClippingPlane plane in planes)
        {
            // Malformed planes are skipped without their own warning, but they are still counted
            // in the shortfall message after the loop.
            if (plane.PointMetres is not { Length: 3 } || plane.Normal is not { Length: 3 })
            {
                continue;
            }
            var normal = new Vector3(
                (float)plane.Normal[0], (float)plane.Normal[1], (float)plane.Normal[2]);
            if (!float.IsFinite(normal.LengthSquared) || normal.LengthSquared < 1e-8f)
            {
                continue;
            }
            normal = Vector3.Normalize(normal);
            int slot = SectionSlotFromNormal(normal);
            // A second plane for an already used slot is dropped. The warning shows the slot
            // 1-based.
            if (!seenSlots.Add(slot))
            {
                warnings.Add($"extra BCF-snijvlak voor aanzicht {slot + 1} overgeslagen");
                continue;
            }
            double xMm = plane.PointMetres[0] * 1000d;
            double yMm = plane.PointMetres[1] * 1000d;
            double zMm = plane.PointMetres[2] * 1000d;
            if (!double.IsFinite(xMm) || !double.IsFinite(yMm) || !double.IsFinite(zMm))
            {
                warnings.Add("BCF-snijvlak overgeslagen: punt valt buiten het rendererbereik");
                continue;
            }
            mapped.Add(new GalnetraSectionPlaneState
            {
                Slot = slot,
                PointWorld = [xMm, yMm, zMm],
                Normal = [normal.X, normal.Y, normal.Z],
            });
            // Planes after the sixth mapped one are not examined.
            if (mapped.Count == 6)
            {
                break;
            }
        }

        // This difference counts every plane that was not mapped: malformed, duplicate slot, out
        // of range, or not reached. For example, 8 planes with 6 mapped give "2 BCF-snijvlakken".
        // A duplicate-slot plane therefore appears in both warnings.
        if (planes.Count > mapped.Count)
        {
            warnings.Add($"{planes.Count - mapped.Count} BCF-snijvlak{(planes.Count - mapped.Count == 1 ? "" : "ken")} pasten niet in de zes aanzichtslots");
        }
        // When nothing is usable, `TryRestoreSection` is not called and the current section state
        // stays as it was.
        if (mapped.Count == 0)
        {
            warnings.Add("snijvlakken overgeslagen: geen bruikbaar vlak gevonden");
            return false;
        }
        return TryRestoreSection(new GalnetraSectionState
        {
            Active = true,
            ActiveFace = mapped[0].Slot,
            Planes = mapped,
            BoxWorld = [],
        }, warnings);
    }

    /// <summary>
    /// Makes every semantic model visible, sets each of its elements to `DefaultVisible`, and then
    /// flips the resolved exception elements to the opposite value. Returns true whenever this was
    /// applied, even if nothing actually changed.
    /// </summary>
    private bool ApplyReviewVisibility(
        ReviewVisibility? visibility, ReviewGuidResolution resolution, List<string> warnings)
    {
        if (visibility is null)
        {
            return false;
        }
        // If every exception GUID is unresolved, the method returns before any model or element is
        // touched. This keeps the default from being applied without its exceptions.
        int resolvedExceptions = visibility.ExceptionGuids.Count(guid =>
            resolution.Matches.TryGetValue(guid, out var matches) && matches.Count > 0);
        if (visibility.ExceptionGuids.Count > 0 && resolvedExceptions == 0)
        {
            warnings.Add("zichtbaarheid overgeslagen: de uitzonderingen horen niet bij de geladen modellen");
            return false;
        }

        EnsureVis();
        bool changed = false;
        int ifcModels = 0;
        // Models without semantics are left as they are, because their elements cannot be matched
        // to GUIDs.
        foreach (GpuModel gpu in _gpu)
        {
            if (gpu.Src?.HasSemantics != true)
            {
                continue;
            }
            ifcModels++;
            int modelIndex = GpuIndexFromSlot(gpu.Slot);
            if (!gpu.ModelVisible || !_modelVisible[modelIndex])
            {
                changed = true;
            }
            _modelVisible[modelIndex] = true;
            gpu.ModelVisible = true;
            for (int local = 0; local < gpu.ElementVisible.Length; local++)
            {
                if (gpu.ElementVisible[local] == visibility.DefaultVisible)
                {
                    continue;
                }
                gpu.ElementVisible[local] = visibility.DefaultVisible;
                // The global ID is the model's `IdBase` plus the local index. It is bounds-checked
                // because `_stateData` may be shorter.
                int global = (int)gpu.IdBase + local;
                if (global >= 0 && global < _stateData.Length)
                {
                    // The mask 0xF1 clears bits 0x02, 0x04 and 0x08, and 0x02 is set again for
                    // hidden elements. Example: 0x0F becomes 0x01 when visible and 0x03 when
                    // hidden.
                    _stateData[global] = (byte)((_stateData[global] & 0xF1) |
                        (visibility.DefaultVisible ? 0 : 2));
                }
                changed = true;
            }
        }

        if (ifcModels == 0)
        {
            warnings.Add("zichtbaarheid overgeslagen: de geladen modellen bevatten geen IFC-GUID-semantiek");
            return false;
        }

        // An exception GUID that matches in several models flips all of its hits. Keys whose slot
        // or index no longer maps to a model are skipped.
        foreach (string guid in visibility.ExceptionGuids)
        {
            if (!resolution.Matches.TryGetValue(guid, out var matches))
            {
                continue;
            }
            foreach (ElementKey key in matches)
            {
                int modelIndex = GpuIndexFromSlot(key.ModelSlot);
                if (modelIndex < 0)
                {
                    continue;
                }
                GpuModel gpu = _gpu[modelIndex];
                if (key.LocalIndex < 0 || key.LocalIndex >= gpu.ElementVisible.Length)
                {
                    continue;
                }
                bool target = !visibility.DefaultVisible;
                if (gpu.ElementVisible[key.LocalIndex] == target)
                {
                    continue;
                }
                gpu.ElementVisible[key.LocalIndex] = target;
                int global = (int)gpu.IdBase + key.LocalIndex;
                if (global >= 0 && global < _stateData.Length)
                {
                    _stateData[global] = (byte)((_stateData[global] & 0xF1) |
                        (target ? 0 : 2));
                }
                changed = true;
            }
        }
        // The dirty flags and the interaction pruning run only when at least one flag actually
        // changed.
        if (changed)
        {
            _stateDirty = true;
            _shadowDirty = true;
            _cullDirty = true;
            PruneInteractionForVisibility();
        }
        return true;
    }

    /// <summary>
    /// Replaces the selection with every element that a listed GUID resolves to, and returns the
    /// new selection size. An empty list leaves nothing selected.
    /// </summary>
    private int ApplyReviewSelection(
        IReadOnlyList<string> guids, ReviewGuidResolution resolution)
    {
        _selection.Clear();
        foreach (string guid in guids)
        {
            if (!resolution.Matches.TryGetValue(guid, out var keys))
            {
                continue;
            }
            foreach (ElementKey key in keys)
            {
                int global = GlobalFromKey(key);
                // `Contains` is checked before `Toggle`, so an element reached through two GUIDs,
                // or listed twice, is added only once. Keys that `GlobalFromKey` cannot map return
                // a negative value and are skipped.
                if (global >= 0 && !_selection.Contains(global))
                {
                    _selection.Toggle(global);
                }
            }
        }
        return _selection.Count;
    }

    /// <summary>
    /// The clash part count is the smaller of the ID count and the box count. Each box takes six
    /// entries in `ClashBoxes`, so 10 IDs with 54 box values report 9 parts.
    /// </summary>
    public IReadOnlyList<ClashModelOption> GetClashModels()
    {
        Dispatcher.VerifyAccess();
        return _gpu.Select(g => new ClashModelOption(
            g.Slot, g.Name,
            g.Src?.ElementCount ?? 0,
            Math.Min(g.ClashElementIds.Length, g.ClashBoxes.Length / 6),
            g.Src?.HasSemantics ?? false)).ToArray();
    }

    /// <summary>
    /// Checks the chosen models on the dispatcher thread, snapshots their clash arrays, and runs
    /// the engine on a pool thread. Distances go to the engine in millimetres and come back in
    /// metres.
    /// </summary>
    public Task<ClashCheckResult> CheckClashesAsync(
        ClashCheckOptions options,
        IProgress<ClashCheckProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Dispatcher.VerifyAccess();
        long generation = RuntimeGeneration;
        var gpuA = _gpu.FirstOrDefault(g => g.Slot == options.ModelASlot);
        var gpuB = _gpu.FirstOrDefault(g => g.Slot == options.ModelBSlot);
        ClashModelSpatialData Snapshot(GpuModel g) =>
            new(g.Slot, g.Name, g.Src?.ElementCount ?? 0, g.Src?.HasSemantics ?? false,
                g.ClashBoxes, g.ClashElementIds);
        if (gpuA is null || gpuB is null)
        {
            throw new InvalidOperationException("De gekozen clashmodellen zijn niet meer geladen.");
        }

        ClashModelSpatialData modelA = Snapshot(gpuA);
        // When both sides name the same slot, one snapshot is shared so the model is checked
        // against itself.
        ClashModelSpatialData modelB = ReferenceEquals(gpuA, gpuB) ? modelA : Snapshot(gpuB);
        if (modelA.PartCount == 0 || modelB.PartCount == 0)
        {
            throw new InvalidOperationException(
                "De gekozen modellen bevatten geen bruikbare native clashgeometrie.");
        }

        // Clash-afstanden worden in BIM in meters aangeboden. De viewer rekent
        // intern in millimeters.
        ClashCheckOptions engineOptions = options with
        {
            MinimumOverlapMetres = options.MinimumOverlapMetres * 1000f,
            GroupDistanceMetres = options.GroupDistanceMetres > 0f
                ? options.GroupDistanceMetres * 1000f
                : options.GroupDistanceMetres,
        };

        // `engineOptions` scales the metre values by 1000. A group distance of 0.05 m becomes 50
        // mm, while a group distance of zero or below is passed through unscaled.
        return Task.Run(
            () =>
            {
                ClashCheckResult result = ClashDetectionEngine.Run(
                    generation, modelA, modelB, engineOptions, progress, cancellationToken);
                // Penetration depths go back from millimetres to metres: 25 mm becomes 0.025. The
                // caller's original metre-based options replace the scaled ones in the result.
                List<ClashGroup> publicGroups = result.Groups.Select(group => group with
                {
                    Hits = group.Hits.Select(hit => hit with
                    {
                        PenetrationMetres = hit.PenetrationMetres / 1000f,
                    }).ToList(),
                }).ToList();
                return result with { Options = options, Groups = publicGroups };
            },
            cancellationToken);
    }

    /// <summary>
    /// Isolates both elements of every hit, draws a wireframe box for up to
    /// `MaxClashOverviewFrames` hits, and zooms toward the union of all group bounds. A result from
    /// an older session is ignored and returns 0. The return value is the number of isolated
    /// elements.
    /// </summary>
    public int ShowClashResults(ClashCheckResult result)
    {
        Dispatcher.VerifyAccess();
        ArgumentNullException.ThrowIfNull(result);
        if (result.SessionGeneration != RuntimeGeneration)
        {
            return 0;
        }

        ClearClashPreviewState();
        ClashBounds? bounds = null;
        foreach (ClashGroup group in result.Groups)
        {
            // The bounds start from the first group and grow by union with each following group.
            bounds = bounds is { } existing ? ClashBounds.Union(existing, group.Bounds) : group.Bounds;
            foreach (ClashHit hit in group.Hits)
            {
                AddClashIsolationElement(hit.ModelASlot, hit.ElementA);
                AddClashIsolationElement(hit.ModelBSlot, hit.ElementB);
            }
        }
        // Een clash ontdekt in modellen A en B is een verhaal over beide.
        _clashIsolationEnabled = result.UniqueHitCount > 0;
        _clashFocusGlobalA = _clashFocusGlobalB = -1;
        _clashPreviewFocused = false;

        // One box frame has 12 edges × 2 endpoints × 3 coordinates, which is 72 floats.
        const int LineFloatsPerFrame = 12 * 2 * 3;
        int frameCount = Math.Min(result.UniqueHitCount, MaxClashOverviewFrames);
        var lines = new List<float>(frameCount * LineFloatsPerFrame);
        _clashOverviewFramesShown = AddClashOverviewFrames(result, lines);
        // The total records every unique hit, even when fewer frames were drawn because of the
        // cap.
        _clashOverviewFramesTotal = result.UniqueHitCount;
        _clashPreviewVertices = lines.ToArray();
        _clashPreviewVertexCount = _clashPreviewVertices.Length / 3;
        _clashZoneVertices = Array.Empty<float>();
        _clashZoneFaces = Array.Empty<float>();
        _clashZoneVertexCount = 0;
        _clashPreviewDirty = true;
        SyncInteractionStateBits();
        _shadowDirty = true;
        _cullDirty = true;

        _idleT = 0d;
        InvalidateSurfaceSnap();
        if (bounds is { } allBounds)
        {
            var center = new Vector3(allBounds.CenterX, allBounds.CenterY, allBounds.CenterZ);
            // The view backs away along the current forward direction, so the orientation is kept.
            // The distance is max(1.3 × span, 0.05 × `_radius`) and at least 0.5. For example, a
            // span of 2000 and a radius of 50000 give 2600.
            float distance = MathF.Max(allBounds.Span * 1.3f, _radius * 0.05f);
            _zoomGoal = center - Forward() * MathF.Max(distance, 0.5f);
            _zoomAnchorValid = false;
            _lastHit = center;
            _hasLastHit = true;
        }
        Wake(true);
        return _clashIsolation.Count;
    }

    /// <summary>
    /// Only the first hit of the group is focused. An empty group returns 0 and changes nothing.
    /// </summary>
    public int ShowClashGroup(ClashGroup group)
    {
        Dispatcher.VerifyAccess();
        ArgumentNullException.ThrowIfNull(group);
        return group.Hits.Count == 0 ? 0 : ShowClashHit(group.Hits[0]);
    }

    /// <summary>
    /// Narrows isolation to the two elements of one hit and draws the zone from
    /// `IndicativeSparingZone` as both a wireframe and a solid box. The focus IDs are -1 for an
    /// element that is unknown or hidden.
    /// </summary>
    public int ShowClashHit(ClashHit hit)
    {
        Dispatcher.VerifyAccess();
        ArgumentNullException.ThrowIfNull(hit);
        _clashIsolation.Clear();
        _clashFocusGlobalA = AddClashIsolationElement(hit.ModelASlot, hit.ElementA);
        _clashFocusGlobalB = AddClashIsolationElement(hit.ModelBSlot, hit.ElementB);
        _clashIsolationEnabled = _clashIsolation.Count > 0;

        ClashBounds zone = IndicativeSparingZone(hit.Overlap);
        var lines = new List<float>(12 * 2 * 3);
        AddBox(lines, zone);
        // The capacity is 6 faces × 2 triangles × 3 vertices × 3 floats, which is 108 floats.
        var triangles = new List<float>(6 * 2 * 3 * 3);
        var faces = new List<float>(6 * 2 * 3);
        AddSolidBox(triangles, faces, zone);
        _clashPreviewVertices = lines.ToArray();
        _clashPreviewVertexCount = _clashPreviewVertices.Length / 3;
        _clashZoneVertices = triangles.ToArray();
        _clashZoneFaces = faces.ToArray();
        _clashZoneVertexCount = _clashZoneVertices.Length / 3;
        _clashPreviewDirty = true;
        _clashPreviewFocused = true;
        _clashOverviewFramesShown = 0;
        _clashOverviewFramesTotal = 0;
        SyncInteractionStateBits();
        var center = new Vector3(zone.CenterX, zone.CenterY, zone.CenterZ);
        // The zoom distance is 4.5 times the zone span, but never less than 2.
        float distanceFromCenter = MathF.Max(zone.Span * 4.5f, 2f);
        _zoomGoal = center - Forward() * distanceFromCenter;
        _zoomAnchorValid = false;
        _lastHit = center;
        _hasLastHit = true;

        _shadowDirty = true;
        _cullDirty = true;
        _idleT = 0d;
        InvalidateSurfaceSnap();
        Wake(true);
        return _clashIsolation.Count;
    }

    /// <summary>
    /// Returns the global ID that was added, or -1 when the slot is unknown, the local index is
    /// outside `ElementCount`, or the element is not interactable.
    /// </summary>
    private int AddClashIsolationElement(int slot, int local)
    {
        int modelIndex = GpuIndexFromSlot(slot);
        if (modelIndex < 0 || local < 0 ||
            local >= (_gpu[modelIndex].Src?.ElementCount ?? 0))
        {
            return -1;
        }
        int global = (int)_gpu[modelIndex].IdBase + local;
        if (!IsInteractableGlobal(global))
        {
            return -1;
        }
        _clashIsolation.Add(global);
        return global;
    }

    /// <summary>
    /// Maps a global ID back to its model and requires both the model and the element to be
    /// visible.
    /// </summary>
    private bool IsInteractableGlobal(int global)
    {
        int modelIndex = ModelOfId(global);
        if (modelIndex < 0 || modelIndex >= _gpu.Count || !_gpu[modelIndex].ModelVisible)
        {
            return false;
        }
        int local = global - (int)_gpu[modelIndex].IdBase;
        return local >= 0 && local < _gpu[modelIndex].ElementVisible.Length &&
            _gpu[modelIndex].ElementVisible[local];
    }

    public void ClearClashPreview()
    {
        Dispatcher.VerifyAccess();
        ClearClashPreviewState();
        Wake(true);
    }

    /// <summary>
    /// The snapshot covers every model with a source, not only the semantic ones. `maxHits` is
    /// clamped to 0..5000, so 10000 becomes 5000 and -1 becomes 0.
    /// </summary>
    public Task<ParameterCheckResult> CheckParametersAsync(
        ParameterCheckRule rule, int maxHits = 1000,
        IProgress<ParameterCheckProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Dispatcher.VerifyAccess();
        long generation = RuntimeGeneration;
        ParameterModelSnapshot[] snapshot = _gpu
            .Where(static gpu => gpu.Src is not null)
            .Select(static gpu => new ParameterModelSnapshot(gpu.Slot, gpu.Name, gpu.Src!))
            .ToArray();
        return Task.Run(
            () => ParameterValidationEngine.Run(
                generation, snapshot, rule, Math.Clamp(maxHits, 0, 5000), progress, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// The export is prepared on a pool thread and committed on the viewer thread. It is committed
    /// only if the session generation is still the same one captured at the start.
    /// </summary>
    public async Task<ParameterCheckExportResult> ExportParameterCheckCsvAsync(
        ParameterCheckRule rule, string outputPath,
        IProgress<ParameterCheckProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Dispatcher.VerifyAccess();
        long generation = RuntimeGeneration;
        ParameterModelSnapshot[] snapshot = _gpu
            .Where(static gpu => gpu.Src is not null)
            .Select(static gpu => new ParameterModelSnapshot(gpu.Slot, gpu.Name, gpu.Src!))
            .ToArray();
        using PreparedParameterCheckExport prepared = await Task.Run(
            () => ParameterCheckCsvExporter.Prepare(
                generation, snapshot, rule, outputPath, progress, cancellationToken),
            cancellationToken);

        // De atomische commit blijft bewust op de viewerthread zodat generatie,
        // check en vervanging geen tweede mutatiepad vormen.
        Dispatcher.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        // A session change during preparation is reported as a cancellation, not as an error.
        if (RuntimeGeneration != generation)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        return prepared.Commit(cancellationToken);
    }

    /// <summary>
    /// Returns true or false when every checked element agrees, and null when they are mixed. An
    /// unknown slot, no valid indices, or an empty list all give false. A model without semantics
    /// reports its model-level flag. With no index list, every element is checked, and out-of-range
    /// indices are ignored.
    /// </summary>
    public bool? ElementsVisibleState(int modelSlot, IReadOnlyList<int>? localIndices = null)
    {
        int modelIndex = GpuIndexFromSlot(modelSlot);
        if (modelIndex < 0)
        {
            return false;
        }
        GpuModel gpu = _gpu[modelIndex];
        if (gpu.Src?.HasSemantics != true)
        {
            return _modelVisible.Length > modelIndex && _modelVisible[modelIndex];
        }
        IReadOnlyList<int> indices = localIndices ?? Enumerable.Range(0, gpu.ElementVisible.Length).ToArray();
        bool? state = null;
        foreach (int local in indices)
        {
            if (local < 0 || local >= gpu.ElementVisible.Length)
            {
                continue;
            }
            bool value = gpu.ElementVisible[local];
            if (state is { } existing && existing != value)
            {
                return null;
            }
            state = value;
        }
        return state ?? false;
    }
}
