/*
 * Builds the viewer's runtime model set and keeps it consistent: payloads from a parsed scene or
 * from callers are checked, rebased onto one federation origin, and matched to GPU models by slot.
 * A GPU model is reused when its slot still holds the same source model; otherwise a new one is
 * uploaded and the old one is released. After a swap, the scene-wide bounds, counters, element id
 * bases, state and colour data are recomputed. Selection, isolation and user marks are carried
 * across by captured anchors or GUIDs. The class also provides colour-mode switching, full scene
 * teardown, per-instance bounds for culling and clash checks, and hooks that let tests drive
 * measure snapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace LorviTix
{
	public partial class NativeViewer
	{
		/// <summary>Read-only diagnostics for the measure-snap topology worker.</summary>
		public MeasureSnapPreparationDiagnostics GetMeasureSnapPreparationDiagnostics() => new(_gpu.Count, _gpu.Count(model => model.SnapPreparationState == MeasureSnapPreparationState.Building), _gpu.Count(model => model.SnapPreparationState == MeasureSnapPreparationState.Ready), _gpu.Count(model => model.SnapPreparationState == MeasureSnapPreparationState.Failed), _gpu.Sum(model => model.SnapTopologyBuildMilliseconds));

		internal int PendingMeasurementPointCount => _measurePts;
		internal bool MeasureSnapBarVisible => MeasureSnapBar?.Visibility == Visibility.Visible;

		internal void QueueMeasureSnapForTest(Point point) => QueueSurfaceSnap(point, true);

		/// <summary>
		/// This succeeds only when a cached surface sample exists and the point lies inside it; the
		/// snap kind and world position are set from that cache.
		/// </summary>
		internal bool TryGetMeasureSnapForTest(Point point, out MeasureSnapKind kind, out Vector3 world)
		{
			return TryCachedSurfaceSample(point, out var inside, out world, out _, out kind) && inside;
		}

		/// <summary>
		/// A left click is simulated through GestureBegin and GestureEnd. The cached snap, its kind
		/// and the drag flag are read between the two calls, so the details string shows what the
		/// press saw. It counts as committed when the first point is pending with no new
		/// measurement (0 to 1), or when a second point finishes one (1/3 becomes 0/4).
		/// </summary>
		internal bool CommitMeasureSnapForTest(Point point, bool force3D = false)
		{
			var before = _measurePts;
			var measurementsBefore = _measurements.Count;
			GestureBegin((int)MouseButton.Left, point, force3D, 1, false, false, false);
			var cached = _gMeasureSnapCached;
			var kind = _gMeasureSnapKind;
			var drag = _drag;
			GestureEnd();
			// The simulated gesture can leave the GL view holding mouse capture, which would keep
			// later real input going to it.
			if (GLView.IsMouseCaptured) GLView.ReleaseMouseCapture();
			var committed = before == 0
				? _measurePts == 1 && _measurements.Count == measurementsBefore
				: _measurePts == 0 && _measurements.Count == measurementsBefore + 1;
			LastMeasureCommitTestDetails = $"mode={_measureSnapMode}; active={_measureMode}; before={before}/{measurementsBefore}; " +
				$"cached={cached}:{kind}; drag={drag}; " +
				$"after={_measurePts}/{_measurements.Count}; committed={committed}";
			return committed;
		}

		/// <summary>
		/// The view-projection is built from the device-pixel size times SettledSs, but the result
		/// is checked against ActualWidth/ActualHeight in DIPs. Example: 800 DIPs at scale 1.5 with
		/// SettledSs 2 gives a 2400-pixel width. Math.Max keeps the size at least 1 before layout.
		/// </summary>
		internal bool TryProjectForTest(Vector3 world, out Point point)
		{
			var dpi = VisualTreeHelper.GetDpi(this);
			var pixelWidth = Math.Max(1, (int)(GLView.ActualWidth * dpi.DpiScaleX) * SettledSs);
			var pixelHeight = Math.Max(1, (int)(GLView.ActualHeight * dpi.DpiScaleY) * SettledSs);
			var viewProj = BuildViewProj(pixelWidth, pixelHeight);
			var visible = ProjectToScreen(world, ref viewProj, out var x, out var y);
			point = new Point(x, y);
			return visible && x >= 0.0 && y >= 0.0 && x < GLView.ActualWidth && y < GLView.ActualHeight;
		}

		public event Action? ColorModeChanged;

		public ColorMode CurrentColorMode => _colorMode;
		public bool SemanticColorModesAvailable => _gpu.Any(gpu => gpu.Src?.HasSemantics == true);
		public bool SystemTypeColorModeAvailable => _gpu.Any(gpu => gpu.Src?.HasSystemTypes == true);
		/// <summary>
		/// This is true if any model lacks semantics or has no source, so it can be true together
		/// with SemanticColorModesAvailable in a mixed federation.
		/// </summary>
		public bool HasNonSemanticModels => _gpu.Any(gpu => gpu.Src?.HasSemantics != true);

		public IReadOnlyList<ColorLegendEntry> GetColorLegend() => _colorLegend;

		public ColorDiagnostics GetColorDiagnostics()
		{
			var runtime = GetRuntimeSessionDiagnostics();
			return new ColorDiagnostics(_colorMode, _colorTextureBytes, _colorUploadCount, _drawCalls, runtime.GpuResourceObjectCount,
				_colorLegend.Count, _colorTintedElements);
		}

		/// <summary>
		/// VerifyAccess throws when called off the UI thread. An unavailable mode falls back to
		/// Material. The early return applies only when the mode is unchanged and the colour data
		/// is not already dirty; otherwise the colour data is rebuilt and listeners are notified.
		/// </summary>
		public void SetColorMode(ColorMode mode)
		{
			Dispatcher.VerifyAccess();
			using var _ = BeginReviewMutation("Kleurweergave");
			if (!IsColorModeAvailable(mode)) mode = ColorMode.Material;
			if (_colorMode == mode && !_colorDirty) return;
			_colorMode = mode;
			RebuildSemanticColorData();
			ColorModeChanged?.Invoke();
			Wake(true);
		}

		/// <summary>
		/// Discipline and BuildingLevel need at least one model with semantics, and SystemType
		/// needs system types; every other mode is always available.
		/// </summary>
		private bool IsColorModeAvailable(ColorMode mode) => mode switch
		{
			ColorMode.Discipline or ColorMode.BuildingLevel => SemanticColorModesAvailable,
			ColorMode.SystemType => SystemTypeColorModeAvailable,
			_ => true
		};

		/// <summary>
		/// With resetFederationOrigin the whole set is replaced: nothing is reused, every current
		/// model is disposed, the origin comes from the first payload, and selection, isolation and
		/// colour mode are reset. Without it, slots whose source model is the same reference are
		/// reused and only changed slots are uploaded.
		/// </summary>
		private void ApplyRuntimeModelsOnGl(IReadOnlyList<RuntimeModelPayload> desired, bool resetFederationOrigin, bool carryUserMarksAcrossReset = false)
		{
			InvalidateSurfaceSnap(); ClearClashPreviewState();
			if (resetFederationOrigin) SetSectionPlacementMode(false);
			var firstLoad = _gpu.Count == 0;
			// Anchors are captured before _gpu is replaced so that selection and isolation can be
			// found again in the new models.
			var retainedSelection = CaptureRuntimeAnchors(_selection.Members);
			var retainedIsolation = CaptureRuntimeAnchors(_isolation);
			var oldOrigin = _federationOrigin;
			// This slot map of the outgoing models is what CarryUserMarksByGuid uses to move user
			// colours and transparency.
			var oldBySlot = _gpu.ToDictionary(g => g.Slot);
			var userMarksBeforeBatch = UserMarkedElementCount;

			// Validate the complete next payload before closing existing review
			// snapshots. A corrupt/incomplete selected model must never leave the
			// scene in a state where the GPU still renders old resources but the
			// semantic/source mapping points at released xBIM descriptors.
			if (resetFederationOrigin)
			{
				foreach (var item in desired)
					if (item.Model.Pos.Length == 0 || item.Model.Idx.Length == 0 || item.Model.Meshes.Count == 0)
						throw new InvalidOperationException($"Runtime-slot {item.Slot} heeft geen uploadbare rendergeometrie.");
			}

			// An empty payload list tears the scene down completely instead of building an empty
			// federation.
			if (desired.Count == 0) { ClearScene(); LoadCompleted?.Invoke(); Wake(true); return; }
			// A reset, or a set that has no origin yet, takes a copy of the first payload's
			// origin. Otherwise the existing origin is kept, so models that are already loaded do
			// not shift. Every payload is then rebased onto it.
			var newOrigin = resetFederationOrigin || oldOrigin == null ? (double[])desired[0].Model.Origin.Clone() : oldOrigin;
			foreach (var item in desired) item.Model.RebaseTo(newOrigin);
			// On a reset the reuse map is empty, so every payload is uploaded fresh.
			var reusable = resetFederationOrigin ? new Dictionary<int, GpuModel>() : _gpu.ToDictionary(g => g.Slot);
			var nextGpu = new List<GpuModel>(desired.Count);
			// nextSet collects the models to dispose once the swap succeeds; on a reset it starts
			// with all current models.
			var nextSet = resetFederationOrigin ? new List<GpuModel>(_gpu) : new List<GpuModel>();
			var uploaded = new List<GpuModel>();
			try
			{
				// This pre-pass checks only the payloads that will actually be uploaded, so an
				// empty geometry payload throws before any GPU upload starts.
				foreach (var item in desired)
				{
					if (!(reusable.TryGetValue(item.Slot, out var existing) && ReferenceEquals(existing.Src, item.Model)))
					{ if (item.Model.Pos.Length == 0 || item.Model.Idx.Length == 0 || item.Model.Meshes.Count == 0) throw new InvalidOperationException($"Runtime-slot {item.Slot} heeft geen uploadbare rendergeometrie."); }
				}
				foreach (var item in desired)
				{
					// _nextRuntimeSlot stays one above the highest slot seen; slots 0 and 3 leave
					// it at 4 or higher.
					if (item.Slot >= _nextRuntimeSlot) _nextRuntimeSlot = item.Slot + 1;
					if (reusable.TryGetValue(item.Slot, out var existing) && ReferenceEquals(existing.Src, item.Model))
					{
						existing.Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Model.Name : item.DisplayName;
						existing.Offset = new Vector3(item.Model.Offset[0], item.Model.Offset[1], item.Model.Offset[2]);
						nextGpu.Add(existing);
						// Matched slots are removed here, so whatever remains in reusable
						// afterwards has no payload and is disposed later.
						reusable.Remove(item.Slot);
						continue;
					}
					// The same slot holding a different source model is a replacement. The old
					// model is queued for disposal and its visibility is carried to the new upload
					// by GUID.
					GpuModel? predecessor = reusable.Remove(item.Slot, out var oldModel) ? oldModel : null;
					if (predecessor != null) nextSet.Add(predecessor);
					var gpu = UploadModel(item.Model, item.Slot, item.DisplayName);
					if (predecessor != null) CarryVisibilityByGuid(predecessor, gpu);
					uploaded.Add(gpu); nextGpu.Add(gpu);
				}
			}
			catch
			{
				// On failure only the models uploaded in this call are released and the origin is
				// restored; _gpu still holds the old, intact models.
				foreach (var gpu in uploaded) DisposeGpuModel(gpu);
				_federationOrigin = oldOrigin;
				throw;
			}
			var userMarksCarried = 0;
			// A reset drops all user marks unless carryUserMarksAcrossReset is set; in every other
			// case marks are carried by GUID and the number carried is counted.
			if (resetFederationOrigin && !carryUserMarksAcrossReset)
			{
				_userColors.Clear(); _userTransparent.Clear(); _userTransparencyDirty = true;
			}
			else userMarksCarried = CarryUserMarksByGuid(oldBySlot, nextGpu, uploaded);
			nextSet.AddRange(reusable.Values);
			// Old GPU resources are released only after every new upload has succeeded.
			foreach (var g in nextSet) DisposeGpuModel(g);
			ResetReviewHistory();
			_gpu.Clear(); _gpu.AddRange(nextGpu);
			_runtimePayloads.Clear(); _runtimePayloads.AddRange(desired);
			_federationOrigin = newOrigin;
			if (resetFederationOrigin)
			{
				// Clearing the retained anchors on a reset means the restore step below brings
				// nothing back.
				_selection.Clear(); _isolation.Clear(); _selId = -1; _colorMode = ColorMode.Material;
				retainedSelection.Clear(); retainedIsolation.Clear();
			}
			// Selection is always emptied here. After a non-reset swap it is rebuilt only from the
			// captured anchors once the new state exists.
			_selection.Clear(); _isolation.Clear(); _selId = -1; _selPoint = default; _selAxis = 0; _selNormal = default; _selSurfaceGlobal=-1; _selSurfaceGeneration=-1L;
			RebuildRuntimeState();
			// The generation is incremented atomically on every swap and in ClearScene.
			Interlocked.Increment(ref _runtimeGeneration);
			ClearSpaceVisibilityRestore();
			// A reset or first load refits the camera and section box. Otherwise the camera is
			// kept and only the bounds-derived values are updated.
			if (resetFederationOrigin || firstLoad) { FitCamera(_scene!); InitBox(_scene!); }
			else
			{
				var size = new Vector3(_scene!.Max[0] - _scene.Min[0], _scene.Max[1] - _scene.Min[1], _scene.Max[2] - _scene.Min[2]);
				// The radius only grows and is at least 0.5. A scene diagonal of 10 gives 5, which
				// replaces a smaller radius but not a larger one.
				_radius = Math.Max(_radius, Math.Max(0.5f, size.Length * 0.5f));
				var oldWorld = (float[])_world.Clone();
				_world[0] = _scene.Min[0]; _world[1] = _scene.Max[0]; _world[2] = _scene.Min[1];
				_world[3] = _scene.Max[1]; _world[4] = _scene.Min[2]; _world[5] = _scene.Max[2];
				// A box edge follows the new world bound when the box is off, or when it was
				// within 0.5 of the old bound. With an old max x of 20, an edge at 19.8 moves to a
				// new 25, while an edge at 12 stays.
				for (int i = 0; i < 6; i++) if (!_boxOn || Math.Abs(_box[i] - oldWorld[i]) < 0.5f) _box[i] = _world[i];
				_sceneCenter = new Vector3((_scene.Min[0]+_scene.Max[0])*0.5f, (_scene.Min[1]+_scene.Max[1])*0.5f, (_scene.Min[2]+_scene.Max[2])*0.5f);
				_boxDirty = true; _cullDirty = true; _shadowDirty = true;
			}
			ScheduleNavigationMapBuild();
			RestoreRuntimeAnchors(retainedSelection, _selection);
			RestoreRuntimeAnchors(retainedIsolation, _isolation);
			SyncInteractionStateBits();
			if (_isolation.Count == 0) IsolateChanged?.Invoke(false);
			NotifySelection(); NotifySelectionSetChanged(); ColorModeChanged?.Invoke();
			_loadedGalnetra = null; _loadedName = null; _loadError = ""; _idleT = 999;
			LoadCompleted?.Invoke();
			// UserMarksCarried is raised only when marks existed before the batch.
			if (userMarksBeforeBatch > 0)
				UserMarksCarried?.Invoke(UserMarkedElementCount, userMarksCarried);
			StartSurfaceSnapTestFromEnvironment();
			StartColorTestFromEnvironment();
			Wake(true);
		}

		/// <summary>
		/// Bounds start inverted so that the first model sets them, and each model's offset is
		/// added in. IdBase is the running element count: models with 100 and 50 elements get bases
		/// 0 and 100.
		/// </summary>
		private void RebuildRuntimeState()
		{
			if (_federationOrigin == null) throw new InvalidOperationException("Federatie-origin ontbreekt.");
			_scene = new BrivatoScene { SceneOrigin = (double[])_federationOrigin.Clone() };
			_scene.Min = new[]{float.MaxValue,float.MaxValue,float.MaxValue}; _scene.Max = new[]{float.MinValue,float.MinValue,float.MinValue};
			_vertTotal=_instTotal=_drawCalls=0; _tris=0; _lastVisible=0;
			_adaptiveMotionCullActive=false; _motionCullFramesSinceRefresh=0;
			float idBase = 0f;
			foreach (var g in _gpu)
			{
				g.IdBase = idBase; g.Offset = new Vector3(g.Src.Offset[0], g.Src.Offset[1], g.Src.Offset[2]); _scene.Models.Add(g.Src);
				for (int i=0; i<3; i++) { _scene.Min[i]=Math.Min(_scene.Min[i], g.Src.Min[i]+g.Src.Offset[i]); _scene.Max[i]=Math.Max(_scene.Max[i], g.Src.Max[i]+g.Src.Offset[i]); }
				_vertTotal += g.VertexCount; _instTotal += g.InstCount; _tris += g.Src.TriangleCount; _drawCalls += g.DrawCount;
				idBase += g.Src.ElementCount;
			}
			_modelVisible = _gpu.Select(g => g.ModelVisible).ToArray();
			BuildStateTexture();
			// The new model set may lack the data the current colour mode needs, so it falls back
			// to Material before the colour data is rebuilt.
			if (!IsColorModeAvailable(_colorMode)) _colorMode = ColorMode.Material;
			RebuildSemanticColorData();
			_userTransparencyDirty = true; _cullDirty = true; _shadowDirty = true; _groundCompassDirty = true; _groundShadowDirty = true;
		}

		/// <summary>
		/// Under the snap-topology gate, the model is marked disposed and its topology build is
		/// cancelled. A cancellation source that is already disposed is ignored. GL objects present
		/// in every model are deleted unconditionally; optional ones only when their handle is
		/// non-zero.
		/// </summary>
		private void DisposeGpuModel(GpuModel g)
		{
			lock (g.SnapTopologyGate)
			{
				g.Disposed = true;
				try { g.SnapTopologyCancellation?.Cancel(); }
				catch (ObjectDisposedException) { }
			}
			GL.DeleteVertexArray(g.Vao); GL.DeleteBuffer(g.Ebo); GL.DeleteBuffer(g.PositionBuffer);
			if (g.NormalBuffer != 0) GL.DeleteBuffer(g.NormalBuffer);
			if (g.CapFlagBuffer != 0) GL.DeleteBuffer(g.CapFlagBuffer);
			if (g.CrossTex != 0) GL.DeleteTexture(g.CrossTex);
			GL.DeleteBuffer(g.Indirect); GL.DeleteBuffer(g.CulledIndirect);
			GL.DeleteTexture(g.InstTex); GL.DeleteTexture(g.VisTex);
			if (g.SnapEdgeEbo != 0) GL.DeleteBuffer(g.SnapEdgeEbo);
			if (g.SnapVertexEbo != 0) GL.DeleteBuffer(g.SnapVertexEbo);
			if (g.SnapEdgeIndirect != 0) GL.DeleteBuffer(g.SnapEdgeIndirect);
			if (g.SnapVertexIndirect != 0) GL.DeleteBuffer(g.SnapVertexIndirect);
			if (g.DrawOpacityTex != 0) GL.DeleteTexture(g.DrawOpacityTex);
			if (g.GlassIndirect != 0) GL.DeleteBuffer(g.GlassIndirect);
			if (g.GlassVisTex != 0) GL.DeleteTexture(g.GlassVisTex);
			if (g.UserTransIndirect != 0) GL.DeleteBuffer(g.UserTransIndirect);
			if (g.UserTransVisTex != 0) GL.DeleteTexture(g.UserTransVisTex);
		}

		/// <summary>
		/// Pending bytes take precedence over a pending path. The load always applies as a reset,
		/// so it clears marks and selection.
		/// </summary>
		private void LoadPending()
		{
			try
			{
				var sw = Stopwatch.StartNew();
				BrivatoScene s;
				if (_pendingBytes != null) s = BrivatoScene.LoadFromBytes(_pendingBytes);
				else if (_pendingPath != null) s = BrivatoScene.Load(_pendingPath);
				else throw new InvalidOperationException("geen bron");
				var tPar = sw.ElapsedMilliseconds;
				var payloads = s.Models.Select(m => CreateRuntimePayload(m.Name, m)).ToArray();
				// A legacy .galnetra is a new complete session, so full ApplyRuntimeModels
				// CLEARS prior marks rather than carrying them by GUID.
				ApplyRuntimeModelsOnGl(payloads, true);
				// This time covers payload creation as well as the GPU upload.
				var tUp = sw.ElapsedMilliseconds - tPar;
				_loadError = "";
				// This must follow the apply call, which nulls _loadedGalnetra. A path source is
				// read again here to keep its bytes.
				_loadedGalnetra = _pendingBytes ?? (_pendingPath != null ? File.ReadAllBytes(_pendingPath) : null);
				_loadedName = _pendingName;
				Info.Text = "GPU: " + _renderer + "\nBron: " + _pendingName;
				Stats.Text = $"{_scene?.Models.Count ?? 0} modellen · {_vertTotal:N0} verts · {_instTotal:N0} exemplaren\n{_tris:N0} driehoeken · {_drawCalls} draw calls/frame · " +
					$"laden {tPar + tUp} ms";
				_idleT = 999;
			}
			catch (Exception e)
			{
				_loadError = e.Message;
				Info.Text = "GPU: " + _renderer + "\nLAADFOUT: " + e.Message;
				LoadFailed?.Invoke(e.Message);
			}
			finally
			{
				// Only _pendingBytes is cleared, on success and on failure alike.
				_pendingBytes = null; Wake(true);
			}
		}

		private void ClearScene()
		{
			ResetReviewHistory();
			Interlocked.Increment(ref _runtimeGeneration);
			ResetNavigationMap();
			ClearSpaceVisibilityRestore();
			foreach (var g in _gpu) DisposeGpuModel(g);
			_gpu.Clear(); _userColors.Clear(); _userTransparent.Clear(); _userTransparencyDirty = true; _runtimePayloads.Clear(); _federationOrigin=null;
			if (_stateTex != 0) { GL.DeleteTexture(_stateTex); _stateTex = 0; }
			if (_colorTex != 0) { GL.DeleteTexture(_colorTex); _colorTex = 0; }
			_hasGlass=false; _stateW=0; _stateData=Array.Empty<byte>(); _stateDirty=false;
			_colorMode = ColorMode.Material; _colorW=_colorH=_colorTextureBytes=_colorTintedElements=0; _colorData=Array.Empty<byte>(); _colorDirty=false; _colorLegend=Array.Empty<ColorLegendEntry>();
			_stateSelectedIds.Clear(); _stateIsolatedIds.Clear(); _zoomGoal=null; _zoomAnchorValid=false;
			_scene = null; _loadedGalnetra = null; _loadedName = null; _modelVisible = Array.Empty<bool>(); _vertTotal = _instTotal = _drawCalls = 0; _tris = 0; _lastVisible = 0; _adaptiveMotionCullActive=false; _motionCullFramesSinceRefresh=0;
			// The placement flag is read before it is reset so that SectionPlacementChanged fires
			// only if placement was actually on.
			var hadSectionPlacement = _sectionPlacementMode;
			_selection.Clear(); _isolation.Clear(); _selId = -1;
			_sectionPlacementMode = false; ClearSectionClipping(); _activeFace = 5; _sectionShadowDeferred = false; _sectionHandleDockMask = -1; _dockHoverFace = -1; _gripDragActive = false; SectionHandleDock.Visibility = Visibility.Collapsed; HideSectionGrips();
			_measureMode = false; _measurePts = 0; _measurePreviewValid = false; _measureDirty = true; SetMeasureSnapUiActive(false); _measurements.Clear(); _selectedMeasurement = -1; MeasureOverlay.Clear(); InvalidateSurfaceSnap();
			_selPoint = default; _selAxis = 0; _selNormal = default; _selSurfaceGlobal=-1;_selSurfaceGeneration=-1L; CancelGesture();
			if (hadSectionPlacement) SectionPlacementChanged?.Invoke(false);
			SectionChanged?.Invoke(false); MeasureChanged?.Invoke(false); IsolateChanged?.Invoke(false);
			NotifySelection(); NotifySelectionSetChanged(); ColorModeChanged?.Invoke();
			for (int i = 0; i < 6; i++) { _box[i] = 0; _world[i] = 0; }
			_boxDirty = true; _shadowDirty = true; _cullDirty = true; _groundCompassDirty = true; _groundShadowDirty = true;
			_groundCompassSlateVertices=_groundCompassNorthVertices=0;
			_groundShadowVertexCount=0; _groundShadowValid=false;
			_groundShadowDrawnLastFrame=false; _groundShadowLevel=_groundShadowRenderZ=0;
			_groundShadowMinX=_groundShadowMaxX=_groundShadowMinY=_groundShadowMaxY=0; _groundShadowSource="";
			ClearClashPreviewState();
			UpdateOrientationGizmo(true);
		}

		/// <summary>
		/// For each instance this returns four floats: the world centre and a bounding-sphere
		/// radius. The out arrays receive a six-float world AABB and the local element id, or -1.
		/// Each instance transform is 16 floats; floats 0-3, 4-7 and 8-11 give the X, Y and Z
		/// output coefficients with translation last, and float 15 holds the element id.
		/// </summary>
		static float[] ComputeInstanceSpatialData(SubModel sm, out float[] clashBoxes, out int[] clashElementIds)
		{
			var data = new float[sm.InstanceCount * 4];
			clashBoxes = new float[sm.InstanceCount * 6];
			clashElementIds = new int[sm.InstanceCount];
			Array.Fill(clashElementIds, -1);
			var pos = sm.Pos;
			var idx = sm.Idx;
			var inst = sm.Inst;
			float sceneOffsetX = sm.Offset[0];
			float sceneOffsetY = sm.Offset[1];
			float sceneOffsetZ = sm.Offset[2];

			foreach (var mr in sm.Meshes)
			{
				// Exact object-space triangle AABB for this mesh.
				float minX = 1e30f;
				float minY = 1e30f;
				float minZ = 1e30f;
				float maxX = -1e30f;
				float maxY = -1e30f;
				float maxZ = -1e30f;
				int end = mr.First + mr.Count;
				// Indices past idx and vertices outside pos are skipped rather than failing.
				for (int t = mr.First; t < end && t < idx.Length; t++)
				{
					var vertex = (int)idx[t];
					var p = vertex * 3;
					if (vertex < 0 || p < 0 || p + 2 >= pos.Length) continue;
					var x = pos[p];
					var y = pos[p + 1];
					var z = pos[p + 2];
					if (x < minX) minX = x;
					if (y < minY) minY = y;
					if (z < minZ) minZ = z;
					if (x > maxX) maxX = x;
					if (y > maxY) maxY = y;
					if (z > maxZ) maxZ = z;
				}
				// A mesh with no valid vertex is skipped, so its instances keep zeroed data and id
				// -1.
				if (maxX < minX) continue;

				var localCenterX = (minX + maxX) * 0.5f;
				var localCenterY = (minY + maxY) * 0.5f;
				var localCenterZ = (minZ + maxZ) * 0.5f;
				var localHalfX = (maxX - minX) * 0.5f;
				var localHalfY = (maxY - minY) * 0.5f;
				var localHalfZ = (maxZ - minZ) * 0.5f;
				var instEnd = mr.InstFirst + mr.InstCount;
				for (int ii = mr.InstFirst; ii < instEnd; ii++)
				{
					var b = ii * 16;
					// Instances whose transform or output slot falls outside the arrays are left
					// unset.
					if (b + 11 >= inst.Length || ii * 4 + 3 >= data.Length) continue;
					var m00 = inst[b]; var m10 = inst[b + 1]; var m20 = inst[b + 2]; var m30 = inst[b + 3];
					var m01 = inst[b + 4]; var m11 = inst[b + 5]; var m21 = inst[b + 6]; var m31 = inst[b + 7];
					var m02 = inst[b + 8]; var m12 = inst[b + 9]; var m22 = inst[b + 10]; var m32 = inst[b + 11];
					var worldX = m00 * localCenterX + m10 * localCenterY + m20 * localCenterZ + m30 + sceneOffsetX;
					var worldY = m01 * localCenterX + m11 * localCenterY + m21 * localCenterZ + m31 + sceneOffsetY;
					var worldZ = m02 * localCenterX + m12 * localCenterY + m22 * localCenterZ + m32 + sceneOffsetZ;

					// Exact world AABB: sum of absolute transformed half-axes.
					var abs00 = MathF.Abs(m00); var abs10 = MathF.Abs(m10); var abs20 = MathF.Abs(m20);
					var abs01 = MathF.Abs(m01); var abs11 = MathF.Abs(m11); var abs21 = MathF.Abs(m21);
					var abs02 = MathF.Abs(m02); var abs12 = MathF.Abs(m12); var abs22 = MathF.Abs(m22);
					// With a 90° turn about Z (m10 = -1, m01 = 1, m22 = 1) and half-extents (2, 1,
					// 0.5), the radii become (1, 2, 0.5).
					var radiusX = abs00 * localHalfX + abs10 * localHalfY + abs20 * localHalfZ;
					var radiusY = abs01 * localHalfX + abs11 * localHalfY + abs21 * localHalfZ;
					var radiusZ = abs02 * localHalfX + abs12 * localHalfY + abs22 * localHalfZ;
					// The sphere is padded by 5% plus 0.01; radii (3, 4, 0) give 5 × 1.05 + 0.01 =
					// 5.26.
					var circumscribed = (float)Math.Sqrt(radiusX * radiusX + radiusY * radiusY + radiusZ * radiusZ) * 1.05f + 0.01f;

					var i = ii * 4;
					data[i] = worldX;
					data[i + 1] = worldY;
					data[i + 2] = worldZ;
					data[i + 3] = circumscribed;
					var c = ii * 6;
					clashBoxes[c] = worldX - radiusX;
					clashBoxes[c + 1] = worldY - radiusY;
					clashBoxes[c + 2] = worldZ - radiusZ;
					clashBoxes[c + 3] = worldX + radiusX;
					clashBoxes[c + 4] = worldY + radiusY;
					clashBoxes[c + 5] = worldZ + radiusZ;
					var idOffset = b + 15;
					if (idOffset < inst.Length)
					{
						// Local element descriptor id.
						var localElementId = (int)MathF.Round(inst[idOffset]);
						// The id is rounded from float storage; ids outside 0..ElementCount-1
						// leave -1.
						if (localElementId >= 0 && localElementId < sm.ElementCount)
							clashElementIds[ii] = localElementId;
					}
				}
			}
			return data;
		}
	}
}
