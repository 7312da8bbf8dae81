/*
 * Holds the shared state of one batch load of native sources, namely per-source arrays, pending
 * probe and artifact tasks and the progress projector, and forwards source lookup and job start
 * and finish marks to the window that made the request.
 */
using System.Diagnostics;

namespace LorviTix;

public partial class MainWindow
{
    // State half of one batch load's conversion planner (PrepareNativeSessionLoadsAsync is in
    // MainWindow.ConverterScheduling.cs). The fields mirror the locals of LoadNativeSourcesAsync.
    private sealed partial class NativeSessionLoad
    {
        internal (MainWindow window, IReadOnlyList<string> paths) request;
        internal CancellationToken token;
        /// <summary>
        /// Declared non-null but starts as null, so it must be assigned before either mark helper
        /// is given it.
        /// </summary>
        internal LoadStatusSession loadStatus = null!;
        /// <summary>
        /// Starts when this object is constructed, not when the first job runs.
        /// </summary>
        internal Stopwatch batchClock = Stopwatch.StartNew();
        internal bool ownEngine;
        internal string?[] normalizedPaths = [];
        internal long[] sourceLengths = [];
        internal long[] batchWeights = [];
        internal bool[] previewPlanned = [];
        internal ParallelismCapacity? batchCapacity;
        internal Dictionary<int, Task<ConverterProcessService.CacheProbe>> probeTasks = [];
        /// <summary>
        /// A completion source lets a job's artifact be awaited before the conversion that produces
        /// it has finished.
        /// </summary>
        internal Dictionary<int, TaskCompletionSource<ConverterProcessService.GalnetraArtifact>> coldArtifacts = [];
        internal Dictionary<int, TaskCompletionSource<ConverterProcessService.GalnetraArtifact>> previewArtifacts = [];
        /// <summary>
        /// The sink below reads this field when each update arrives, not when the sink is made, so
        /// it must be set before converter progress starts.
        /// </summary>
        internal Action<int, ConverterProcessService.ProgressUpdate, bool> projectBatchPhase = null!;

        /// <summary>
        /// Ignores case and returns the first match, or null when no loaded source has that
        /// original path.
        /// </summary>
        private NativeSessionSource? FindNativeSessionSource(string path) =>
            request.window._nativeSources.FirstOrDefault(source =>
                string.Equals(source.OriginalPath, path, StringComparison.OrdinalIgnoreCase));

        // Feeds converter progress of one job into this batch's progress, in the preview or exact
        // half of its row.
        private Action<ConverterProcessService.ProgressUpdate> ConverterProgressSink(int index, bool preview) =>
            update => projectBatchPhase(index, update, preview);

        private void MarkLoadJobStarted(LoadStatusSession session, int index, bool preview) =>
            request.window.MarkLoadJobStarted(session, index, preview);

        private void MarkLoadJobFinished(LoadStatusSession session, int index, bool preview) =>
            request.window.MarkLoadJobFinished(session, index, preview);
    }
}
