/*
 * Uploads one decoded submodel to OpenGL and wires up its measure-snap and section-cap data.
 * UploadModel builds the vertex array (positions, optional two-byte normals, triangle indices), an
 * instance texture, an optional per-instance opacity texture, full, culled and glass-only indirect
 * command buffers, and visibility textures, then returns a GpuModel holding every handle. Snap and
 * cap topology are either built right away, when the source says they are prepared, or built on a
 * worker task. The worker queues its result in _pendingSnapTopology, and ApplyPendingSnapTopology
 * later turns that result into GL buffers. The worker and the applier share each model's
 * SnapTopologyGate lock, its Disposed flag and its cancellation source, and every GL call here
 * needs the viewer's context to be current.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq; using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    private GpuModel UploadModel(SubModel sm, int slot, string displayName)
    {
        // Empty geometry is rejected before any GL object is generated, so a failed upload
        // allocates nothing.
        if (sm.Pos.Length == 0 || sm.Idx.Length == 0 || sm.Meshes.Count == 0)
            throw new InvalidOperationException("Runtime-payload heeft geen uploadbare rendergeometrie (opnieuw uit GALNETRA laden).");
        // The VAO is bound first, so the attribute pointers and the element buffer binding that
        // follow are recorded in it. Attribute 0 reads three tightly packed floats per vertex, and
        // the byte size is Pos.Length * 4.
        int vao = GL.GenVertexArray(); GL.BindVertexArray(vao);
        int pb = GL.GenBuffer(); GL.BindBuffer(BufferTarget.ArrayBuffer, pb);
        GL.BufferData(BufferTarget.ArrayBuffer, sm.Pos.Length * 4, sm.Pos, BufferUsageHint.StaticDraw);
        GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);
        bool authoredNormals = sm.HasAuthoredNormals;
        // NormalBytes is the size given to the normal buffer, and it is zero when the model has no
        // authored normals.
        int normalBytes = authoredNormals ? sm.Nrm.Length : 0;
        int nb = 0;
        if (authoredNormals)
        {
            nb = GL.GenBuffer(); GL.BindBuffer(BufferTarget.ArrayBuffer, nb);
            GL.BufferData(BufferTarget.ArrayBuffer, sm.Nrm.Length, sm.Nrm, BufferUsageHint.StaticDraw);
            // Attribute 1 reads two unnormalized unsigned bytes per vertex with a stride of 2.
            // Without authored normals it stays disabled and nb stays 0.
            GL.EnableVertexAttribArray(1); GL.VertexAttribPointer(1, 2, VertexAttribPointerType.UnsignedByte, false, 2, 0);
        }
        // The element buffer is bound while the VAO is still bound, so the VAO keeps it. Unbinding
        // the VAO afterwards stops later ElementArrayBuffer binds from replacing it.
        int ebo = GL.GenBuffer(); GL.BindBuffer(BufferTarget.ElementArrayBuffer, ebo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, sm.Idx.Length * 4, sm.Idx, BufferUsageHint.StaticDraw);
        GL.BindVertexArray(0);

        // hold instance data on GPU as one texture
        int instTex = MakeInstanceTexture(sm.Inst, out int instTexW);
        int opacityTex = 0, opacityW = 0;
        // The opacity texture is made only for format 4 or later and only when there is exactly
        // one opacity byte per instance. Otherwise opacityTex and its width stay 0.
        if (sm.FormatVersion >= 4 && sm.DrawOpacity.Length == sm.InstanceCount)
            opacityTex = MakeDrawOpacityTexture(sm.DrawOpacity, out opacityW);

        // multidraw command buffer: one command per mesh range
        var gcmds = new DrawCmd[sm.Meshes.Count];
        for (int i = 0; i < sm.Meshes.Count; i++)
        {
            var rg = sm.Meshes[i];
            // Each DrawCmd holds five 32-bit values, which is why buffer sizes are Length * 20.
            // BaseVertex is 0, so indices address the shared position buffer directly.
            gcmds[i] = new DrawCmd { Count = (uint)rg.Count, InstanceCount = (uint)rg.InstCount, FirstIndex = (uint)rg.First, BaseVertex = 0, BaseInstance = (uint)rg.InstFirst };
        }
        int indirect = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, indirect);
        GL.BufferData(BufferTarget.DrawIndirectBuffer, gcmds.Length * 20, gcmds, BufferUsageHint.StaticDraw);
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
        int n = sm.InstanceCount;
        // The sphere, clash boxes and clash ids returned here are only stored on the model below.
        var sphere = ComputeInstanceSpatialData(sm, out var clashBoxes, out var clashIds);

        // culled command buffer and visibility texture
        int culledIndirect = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, culledIndirect);
        // This buffer starts as an exact copy of the full command list, so it draws everything
        // until its contents are replaced.
        GL.BufferData(BufferTarget.DrawIndirectBuffer, gcmds.Length * 20, gcmds, BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
        // The visibility texture holds one R32f value per instance, in rows of up to 4096. For
        // example, n = 10000 gives visW 4096 and visH 3. For n = 0, visH is 0 and Math.Max lifts
        // the texture to 1×1. It is allocated without initial data.
        int visW = Math.Min(4096, Math.Max(1, n));
        int visH = (n + visW - 1) / visW;
        int visTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, visTex);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R32f, visW, Math.Max(1, visH), 0, PixelFormat.Red, PixelType.Float, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.BindTexture(TextureTarget.Texture2D, 0);

        // Pre-build the glass-only commands and visibility mask at upload.
        int glassIndirect = 0, glassVisTex = 0, glassCount = 0;
        {
            // glassData uses the same texel layout as the visibility texture. For each command,
            // the indices of its glass instances are packed from that command's BaseInstance
            // onward. The glass command keeps its index range and BaseInstance but draws only the
            // count that was kept.
            var glassData = new float[Math.Max(1, visW * Math.Max(1, visH))];
            var glassCmds = (DrawCmd[])gcmds.Clone();
            var inst = sm.Inst; var glass = sm.Glass; var opacity = sm.DrawOpacity;
            for (int i = 0; i < gcmds.Length; i++)
            {
                int baseInst = (int)gcmds[i].BaseInstance, ic = (int)gcmds[i].InstanceCount;
                int keep = 0;
                for (int k = 0; k < ic; k++)
                {
                    int inst_i = baseInst + k;
                    // The property id is the 16th float of the instance block, rounded by adding
                    // 0.5 and truncating. A stored 3.0 gives pid 3, so glass[3] decides the
                    // result.
                    int propOff = inst_i * 16 + 15;
                    int pid = propOff < inst.Length ? (int)(inst[propOff] + 0.5f) : -1;
                    // From format 4 on, an instance that has an opacity byte is glass when that
                    // byte is below 250, and the property table is ignored. Otherwise a missing or
                    // out-of-range pid counts as not glass.
                    bool isGlass = sm.FormatVersion >= 4 && inst_i < opacity.Length
                        ? opacity[inst_i] < 250
                        : (pid >= 0 && pid < glass.Length && glass[pid]);
                    // Instance indices are stored as floats, which stay exact up to 16,777,216.
                    if (isGlass) glassData[baseInst + keep++] = inst_i;
                }
                glassCmds[i].InstanceCount = (uint)keep; glassCount += keep;
            }
            // Without any glass instance, no buffer or texture is created and GlassIndirect,
            // GlassVisTex and GlassCount remain 0.
            if (glassCount > 0)
            {
                glassIndirect = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, glassIndirect);
                GL.BufferData(BufferTarget.DrawIndirectBuffer, glassCmds.Length * 20, glassCmds, BufferUsageHint.StaticDraw);
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
                glassVisTex = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, glassVisTex);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R32f, visW, Math.Max(1, visH), 0, PixelFormat.Red, PixelType.Float, glassData);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }
        }

        // Both scratch arrays match the visibility texture's full texel count. The command arrays
        // below are separate clones, so culling writes never touch Cmds.
        int visScratchN = Math.Max(1, visW * Math.Max(1, visH));
        var gpu = new GpuModel
        {
            Vao = vao, Ebo = ebo, PositionBuffer = pb, NormalBuffer = nb, InstTex = instTex, InstTexW = instTexW,
            DrawOpacityTex = opacityTex, DrawOpacityTexW = opacityW,
            AuthoredNormals = authoredNormals, NormalBytes = normalBytes,
            Indirect = indirect, DrawCount = gcmds.Length, VertexCount = sm.VertexCount,
            Offset = new Vector3(sm.Offset[0], sm.Offset[1], sm.Offset[2]), Slot = slot, IdBase = 0f,
            Meshes = sm.Meshes, Name = string.IsNullOrWhiteSpace(displayName) ? sm.Name : displayName, Src = sm,
            Sphere = sphere, ClashBoxes = clashBoxes, ClashElementIds = clashIds, Cmds = gcmds,
            CulledCmds = (DrawCmd[])gcmds.Clone(), AsyncCulledCmds = (DrawCmd[])gcmds.Clone(), InstCount = n,
            VisTex = visTex, VisTexW = visW, CulledIndirect = culledIndirect,
            VisScratch = new float[visScratchN],
            AsyncVisScratch = new float[visScratchN],
            GlassIndirect = glassIndirect, GlassVisTex = glassVisTex, GlassCount = glassCount,
            ElementVisible = Enumerable.Repeat(true, sm.ElementCount).ToArray()
        };
        // An instance is mirrored when the triple product of its first three columns (floats 0–2,
        // 4–6, 8–10) is negative, that is, when the 3×3 determinant is negative. For example, c =
        // (1,0,0), a = (0,1,0) and b = (0,0,-1) give -1, so that instance is mirrored. If Inst
        // runs short, the loop stops and the remaining entries stay false.
        var mirrored = new bool[n];
        for (int i = 0; i < n; i++) { int o = i * 16; if (o + 10 >= sm.Inst.Length) break;
            var c = new Vector3(sm.Inst[o], sm.Inst[o + 1], sm.Inst[o + 2]);
            var a = new Vector3(sm.Inst[o + 4], sm.Inst[o + 5], sm.Inst[o + 6]);
            var b = new Vector3(sm.Inst[o + 8], sm.Inst[o + 9], sm.Inst[o + 10]);
            mirrored[i] = Vector3.Dot(c, Vector3.Cross(a, b)) < 0f; }
        gpu.InstanceMirrored = mirrored;
        // The release runs only after the last read of sm's geometry and instance arrays in this
        // method.
        sm.ReleaseUploadedRenderGeometry();
        if (sm.MeasureSnapPrepared)
        {
            // A cap build failure is recorded on the model as a message instead of being thrown. A
            // failure in BuildData or UploadSnapTopology, however, propagates out of UploadModel.
            try { ApplyCapTopology(gpu, CapTopology.Build(sm), null); }
            catch (Exception ex) { ApplyCapTopology(gpu, null, ex.Message); }
            UploadSnapTopology(gpu, MeasureSnapTopology.BuildData(sm));
            gpu.SnapPreparationState = MeasureSnapPreparationState.Ready;
            sm.ReleaseMeasureSnapSource();
            sm.ReleaseMeasureSnapUploadData();
        }
        else
        {
            // The model is returned in the Building state, and snap data arrives later through the
            // pending queue.
            StartSnapTopologyBuild(gpu);
        }
        return gpu;
    }

    private void StartSnapTopologyBuild(GpuModel gpu)
    {
        var source = gpu.Src ?? throw new InvalidOperationException("Snapopbouw mist het bronmodel.");
        // The cancellation source is kept on the model, so other code holding the model can cancel
        // the build. The Building event always reports 0 milliseconds.
        var cancellation = new CancellationTokenSource();
        gpu.SnapTopologyCancellation = cancellation;
        gpu.SnapPreparationState = MeasureSnapPreparationState.Building;
        MeasureSnapPreparationChanged?.Invoke(new MeasureSnapPreparationUpdate(
            gpu.Slot,
            gpu.Name,
            MeasureSnapPreparationState.Building,
            0,
            null));
        // Caps and snap data are built one after the other with the same token. If caps are
        // canceled, the snap build is skipped. A cap error does not stop the snap build.
        gpu.SnapTopologyTask = Task.Run(() =>
        {
            MeasureSnapTopology.Data? data = null;
            string? error = null;
            bool canceled = false;
            CapTopology.Result? caps = null;
            string? capError = null;
            var watch = Stopwatch.StartNew();
            long allocatedStart = GC.GetAllocatedBytesForCurrentThread();
            double capsMilliseconds = 0, snapMilliseconds = 0;
            long capsAllocatedBytes = 0, snapAllocatedBytes = 0;
            // The when filter treats an OperationCanceledException as a cancellation only if this
            // token asked for it. Any other such exception is reported as an ordinary error
            // message.
            try { caps = CapTopology.Build(source, cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { canceled = true; }
            catch (Exception ex) { capError = ex.Message; }
            capsMilliseconds = watch.Elapsed.TotalMilliseconds;
            // These figures count allocations on the current thread. They hold because both builds
            // run synchronously inside this one task. The byte counts are divided into megabytes
            // only for the log.
            capsAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - allocatedStart;
            try { if (!canceled) data = MeasureSnapTopology.BuildData(source, cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { canceled = true; }
            catch (Exception ex) { error = ex.Message; }
            // The snap time is the total elapsed time minus the cap time, because one stopwatch
            // covers both phases.
            snapMilliseconds = watch.Elapsed.TotalMilliseconds - capsMilliseconds;
            snapAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - allocatedStart - capsAllocatedBytes;
            LoadTimingLog.Append("topology", gpu.Name, watch.Elapsed.TotalMilliseconds, new
            {
                capsMs = Math.Round(capsMilliseconds, 1),
                snapMs = Math.Round(snapMilliseconds, 1),
                capsMb = Math.Round(capsAllocatedBytes / 1048576.0, 1),
                snapMb = Math.Round(snapAllocatedBytes / 1048576.0, 1),
                meshRanges = source.Meshes.Count,
                sourceVertices = source.Pos.Length / 3,
                canceled
            });
            // The Disposed check and the enqueue happen under SnapTopologyGate, the lock
            // ApplyPendingSnapTopology also takes. For a disposed model no completion is queued,
            // so this task releases the snap source and disposes the cancellation itself.
            lock (gpu.SnapTopologyGate)
            {
                if (gpu.Disposed)
                {
                    source.ReleaseMeasureSnapSource();
                    cancellation.Dispose();
                    gpu.SnapTopologyCancellation = null;
                    return;
                }
                _pendingSnapTopology.Enqueue(new SnapTopologyCompletion(gpu, data, error, canceled, caps, capError));
            }
            try
            {
                // BeginInvoke posts Wake(true) to the control's dispatcher. The completion stays
                // in the queue until ApplyPendingSnapTopology drains it.
                Dispatcher.BeginInvoke(() => Wake(true));
            }
            catch
            {
                // The control or process is already past the point where GPU completion can be applied.
            }
        });
    }

    /// <summary>
    /// Drains every queued completion. Because it creates GL buffers, it must run where the
    /// viewer's GL context is current.
    /// </summary>
    private void ApplyPendingSnapTopology()
    {
        while (_pendingSnapTopology.TryDequeue(out var completion))
        {
            var gpu = completion.Model;
            var source = gpu.Src;
            bool attached;
            lock (gpu.SnapTopologyGate)
            {
                // A model counts as attached only if it is not disposed and is still in _gpu. The
                // cancellation source and the task reference are cleared in every case, under the
                // same gate the worker uses.
                attached = !gpu.Disposed && _gpu.Contains(gpu);
                gpu.SnapTopologyCancellation?.Dispose();
                gpu.SnapTopologyCancellation = null;
                gpu.SnapTopologyTask = null;
            }
            // Detached or canceled results are dropped without applying caps, and only the snap
            // source is released.
            if (!attached || completion.Canceled)
            {
                source?.ReleaseMeasureSnapSource();
                continue;
            }
            // Caps are applied even when the snap build failed, so section caps do not depend on
            // snap success.
            ApplyCapTopology(gpu, completion.Caps, completion.CapError);
            if (completion.Data is null || !string.IsNullOrWhiteSpace(completion.Error))
            {
                source?.ReleaseMeasureSnapSource();
                gpu.SnapPreparationState = MeasureSnapPreparationState.Failed;
                // A null Error falls back to a fixed message, so a failed state always carries
                // some text.
                gpu.SnapPreparationError = completion.Error ?? "Onbekende fout bij snapopbouw.";
                MeasureSnapPreparationChanged?.Invoke(new MeasureSnapPreparationUpdate(
                    gpu.Slot,
                    gpu.Name,
                    MeasureSnapPreparationState.Failed,
                    0,
                    gpu.SnapPreparationError));
                continue;
            }

            try
            {
                // When the upload throws, the model is marked Failed with that exception's
                // message. The finally block releases both snap source and upload data whether the
                // upload succeeded or failed.
                UploadSnapTopology(gpu, completion.Data);
                gpu.SnapPreparationState = MeasureSnapPreparationState.Ready;
                gpu.SnapPreparationError = null;
                MeasureSnapPreparationChanged?.Invoke(new MeasureSnapPreparationUpdate(
                    gpu.Slot,
                    gpu.Name,
                    MeasureSnapPreparationState.Ready,
                    completion.Data.Diagnostics.BuildMilliseconds,
                    null));
            }
            catch (Exception ex)
            {
                gpu.SnapPreparationState = MeasureSnapPreparationState.Failed;
                gpu.SnapPreparationError = ex.Message;
                MeasureSnapPreparationChanged?.Invoke(new MeasureSnapPreparationUpdate(
                    gpu.Slot,
                    gpu.Name,
                    MeasureSnapPreparationState.Failed,
                    0,
                    ex.Message));
            }
            finally
            {
                source?.ReleaseMeasureSnapSource();
                source?.ReleaseMeasureSnapUploadData();
            }
        }
    }

    private void ApplyCapTopology(GpuModel gpu, CapTopology.Result? caps, string? error)
    {
        // Caps and their error are stored on the model before any check, so the model always shows
        // the latest outcome, including a null result.
        gpu.Caps = caps;
        gpu.CapError = error;
        if (caps is null)
        {
            if (!string.IsNullOrWhiteSpace(error))
                Trace.WriteLine("[NativeViewer] snijvlakvulling voor " + gpu.Name + " niet beschikbaar: " + error);
            return;
        }
        // Cap flags are one byte per vertex. If the count does not match the uploaded vertex
        // count, or no mesh is eligible, nothing is uploaded and CapFlagBuffer stays unset.
        if (caps.VertexFlags.Length != gpu.VertexCount || caps.EligibleMeshes == 0) return;
        // The flags become vertex attribute 2 in the model's own VAO: one unsigned byte per
        // vertex, stride 1. The VAO is unbound before the array buffer, because the attribute
        // pointer has already captured capsBuffer.
        int capsBuffer = GL.GenBuffer();
        GL.BindVertexArray(gpu.Vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, capsBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, caps.VertexFlags.Length, caps.VertexFlags, BufferUsageHint.StaticDraw);
        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 1, VertexAttribPointerType.UnsignedByte, false, 1, 0);
        GL.BindVertexArray(0);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        gpu.CapFlagBuffer = capsBuffer;
        if (_boxOn) Wake(true);
    }

    private static void UploadSnapTopology(GpuModel gpu, MeasureSnapTopology.Data data)
    {
        // Each per-draw table must have exactly one entry per draw command. Otherwise the method
        // throws before creating any GL object.
        if (data.EdgeFirst.Length != gpu.DrawCount || data.EdgeCount.Length != gpu.DrawCount ||
            data.VertexFirst.Length != gpu.DrawCount || data.VertexCount.Length != gpu.DrawCount)
        {
            throw new InvalidDataException("Meet-snapindex past niet bij de geüploade meshtabel.");
        }
        // The edge and vertex commands keep each draw's instance range from Cmds and take their
        // index range from the snap data. For example, EdgeFirst[2] = 120 and EdgeCount[2] = 36
        // make draw 2 read edge indices 120 to 155 for the same instances.
        var edgeCommands = (DrawCmd[])gpu.Cmds.Clone();
        var vertexCommands = (DrawCmd[])gpu.Cmds.Clone();
        for (int i = 0; i < gpu.DrawCount; i++)
        {
            edgeCommands[i].FirstIndex = (uint)data.EdgeFirst[i];
            edgeCommands[i].Count = (uint)data.EdgeCount[i];
            vertexCommands[i].FirstIndex = (uint)data.VertexFirst[i];
            vertexCommands[i].Count = (uint)data.VertexCount[i];
        }

        int edgeBuffer = 0, vertexBuffer = 0, edgeIndirect = 0, vertexIndirect = 0;
        try
        {
            // Each buffer pair is created only when its index list is not empty. Otherwise its
            // handles and counts stay 0.
            if (data.EdgeIndices.Length > 0)
            {
                edgeBuffer = GL.GenBuffer();
                GL.BindVertexArray(gpu.Vao);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, edgeBuffer);
                GL.BufferData(BufferTarget.ElementArrayBuffer, data.EdgeIndices.Length * 4, data.EdgeIndices, BufferUsageHint.StaticDraw);
                edgeIndirect = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, edgeIndirect);
                GL.BufferData(BufferTarget.DrawIndirectBuffer, edgeCommands.Length * 20, edgeCommands, BufferUsageHint.DynamicDraw);
            }
            if (data.VertexIndices.Length > 0)
            {
                vertexBuffer = GL.GenBuffer();
                GL.BindVertexArray(gpu.Vao);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, vertexBuffer);
                GL.BufferData(BufferTarget.ElementArrayBuffer, data.VertexIndices.Length * 4, data.VertexIndices, BufferUsageHint.StaticDraw);
                vertexIndirect = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, vertexIndirect);
                GL.BufferData(BufferTarget.DrawIndirectBuffer, vertexCommands.Length * 20, vertexCommands, BufferUsageHint.DynamicDraw);
            }
            // Binding a snap element buffer while the VAO was bound replaced the VAO's element
            // buffer, so gpu.Ebo is rebound here. Triangle draws then keep using their own
            // indices.
            GL.BindVertexArray(gpu.Vao);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, gpu.Ebo);
            GL.BindVertexArray(0);
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
            // The model fields are assigned only after every GL call above has returned.
            gpu.SnapEdgeEbo = edgeBuffer;
            gpu.SnapVertexEbo = vertexBuffer;
            gpu.SnapEdgeIndirect = edgeIndirect;
            gpu.SnapVertexIndirect = vertexIndirect;
            gpu.SnapEdgeIndices = data.EdgeIndices.Length;
            gpu.SnapVertexIndices = data.VertexIndices.Length;
            gpu.SnapEdgeCmds = edgeCommands;
            gpu.SnapVertexCmds = vertexCommands;
            gpu.SnapTopologyBuildMilliseconds = data.Diagnostics.BuildMilliseconds;
            if (gpu.Src != null) MeasureSnapTopology.Apply(gpu.Src, data);
        }
        catch
        {
            // Buffers created so far are deleted, the VAO's triangle element buffer is restored,
            // and the exception is rethrown.
            if (edgeBuffer != 0) GL.DeleteBuffer(edgeBuffer);
            if (vertexBuffer != 0) GL.DeleteBuffer(vertexBuffer);
            if (edgeIndirect != 0) GL.DeleteBuffer(edgeIndirect);
            if (vertexIndirect != 0) GL.DeleteBuffer(vertexIndirect);
            GL.BindVertexArray(gpu.Vao);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, gpu.Ebo);
            GL.BindVertexArray(0);
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
            throw;
        }
    }

    private static int MakeInstanceTexture(float[] inst, out int width)
    {
        // Each RGBA32F texel holds four floats, and rows are capped at 2048 texels. For example,
        // 1000 instances × 16 floats gives 4000 texels, so width 2048, height 2, and 16384 floats
        // with a zero-filled tail. An empty array gives a 1×1 texture of zeros.
        int count = Math.Max(1, inst.Length / 4);
        width = Math.Min(2048, count); int height = (count + width - 1) / width;
        var data = new float[width * height * 4];
        Array.Copy(inst, data, inst.Length);
        int tex = GL.GenTexture(); GL.BindTexture(TextureTarget.Texture2D, tex);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba32f, width, height, 0, PixelFormat.Rgba, PixelType.Float, data);
        // Nearest filtering and edge clamping make shader fetches return stored values exactly,
        // never blends of neighbouring texels.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.BindTexture(TextureTarget.Texture2D, 0); return tex;
    }

    private static int MakeDrawOpacityTexture(byte[] opacity, out int width)
    {
        // One R8 texel per instance, in rows of up to 4096. For example, 5000 instances give width
        // 4096, height 2, and 3192 padding bytes set to 255. An empty array gives a single texel
        // of 255.
        width = Math.Min(4096, Math.Max(1, opacity.Length));
        int height = (opacity.Length + width - 1) / width;
        var bytes = Enumerable.Repeat((byte)255, width * Math.Max(1, height)).ToArray();
        Array.Copy(opacity, bytes, opacity.Length);
        int texture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, texture);
        // An unpack alignment of 1 is needed because R8 rows need not be a multiple of four bytes,
        // and the default alignment of 4 would misread them.
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R8, width, Math.Max(1, height), 0, PixelFormat.Red, PixelType.UnsignedByte, bytes);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        return texture;
    }
}
