/*
 * Saves the viewer's working state to a snapshot and puts it back: camera, section box or section
 * planes, colour mode, per-model and per-element visibility, selection, isolation and
 * measurements. Capture adds _federationOrigin to every local float position so the snapshot holds
 * world doubles. Restore subtracts it again and rejects any value that is no longer finite once
 * cast to float. Models are matched by session model key, and elements by model key, local index
 * and GUID. Restore applies each part on its own, collects Dutch warnings, resets interaction
 * state, raises the change events and reports whether anything took effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc;

namespace LorviTix
{
    public partial class NativeViewer : UserControl
    {
        /// <summary>
        /// Builds the snapshot on the UI thread and throws InvalidOperationException when no GPU
        /// models are loaded or the federation origin is unset.
        /// </summary>
        public GalnetraWorkstand CaptureWorkstand()
        {
            // VerifyAccess throws when this is called from a thread other than the one that owns
            // the control's dispatcher.
            Dispatcher.VerifyAccess();
            if (_gpu.Count == 0 || _federationOrigin == null)
                throw new InvalidOperationException("Geen actieve native modelsessie om op te slaan.");

            // Each stored position is the local value plus the origin on that axis: local eye (1,
            // 2, 3) with origin (100000, 200000, 0) is stored as (100001, 200002, 3). The
            // reference point is the last pick hit if there is one, else the scene centre.
            // BoxWorld keeps the min/max-per-axis layout of _box. Plane fields are filled only in
            // free-plane mode and are null otherwise. Projection and colour mode are written as
            // the lowercase strings that the restore methods match, e.g. SystemType becomes
            // "systemtype".
            GalnetraWorkstand state = new GalnetraWorkstand
            {
                Version = 1,
                Camera = new GalnetraCameraState
                {
                    EyeWorld = new[]
                    {
                        _federationOrigin[0] + _eye.X,
                        _federationOrigin[1] + _eye.Y,
                        _federationOrigin[2] + _eye.Z,
                    },
                    Yaw = _yaw,
                    Pitch = _pitch,
                    ReferenceDistance = RefDist(),
                    ReferenceWorld = new[]
                    {
                        _federationOrigin[0] + (_hasLastHit ? _lastHit.X : _sceneCenter.X),
                        _federationOrigin[1] + (_hasLastHit ? _lastHit.Y : _sceneCenter.Y),
                        _federationOrigin[2] + (_hasLastHit ? _lastHit.Z : _sceneCenter.Z),
                    },
                    Projection = _orthographic ? "orthographic" : "perspective",
                },
                Section = new GalnetraSectionState
                {
                    Active = _boxOn,
                    BoxWorld = new[]
                    {
                        _federationOrigin[0] + _box[0], _federationOrigin[0] + _box[1],
                        _federationOrigin[1] + _box[2], _federationOrigin[1] + _box[3],
                        _federationOrigin[2] + _box[4], _federationOrigin[2] + _box[5],
                    },
                    ActiveFace = _activeFace,
                    PlanePointWorld = _freeSectionPlane ? new[]
                    {
                        _federationOrigin[0] + _sectionPoint.X,
                        _federationOrigin[1] + _sectionPoint.Y,
                        _federationOrigin[2] + _sectionPoint.Z,
                    } : null,
                    PlaneNormal = _freeSectionPlane ? new double[]
                    {
                        _sectionNormal.X, _sectionNormal.Y, _sectionNormal.Z,
                    } : null,
                    Planes = _freeSectionPlane
                        ? Enumerable.Range(0, 6).Where(IsSectionPlaneActive)
                            .Select(slot => new GalnetraSectionPlaneState
                            {
                                Slot = slot,
                                PointWorld = new[]
                                {
                                    _federationOrigin[0] + _sectionPlanePoints[slot].X,
                                    _federationOrigin[1] + _sectionPlanePoints[slot].Y,
                                    _federationOrigin[2] + _sectionPlanePoints[slot].Z,
                                },
                                Normal = new double[]
                                {
                                    _sectionPlaneNormals[slot].X,
                                    _sectionPlaneNormals[slot].Y,
                                    _sectionPlaneNormals[slot].Z,
                                },
                            }).ToList()
                        : null,
                },
                Color = new GalnetraColorState { Mode = _colorMode.ToString().ToLowerInvariant() },
            };

            // Maps each GPU slot to the model key written for it, so element references captured
            // below can name their model.
            var keys = new Dictionary<int, string>(_gpu.Count);
            // Keeps keys unique within one snapshot, using ordinal comparison.
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < _gpu.Count; i++)
            {
                GpuModel model = _gpu[i];
                string key = model.Src?.SessionModelKey ?? "";
                // A blank or repeated session key is replaced by "m-" plus a 32-digit hex GUID,
                // retried until unused. Restore looks models up by SessionModelKey, so a generated
                // key only finds a model whose session key equals it.
                if (string.IsNullOrWhiteSpace(key) || !usedKeys.Add(key))
                {
                    do { key = "m-" + Guid.NewGuid().ToString("N"); }
                    while (!usedKeys.Add(key));
                }
                keys[model.Slot] = key;

                // Stays null for models without semantics or with every element visible, so the
                // fully visible case stores no bitset.
                byte[] bits = null;
                if (model.Src?.HasSemantics == true
                    && model.ElementVisible.Any(visible => !visible))
                {
                    // One bit per element, low bit first, with a set bit meaning visible. Element
                    // j goes to byte j >> 3, bit j & 7. For example, 10 elements give (10 + 7) / 8
                    // = 2 bytes, and element 9 is bit 1 of byte 1.
                    bits = new byte[(model.ElementVisible.Length + 7) / 8];
                    for (int j = 0; j < model.ElementVisible.Length; j++)
                        if (model.ElementVisible[j])
                            bits[j >> 3] |= (byte)(1 << (j & 7));
                }
                // ElementCount falls back to the visibility array length when Src is null.
                // ModelVisible is read from the GUI array by list position i when in range,
                // otherwise from the model itself.
                state.Models.Add(new GalnetraModelState
                {
                    Key = key,
                    ElementCount = model.Src?.ElementCount ?? model.ElementVisible.Length,
                    GuidDigest = string.IsNullOrWhiteSpace(model.Src?.GuidDigest)
                        ? null
                        : model.Src.GuidDigest,
                    ModelVisible = i < _modelVisible.Length ? _modelVisible[i] : model.ModelVisible,
                    VisibilityBits = bits,
                });
            }

            // Selection and isolation are stored both as one scalar reference (primary or first
            // member) and as a set. Restore prefers the set and uses the scalar only when the set
            // is null or empty. An empty isolation passes -1 here.
            state.Selection = CapturePersistedElement(_selection.Primary, keys);
            state.SelectionSet = CapturePersistedElements(_selection.Members, keys);
            state.Isolation = CapturePersistedElement(_isolation.FirstOrDefault(-1), keys);
            state.IsolationSet = CapturePersistedElements(_isolation, keys);
            // Restore treats a null and an empty measurement list the same way: it clears all
            // measurements and reports nothing applied.
            if (_measurements.Count > 0)
            {
                // Endpoints are converted to world coordinates by the same origin addition as the
                // camera, and Force3D is copied unchanged.
                state.Measurements = _measurements.Select(measure => new GalnetraMeasurementState
                {
                    StartWorld = new[]
                    {
                        _federationOrigin[0] + measure.Start.X,
                        _federationOrigin[1] + measure.Start.Y,
                        _federationOrigin[2] + measure.Start.Z,
                    },
                    EndWorld = new[]
                    {
                        _federationOrigin[0] + measure.End.X,
                        _federationOrigin[1] + measure.End.Y,
                        _federationOrigin[2] + measure.End.Z,
                    },
                    Force3D = measure.Force3D,
                }).ToList();
            }
            return state;
        }

        /// <summary>
        /// Turns a global element id into model key, local index and GUID. Returns null when the id
        /// maps to no element, the element has no GUID, or its slot got no key during capture. The
        /// GUID lets restore check that the index still names the same element.
        /// </summary>
        private GalnetraElementReference CapturePersistedElement(
            int globalId, IReadOnlyDictionary<int, string> keyBySlot)
        {
            ElementKey? key = KeyFromGlobal(globalId);
            return key is ElementKey k
                    && !string.IsNullOrWhiteSpace(k.Guid)
                    && keyBySlot.TryGetValue(k.ModelSlot, out string modelKey)
                ? new GalnetraElementReference
                {
                    ModelKey = modelKey,
                    LocalIndex = k.LocalIndex,
                    Guid = k.Guid,
                }
                : null;
        }

        /// <summary>
        /// Keeps the non-null references in input order without removing duplicates. Returns null
        /// instead of an empty list, so restore falls back to the scalar reference.
        /// </summary>
        private List<GalnetraElementReference> CapturePersistedElements(
            IEnumerable<int> globalIds, IReadOnlyDictionary<int, string> keyBySlot)
        {
            var references = new List<GalnetraElementReference>();
            foreach (int globalId in globalIds)
            {
                GalnetraElementReference reference = CapturePersistedElement(globalId, keyBySlot);
                if (reference != null) references.Add(reference);
            }
            return references.Count == 0 ? null : references;
        }

        /// <summary>
        /// Returns a not-applied result without touching the session when the snapshot is null, its
        /// version is not 1, or no models are loaded. Otherwise visibility, camera, section,
        /// colour, measurements, selection and isolation are applied independently: a failing part
        /// adds a warning and the rest still runs.
        /// </summary>
        public GalnetraWorkstandRestoreResult RestoreWorkstand(GalnetraWorkstand state)
        {
            Dispatcher.VerifyAccess();
            if (state == null)
                return new GalnetraWorkstandRestoreResult(false, "Geen opgeslagen werkstand aanwezig.", Array.Empty<string>());
            if (state.Version != 1)
                return new GalnetraWorkstandRestoreResult(false, $"Werkstandversie {state.Version} wordt niet ondersteund.", Array.Empty<string>());
            if (_gpu.Count == 0 || _federationOrigin == null)
                return new GalnetraWorkstandRestoreResult(false, "Werkstand kon niet worden toegepast: de modelsessie is leeg.", Array.Empty<string>());

            InvalidateSurfaceSnap();
            var warnings = new List<string>();
            // Indexes models by session key. Blank keys are left out, and for a duplicated key the
            // first model in _gpu order wins, so ToDictionary cannot throw on duplicates.
            var gpuByKey = _gpu
                .Where(gpu => !string.IsNullOrWhiteSpace(gpu.Src?.SessionModelKey))
                .GroupBy(gpu => gpu.Src.SessionModelKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

            // Becomes true once any model's visibility is written, and gates the rebuild of the
            // per-element state bytes below.
            bool visibilityApplied = false;
            foreach (GalnetraModelState savedModel in state.Models)
            {
                // A saved model with no matching loaded model, or one whose Src is null, is
                // skipped with a warning.
                if (!gpuByKey.TryGetValue(savedModel.Key, out GpuModel model) || model.Src == null)
                {
                    warnings.Add($"modelreferentie '{savedModel.Key}' bestaat niet meer");
                    continue;
                }
                // A different element count means saved bits and local indices would not line up,
                // so this model's visibility is left unchanged.
                if (savedModel.ElementCount != model.Src.ElementCount)
                {
                    warnings.Add($"zichtbaarheid van '{model.Name}' overgeslagen: elementaantal wijkt af");
                    continue;
                }
                // For semantic models with a saved visibility block, the stored GUID digest must
                // be present and equal (ordinal) to the current one. This rejects a model with the
                // same element count but different element identity. Models without a block skip
                // this check.
                if (model.Src.HasSemantics
                    && savedModel.VisibilityBlock != null
                    && (string.IsNullOrWhiteSpace(savedModel.GuidDigest)
                        || !string.Equals(
                            savedModel.GuidDigest,
                            model.Src.GuidDigest,
                            StringComparison.Ordinal)))
                {
                    warnings.Add($"zichtbaarheid van '{model.Name}' overgeslagen: elementidentiteit wijkt af");
                    continue;
                }

                // Can be negative when the slot has no GUI index; the range checks below then
                // leave _modelVisible alone.
                int guiModelIndex = GpuIndexFromSlot(model.Slot);
                if (model.Src.HasSemantics)
                {
                    // A block whose bits were not read is skipped, and the warning carries
                    // ReadWarning when one was recorded.
                    if (savedModel.VisibilityBlock != null && savedModel.VisibilityBits == null)
                    {
                        warnings.Add($"zichtbaarheid van '{model.Name}' overgeslagen: "
                            + (savedModel.ReadWarning ?? "blok ontbreekt"));
                        continue;
                    }
                    if (savedModel.VisibilityBlock != null)
                    {
                        // The bitset must be exactly ceil(count / 8) bytes long: 17 elements need
                        // 3 bytes, so 2 or 4 bytes are rejected.
                        int bytesNeeded = (model.ElementVisible.Length + 7) / 8;
                        if (savedModel.VisibilityBits.Length != bytesNeeded)
                        {
                            warnings.Add(
                                $"zichtbaarheid van '{model.Name}' overgeslagen: bitsetlengte klopt niet");
                            continue;
                        }
                        // Decodes the same low-bit-first layout that CaptureWorkstand writes.
                        for (int i = 0; i < model.ElementVisible.Length; i++)
                            model.ElementVisible[i] =
                                (savedModel.VisibilityBits[i >> 3] & (1 << (i & 7))) != 0;
                    }
                    else
                    {
                        // No block means every element was visible at capture time, so all are
                        // shown.
                        Array.Fill(model.ElementVisible, true);
                    }
                    // For semantic models the saved ModelVisible flag is not used. The model is
                    // shown, and the element bits carry its visibility.
                    model.ModelVisible = true;
                    if (guiModelIndex >= 0 && guiModelIndex < _modelVisible.Length)
                        _modelVisible[guiModelIndex] = true;
                    visibilityApplied = true;
                }
                else
                {
                    // Non-semantic models have no element bits, so only the model-level flag is
                    // restored, to both the model and the GUI array.
                    model.ModelVisible = savedModel.ModelVisible;
                    if (guiModelIndex >= 0 && guiModelIndex < _modelVisible.Length)
                        _modelVisible[guiModelIndex] = savedModel.ModelVisible;
                    visibilityApplied = true;
                }
            }

            // Rewrites the visibility bits of every loaded model's elements, not only the models
            // restored above.
            if (visibilityApplied)
            {
                // Both id lists are emptied here; selection and isolation are rebuilt later in
                // this method.
                _stateSelectedIds.Clear();
                _stateIsolatedIds.Clear();
                foreach (GpuModel model in _gpu)
                {
                    // The global id is IdBase plus the local index; ids outside _stateData are
                    // skipped.
                    int offset = (int)model.IdBase;
                    for (int i = 0; i < model.ElementVisible.Length; i++)
                    {
                        int globalId = offset + i;
                        if (globalId >= 0 && globalId < _stateData.Length)
                            _stateData[globalId] = (byte)((_stateData[globalId] & ~14)
                                | (model.ElementVisible[i] ? 0 : 2));
                    }
                }
                _stateDirty = true;
            }

            // Runs after visibility, and selection and isolation are resolved after these calls.
            bool cameraApplied = TryRestoreCamera(state.Camera, warnings);
            bool sectionApplied = TryRestoreSection(state.Section, warnings);
            bool colorApplied = TryRestoreColor(state.Color, warnings);
            bool measurementsApplied = TryRestoreMeasurements(state.Measurements, warnings);
            // The previous selection, isolation and stored surface pick are discarded whatever the
            // snapshot holds, so only resolved persisted references survive.
            _selection.Clear();
            _isolation.Clear();
            _selPoint = default;
            _selAxis = 0;
            _selNormal = default;
            _selSurfaceGlobal = -1;
            _selSurfaceGeneration = -1;
            // ResolvePersistedSet removes duplicate ids, so Toggle runs once per id and each
            // resolved element ends up selected. Elements hidden by the visibility just restored
            // fail to resolve.
            foreach (int globalId in ResolvePersistedSet(
                state.SelectionSet, state.Selection, gpuByKey, "selectie", warnings))
                _selection.Toggle(globalId);
            foreach (int globalId in ResolvePersistedSet(
                state.IsolationSet, state.Isolation, gpuByKey, "isolatie", warnings))
                _isolation.Add(globalId);
            // Called once, after both sets are rebuilt.
            SyncInteractionStateBits();
            // Drops the selected face and any pending zoom, and marks culling, section shadow and
            // the box for recomputation.
            _selectedFace = -1;
            _zoomGoal = null;
            _zoomAnchorValid = false;
            _cullDirty = true;
            InvalidateSectionShadowNow();
            _boxDirty = true;
            _idleT = 999;
            // Listeners are told whether sectioning is on, whether isolation is active, and about
            // the new selection. Then the HUD updates and Wake(true) runs.
            SectionChanged?.Invoke(_boxOn);
            IsolateChanged?.Invoke(_isolation.Count > 0);
            NotifySelection();
            NotifySelectionSetChanged();
            UpdateHud();
            Wake(true);

            // A non-empty selection or isolation also counts as applied, even when every other
            // part failed.
            bool applied = visibilityApplied || cameraApplied || sectionApplied || colorApplied
                || measurementsApplied || _selection.Count > 0 || _isolation.Count > 0;
            // A failed camera restore always adds a warning, so when there are no warnings the
            // camera was applied and the full-restore message is accurate.
            string message = warnings.Count == 0
                ? "Opgeslagen werkstand hersteld."
                : applied
                    ? "Werkstand gedeeltelijk hersteld: " + string.Join("; ", warnings)
                    : "Model geladen; werkstand overgeslagen: " + string.Join("; ", warnings);
            return new GalnetraWorkstandRestoreResult(applied, message, warnings);
        }

        /// <summary>
        /// Existing measurements and any measuring in progress are cleared first, even when the
        /// saved list is null or empty. More than 250 entries restores none. Each kept entry needs
        /// two three-value endpoints that are finite in world space and as floats after origin
        /// subtraction, and a length above 1e-5. All rejected entries are counted into one warning.
        /// </summary>
        private bool TryRestoreMeasurements(
            IReadOnlyList<GalnetraMeasurementState> saved, List<string> warnings)
        {
            _measurements.Clear();
            _selectedMeasurement = -1;
            _measurePts = 0;
            _measurePreviewValid = false;
            _measureDirty = true;
            if (saved == null || saved.Count == 0) return false;
            const int maximum = 250;
            if (saved.Count > maximum)
            {
                warnings.Add($"maatvoeringen overgeslagen: meer dan {maximum} maten");
                return false;
            }
            int rejected = 0;
            foreach (GalnetraMeasurementState measurement in saved)
            {
                if (measurement.StartWorld is not { Length: 3 }
                    || measurement.EndWorld is not { Length: 3 }
                    || measurement.StartWorld.Any(value => !double.IsFinite(value))
                    || measurement.EndWorld.Any(value => !double.IsFinite(value)))
                {
                    rejected++;
                    continue;
                }
                // The origin is subtracted in double before casting to float, so large world
                // coordinates keep precision near the model. A difference too large for float
                // becomes infinity and is rejected below.
                double startX = measurement.StartWorld[0] - _federationOrigin[0];
                double startY = measurement.StartWorld[1] - _federationOrigin[1];
                double startZ = measurement.StartWorld[2] - _federationOrigin[2];
                double endX = measurement.EndWorld[0] - _federationOrigin[0];
                double endY = measurement.EndWorld[1] - _federationOrigin[1];
                double endZ = measurement.EndWorld[2] - _federationOrigin[2];
                if (!float.IsFinite((float)startX) || !float.IsFinite((float)startY) || !float.IsFinite((float)startZ)
                    || !float.IsFinite((float)endX) || !float.IsFinite((float)endY) || !float.IsFinite((float)endZ))
                {
                    rejected++;
                    continue;
                }
                var start = new Vector3((float)startX, (float)startY, (float)startZ);
                var end = new Vector3((float)endX, (float)endY, (float)endZ);
                // Drops endpoints that coincide within 1e-5 units.
                if ((end - start).Length <= 1e-5f)
                {
                    rejected++;
                    continue;
                }
                _measurements.Add(CreateMeasure(start, end, measurement.Force3D));
            }
            if (rejected > 0)
                warnings.Add($"{rejected} ongeldige maatvoering(en) overgeslagen");
            return _measurements.Count > 0;
        }

        /// <summary>
        /// Matches the stored name after trimming and lowercasing; null or unknown names map to -1
        /// from the default arm and leave the current mode unchanged. A known mode the loaded
        /// models cannot show switches to Material and returns false.
        /// </summary>
        private bool TryRestoreColor(GalnetraColorState color, List<string> warnings)
        {
            if (color == null) return false;
            ColorMode mode = color.Mode?.Trim().ToLowerInvariant() switch
            {
                "material" => ColorMode.Material,
                "model" => ColorMode.Model,
                "category" => ColorMode.Category,
                "storey" => ColorMode.Storey,
                "systemtype" => ColorMode.SystemType,
                _ => (ColorMode)(-1),
            };
            if ((int)mode < 0)
            {
                warnings.Add("kleurmodus overgeslagen: onbekende waarde");
                return false;
            }
            if (!IsColorModeAvailable(mode))
            {
                // The warning names the reason: no recognisable IFC system types for SystemType,
                // no BIM semantics for any other mode.
                warnings.Add(mode == ColorMode.SystemType
                    ? "kleurmodus overgeslagen: model bevat geen herkenbare IFC-systeemtypen"
                    : "kleurmodus overgeslagen: model bevat geen BIM-semantiek");
                SetColorMode(ColorMode.Material);
                return false;
            }
            SetColorMode(mode);
            return true;
        }

        /// <summary>
        /// Projection must be exactly "orthographic" or "perspective", case-sensitive. Eye needs
        /// three finite values, yaw and pitch must be finite, and the reference distance must lie
        /// in [0.01, 1e12]. Pitch is clamped to ±ElMax, while yaw is used as stored.
        /// </summary>
        private bool TryRestoreCamera(GalnetraCameraState camera, List<string> warnings)
        {
            if (camera == null)
            {
                warnings.Add("camera ontbreekt");
                return false;
            }
            bool orthographic;
            if (string.Equals(camera.Projection, "orthographic", StringComparison.Ordinal))
                orthographic = true;
            else if (string.Equals(camera.Projection, "perspective", StringComparison.Ordinal))
                orthographic = false;
            else
            {
                warnings.Add("camera overgeslagen: onbekende projectie");
                return false;
            }
            if (camera.EyeWorld.Length != 3
                || camera.EyeWorld.Any(value => !double.IsFinite(value))
                || !double.IsFinite(camera.Yaw)
                || !double.IsFinite(camera.Pitch)
                || !double.IsFinite(camera.ReferenceDistance)
                || camera.ReferenceDistance is < 0.01 or > 1e12)
            {
                warnings.Add("camera overgeslagen: ongeldige waarden");
                return false;
            }
            double eyeX = camera.EyeWorld[0] - _federationOrigin[0];
            double eyeY = camera.EyeWorld[1] - _federationOrigin[1];
            double eyeZ = camera.EyeWorld[2] - _federationOrigin[2];
            if (!float.IsFinite((float)eyeX) || !float.IsFinite((float)eyeY) || !float.IsFinite((float)eyeZ))
            {
                warnings.Add("camera overgeslagen: positie valt buiten het rendererbereik");
                return false;
            }
            _eye = new Vector3((float)eyeX, (float)eyeY, (float)eyeZ);
            _yaw = (float)camera.Yaw;
            _pitch = Math.Clamp((float)camera.Pitch, -ElMax, ElMax);
            _orthographic = orthographic;
            // A valid reference point needs three finite world values that stay finite as floats
            // after origin subtraction. Otherwise the point is placed ReferenceDistance units from
            // the eye along Forward(): a distance of 20 puts it 20 units ahead. An empty reference
            // array falls back without a warning.
            bool hasValidReference = camera.ReferenceWorld.Length == 3
                && camera.ReferenceWorld.All(double.IsFinite);
            double refX = hasValidReference ? camera.ReferenceWorld[0] - _federationOrigin[0] : 0;
            double refY = hasValidReference ? camera.ReferenceWorld[1] - _federationOrigin[1] : 0;
            double refZ = hasValidReference ? camera.ReferenceWorld[2] - _federationOrigin[2] : 0;
            if (hasValidReference && float.IsFinite((float)refX)
                && float.IsFinite((float)refY) && float.IsFinite((float)refZ))
            {
                _lastHit = new Vector3((float)refX, (float)refY, (float)refZ);
            }
            else
            {
                _lastHit = _eye + Forward() * (float)camera.ReferenceDistance;
                if (camera.ReferenceWorld.Length != 0)
                    warnings.Add("camerareferentie hersteld via veilige afstandsfallback");
            }
            // Set in both branches, so a later capture saves this reference point rather than the
            // scene centre.
            _hasLastHit = true;
            return true;
        }

        /// <summary>
        /// An inactive section clears clipping and keeps only the active face, clamped to 0..5. An
        /// active section tries the plane set first, then the single free plane, then the box. Each
        /// level that fails adds a warning and falls through to the next.
        /// </summary>
        private bool TryRestoreSection(GalnetraSectionState section, List<string> warnings)
        {
            if (section == null)
            {
                warnings.Add("doorsnede ontbreekt");
                return false;
            }
            if (!section.Active)
            {
                ClearSectionClipping();
                _activeFace = Math.Clamp(section.ActiveFace, 0, 5);
                return true;
            }

            ClearSectionClipping();

            // Oude en nieuwe werkstanden kunnen gelijktijdig werken: eerst het
            // doorlopende vlakset, vervolgens alleen bij afwezigheid daarvan het
            // oude enkelvlak. Beide velden zijn optioneel en onafhankelijk valide.
            List<GalnetraSectionPlaneState> savedPlanes = section.Planes;
            if (savedPlanes is { Count: > 0 })
            {
                // Only the first six records are read.
                if (savedPlanes.Count > 6)
                    warnings.Add("doorsnedeset bevat meer dan zes vlakken; extra records overgeslagen");
                foreach (GalnetraSectionPlaneState saved in savedPlanes.Take(6))
                {
                    // The slot must be 0..5, and a slot already active from an earlier record in
                    // this set counts as a duplicate.
                    if (saved == null || saved.Slot is < 0 or >= 6 || IsSectionPlaneActive(saved.Slot))
                    {
                        warnings.Add("doorsnedevlak overgeslagen: ongeldig of dubbel aanzichtslot");
                        continue;
                    }
                    if (saved.PointWorld is not { Length: 3 } || saved.Normal is not { Length: 3 }
                        || saved.PointWorld.Any(value => !double.IsFinite(value))
                        || saved.Normal.Any(value => !double.IsFinite(value)))
                    {
                        warnings.Add($"doorsnedevlak {saved.Slot + 1} overgeslagen: onvolledige waarden");
                        continue;
                    }
                    var point = new Vector3(
                        (float)(saved.PointWorld[0] - _federationOrigin[0]),
                        (float)(saved.PointWorld[1] - _federationOrigin[1]),
                        (float)(saved.PointWorld[2] - _federationOrigin[2]));
                    var normal = new Vector3(
                        (float)saved.Normal[0],
                        (float)saved.Normal[1],
                        (float)saved.Normal[2]);
                    float normalLengthSquared = normal.LengthSquared;
                    // A squared normal length above 0.5 means a length above about 0.707, so
                    // stored unit normals pass and near-zero vectors fail. The plane must also
                    // intersect the scene.
                    if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z)
                        || !float.IsFinite(normal.X) || !float.IsFinite(normal.Y) || !float.IsFinite(normal.Z)
                        || !float.IsFinite(normalLengthSquared) || normalLengthSquared <= 0.5f
                        || !PlaneIntersectsScene(point, normal))
                    {
                        warnings.Add($"doorsnedevlak {saved.Slot + 1} overgeslagen: buiten model of ongeldige normaal");
                        continue;
                    }
                    normal = Vector3.Normalize(normal);
                    _sectionPlanePoints[saved.Slot] = point;
                    _sectionPlaneNormals[saved.Slot] = normal;
                    _sectionPlaneMask |= 1 << saved.Slot;
                }
                // With at least one plane, the box is reset to the full model extent. The saved
                // active face is kept if its plane is active, otherwise the first active plane is
                // used.
                if (_sectionPlaneMask != 0)
                {
                    Array.Copy(_world, _box, _world.Length);
                    _freeSectionPlane = true;
                    _boxOn = true;
                    int activeFromSet = IsSectionPlaneActive(section.ActiveFace) ? section.ActiveFace : FirstActiveSectionPlane();
                    SetActiveSectionPlane(activeFromSet);
                    _boxDirty = true;
                    return true;
                }
                warnings.Add("doorsnedeset bevatte geen bruikbaar vlak; enkelvlak-fallback geprobeerd");
            }
            double[] planePoint = section.PlanePointWorld;
            double[] planeNormal = section.PlaneNormal;
            // The single plane gets the same finiteness, normal-length and intersection checks.
            // Its slot comes from SectionSlotFromNormal, and it becomes the only plane in the
            // mask.
            if (planePoint is { Length: 3 } && planeNormal is { Length: 3 }
                && planePoint.All(double.IsFinite) && planeNormal.All(double.IsFinite))
            {
                var localPoint = new Vector3(
                    (float)(planePoint[0] - _federationOrigin[0]),
                    (float)(planePoint[1] - _federationOrigin[1]),
                    (float)(planePoint[2] - _federationOrigin[2]));
                var localNormal = new Vector3((float)planeNormal[0], (float)planeNormal[1], (float)planeNormal[2]);
                float normalLengthSquared = localNormal.LengthSquared;
                if (float.IsFinite(localPoint.X) && float.IsFinite(localPoint.Y) && float.IsFinite(localPoint.Z)
                    && float.IsFinite(localNormal.X) && float.IsFinite(localNormal.Y) && float.IsFinite(localNormal.Z)
                    && float.IsFinite(normalLengthSquared) && normalLengthSquared > 0.5f
                    && PlaneIntersectsScene(localPoint, localNormal))
                {
                    Array.Copy(_world, _box, _world.Length);
                    localNormal = Vector3.Normalize(localNormal);
                    int slot = SectionSlotFromNormal(localNormal);
                    _sectionPlanePoints[slot] = localPoint;
                    _sectionPlaneNormals[slot] = localNormal;
                    _sectionPlaneMask = 1 << slot;
                    _freeSectionPlane = true;
                    _boxOn = true;
                    SetActiveSectionPlane(slot);
                    _boxDirty = true;
                    return true;
                }
                warnings.Add("vrij doorsnedevlak ongeldig; oude boxdoorsnede geprobeerd");
            }
            else if (section.PlanePointWorld != null || section.PlaneNormal != null)
            {
                warnings.Add("vrij doorsnedevlak onvolledig; oude boxdoorsnede geprobeerd");
            }

            // Box fallback: six finite values with low ≤ high per axis after origin subtraction,
            // each clamped into the model bounds. With world X [0, 50], a saved local range [-10,
            // 20] becomes [0, 20].
            if (section.BoxWorld is not { Length: 6 } || section.BoxWorld.Any(value => !double.IsFinite(value)))
            {
                warnings.Add("doorsnede overgeslagen: ongeldige waarden");
                return false;
            }
            var localBox = new float[6];
            for (int axis = 0; axis < 3; axis++)
            {
                double low = section.BoxWorld[axis * 2] - _federationOrigin[axis];
                double high = section.BoxWorld[axis * 2 + 1] - _federationOrigin[axis];
                if (!float.IsFinite((float)low) || !float.IsFinite((float)high) || low > high)
                {
                    warnings.Add("doorsnede overgeslagen: boxgrenzen kloppen niet");
                    return false;
                }
                localBox[axis * 2] = Math.Clamp((float)low, _world[axis * 2], _world[axis * 2 + 1]);
                localBox[axis * 2 + 1] = Math.Clamp((float)high, _world[axis * 2], _world[axis * 2 + 1]);
                if (localBox[axis * 2] > localBox[axis * 2 + 1])
                {
                    warnings.Add("doorsnede overgeslagen: box ligt buiten het model");
                    return false;
                }
            }
            // Box mode clears the plane set and clamps the active face to 0..5.
            Array.Copy(localBox, _box, 6);
            _boxOn = true;
            ClearSectionPlaneSet();
            _activeFace = Math.Clamp(section.ActiveFace, 0, 5);
            return true;
        }

        /// <summary>
        /// A null reference returns -1 silently. Otherwise -1 is returned with a warning when the
        /// GUID is blank, the model key is unknown, the index is out of range, the element is
        /// currently hidden, or the GUID at that index differs. Success gives IdBase plus the
        /// index: IdBase 5000 and index 12 give 5012.
        /// </summary>
        private int ResolvePersistedElement(
            GalnetraElementReference element,
            IReadOnlyDictionary<string, GpuModel> gpuByKey,
            string label,
            List<string> warnings)
        {
            if (element == null) return -1;
            if (string.IsNullOrWhiteSpace(element.Guid)
                || !gpuByKey.TryGetValue(element.ModelKey, out GpuModel model)
                || model.Src == null
                || element.LocalIndex < 0
                || element.LocalIndex >= model.ElementVisible.Length
                || !model.ElementVisible[element.LocalIndex]
                || !string.Equals(
                    model.Src.Element(element.LocalIndex)?.Guid,
                    element.Guid,
                    StringComparison.Ordinal))
            {
                warnings.Add($"{label} overgeslagen: elementidentiteit is niet meer zichtbaar of geldig");
                return -1;
            }
            return (int)model.IdBase + element.LocalIndex;
        }

        /// <summary>
        /// Uses the set when it has entries, else a one-item array holding the scalar, which may be
        /// null and then resolves silently to nothing. Order is kept and duplicates are dropped
        /// with a linear Contains check.
        /// </summary>
        private List<int> ResolvePersistedSet(
            IReadOnlyList<GalnetraElementReference> set, GalnetraElementReference scalarFallback,
            IReadOnlyDictionary<string, GpuModel> gpuByKey,
            string label, List<string> warnings)
        {
            IEnumerable<GalnetraElementReference> source = set is { Count: > 0 }
                ? set
                : new[] { scalarFallback };
            var globalIds = new List<int>();
            foreach (GalnetraElementReference element in source)
            {
                int globalId = ResolvePersistedElement(element, gpuByKey, label, warnings);
                if (globalId >= 0 && !globalIds.Contains(globalId)) globalIds.Add(globalId);
            }
            return globalIds;
        }

        public event Action<ElementKey?, ElementInfo> SelectedElementChanged;

        /// <summary>
        /// Carries the primary element key (or null) and the number of selected elements.
        /// </summary>
        public event Action<ElementKey?, int> SelectionSetChanged;

        public int SelectionCount => _selection.Count;

        /// <summary>
        /// Returns false for any key that GlobalFromKey maps to a negative id.
        /// </summary>
        public bool IsElementSelected(ElementKey key)
        {
            int globalId = GlobalFromKey(key);
            return globalId >= 0 && _selection.Contains(globalId);
        }

        /// <summary>
        /// Bumps the selection revision before notifying. _selId is compared as a float and
        /// truncated to int for the key lookup, and a hidden-state check is queued afterwards.
        /// </summary>
        private void NotifySelectionSetChanged()
        {
            _selectionRevision++;
            SelectionSetChanged?.Invoke(
                _selId >= 0f ? KeyFromGlobal((int)_selId) : null,
                _selection.Count);
            QueueHiddenStateCheck();
        }
    }
}
