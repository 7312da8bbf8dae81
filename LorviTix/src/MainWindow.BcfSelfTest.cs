using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Xbim.ModelGeometry.Scene;
using Xbim.Common;
using Microsoft.Web.WebView2.Core;

namespace LorviTix
{
    public partial class MainWindow : System.Windows.Window
    {
#if BRIVATO_BCF_TEST
        [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Top-level smoke test; a final fault must terminate the process explicitly.")]
        private async void RunBcfProductionSmokeAsync(string spec)
        {
            string[] parts = spec.Split('|', StringSplitOptions.TrimEntries);
            string outputDirectory = parts.Length >= 4 ? parts[3] : @"C:\temp\bcf-test";
            Directory.CreateDirectory(outputDirectory);
            var telemetry = new Dictionary<string, object> { ["spec"] = spec };
            var ownedSources = new List<NativeSessionSource>();
            try
            {
                if (parts.Length < 4) throw new ArgumentException("BRIVATO_BCFTEST verwacht primary.bcf|scale.bcfzip|matching.galnetra|output-map.");
                string primaryPath = parts[0], scalePath = parts[1], matchingGalnetra = parts[2];
                if (!File.Exists(primaryPath) || !File.Exists(scalePath) || !File.Exists(matchingGalnetra))
                    throw new FileNotFoundException("De BCF-smoke mist een van de drie echte fixtures.");

                var primaryTimer = Stopwatch.StartNew();
                BcfImportResult primary = await Task.Run(() => BcfArchive.Load(primaryPath));
                primaryTimer.Stop();
                var scaleTimer = Stopwatch.StartNew();
                BcfImportResult scale = await Task.Run(() => BcfArchive.Load(scalePath));
                scaleTimer.Stop();

                string[] vendorPaths = (Environment.GetEnvironmentVariable("BRIVATO_BCF_VENDOR_FIXTURES") ?? "")
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var vendorImports = new List<BcfImportResult>();
                foreach (string vendorPath in vendorPaths)
                {
                    if (!File.Exists(vendorPath)) throw new FileNotFoundException("Extra BCF-vendorfixture ontbreekt.", vendorPath);
                    vendorImports.Add(await Task.Run(() => BcfArchive.Load(vendorPath)));
                }
                bool vendorImportsUseable = vendorImports.All(import =>
                    import.Issues.Count > 0 && import.Issues.Any(candidate => candidate.Viewpoint?.Camera is not null));
                ReviewIssue? primaryViewpoint = primary.Issues.FirstOrDefault(candidate => candidate.Viewpoint?.Camera is not null);
                if (primaryViewpoint is null) throw new InvalidDataException("De primaire BCF-fixture bevat geen camera-viewpoint.");
                ReviewViewpoint fixtureViewpoint = primaryViewpoint.Viewpoint;
                string? exceptionGuid = fixtureViewpoint.Visibility?.ExceptionGuids.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(exceptionGuid)) throw new InvalidDataException("De primaire BCF-fixture bevat geen zichtbaarheidsexceptie voor de GUID-koppeling.");
                string syntheticPath = Path.Combine(outputDirectory, "synthetic-bcf-3.bcf");
                CreateSyntheticBcf3(syntheticPath, exceptionGuid);
                BcfImportResult syntheticV3 = await Task.Run(() => BcfArchive.Load(syntheticPath));
                bool bcf3Accepted = syntheticV3.Version.StartsWith("3.", StringComparison.Ordinal) &&
                    syntheticV3.Issues.Count == 1 &&
                    syntheticV3.Issues[0].Viewpoint?.SelectionGuids.SingleOrDefault() == exceptionGuid &&
                    syntheticV3.Issues[0].Viewpoint?.Visibility is { DefaultVisible: false } &&
                    syntheticV3.Issues[0].Comments.Count == 1 &&
                    syntheticV3.Warnings.Any(warning => warning.Contains("alleen de eerste", StringComparison.OrdinalIgnoreCase));

                string corruptPath = Path.Combine(outputDirectory, "corrupt.bcf");
                await File.WriteAllTextAsync(corruptPath, "dit is bewust geen ZIP-bestand");
                bool corruptRejected = false;
                try { await Task.Run(() => BcfArchive.Load(corruptPath)); }
                catch (InvalidDataException) { corruptRejected = true; }

                bool noModelGuard = false;
                try { await native.ApplyReviewViewpointAsync(fixtureViewpoint); }
                catch (InvalidOperationException) { noModelGuard = true; }

                bool emptyStateReady = bcfEmptyPanel.Visibility == Visibility.Visible &&
                    bcfIssuesList.Visibility == Visibility.Collapsed &&
                    btnImportBcf.IsEnabled &&
                    !btnClearBcf.IsEnabled;
                int originalCount = _bcfIssues.Count;
                _bcfIssues.AddRange(primary.Issues);
                SetBcfStatus($"{primary.Issues.Count} onderwerp toegevoegd · BCF {primary.Version}");
                RefreshBcfUi(primaryViewpoint.Id);
                int firstMergedCount = _bcfIssues.Count;
                var existing = _bcfIssues.Select(candidate => candidate.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                ReviewIssue[] repeatedPrimaryTopics = primary.Issues.Where(candidate => !existing.Contains(candidate.Id)).ToArray();
                _bcfIssues.AddRange(repeatedPrimaryTopics);
                RefreshBcfUi(primaryViewpoint.Id);
                bool duplicateSafe = originalCount == 0 &&
                    firstMergedCount == primary.Issues.Count &&
                    repeatedPrimaryTopics.Length == 0 &&
                    _bcfIssues.Count == firstMergedCount;

                bcfSearch.Text = primaryViewpoint.Title;
                bool searchWorks = bcfIssuesList.Items.Count == 1 &&
                    bcfIssuesList.SelectedItem is ReviewIssue selected && selected.Id == primaryViewpoint.Id;
                bcfSearch.Text = "";
                Tb_Bcf(btnTbBcf, new());
                UpdateLayout();
                bool reviewSurfaceReady = bcfPanel.Visibility == Visibility.Visible &&
                    modelPanel.Visibility == Visibility.Collapsed &&
                    bcfIssuesList.Visibility == Visibility.Visible &&
                    bcfDetailsPanel.Visibility == Visibility.Visible &&
                    btnApplyBcfViewpoint.IsEnabled &&
                    (primaryViewpoint.Snapshot is not { Length: > 0 } || bcfSnapshotFrame.Visibility == Visibility.Visible);

                StartNativeShell();
                statusText.Visibility = Visibility.Collapsed;
                ownedSources.Add(await PrepareNativeSourceAsync(matchingGalnetra, 0, 1, null, CancellationToken.None));
                _nativeSources.Clear();
                _nativeSources.AddRange(ownedSources);
                ApplyNativeSession(true, false);
                RuntimeSessionDiagnostics diagnostics = await WaitForRuntimeSessionAsync(
                    ownedSources.Sum(source => source.Models.Count), true);
                double[] workstandCamera = native.CaptureWorkstand().Camera.ReferenceWorld.Select(value => value / 1000.0).ToArray();
                ReviewViewpoint navigatedViewpoint = fixtureViewpoint with { SelectionGuids = new[] { exceptionGuid } };
                ReviewViewpoint sectionViewpoint = navigatedViewpoint with
                {
                    ClippingPlanes = new[] { new ReviewClippingPlane(workstandCamera, new[] { 1.0, 0.0, 0.0 }) }
                };
                NativeViewer.ReviewViewpointApplyResult applyResult = await native.ApplyReviewViewpointAsync(sectionViewpoint);
                bool sectionApplied = applyResult.SectionApplied &&
                    native.CaptureWorkstand().Section is { Active: true, Planes.Count: > 0 };
                ReviewViewpoint outsideRenderedBounds = navigatedViewpoint with
                {
                    ClippingPlanes = new[] { new ReviewClippingPlane(new[] { double.MaxValue, 0.0, 0.0 }, new[] { 1.0, 0.0, 0.0 }) }
                };
                NativeViewer.ReviewViewpointApplyResult outsideResult = await native.ApplyReviewViewpointAsync(outsideRenderedBounds);
                bool clippingOverflowRejected = !outsideResult.SectionApplied &&
                    outsideResult.Warnings.Any(warning => warning.Contains("rendererbereik", StringComparison.OrdinalIgnoreCase));
                NativeViewer.ReviewViewpointApplyResult applied = await native.ApplyReviewViewpointAsync(navigatedViewpoint);
                GalnetraWorkstand cameraState = native.CaptureWorkstand();
                ReviewCamera applyExpectedCamera = fixtureViewpoint.Camera;
                bool cameraMatches = applied.CameraApplied && cameraState.Camera?.EyeWorld is { Length: 3 } eyeWorld &&
                    eyeWorld.Zip(applyExpectedCamera.PositionMetres, (actual, expectedMetres) => Math.Abs(actual - expectedMetres * 1000d)).All(delta => delta < 0.02);
                bool guidMappingWorks = applied.RequestedGuids > 0 && applied.MatchedGuids > 0 &&
                    applied.MissingGuids < applied.RequestedGuids && applied.SelectedElements > 0;
                bool visibilityWorks = fixtureViewpoint.Visibility is null || applied.VisibilityApplied;
                await ActivateBcfIssueAsync(primaryViewpoint);
                bool productTopicClickWorks = !_bcfBusy &&
                    bcfApplyStatus.Text.Contains("Viewpoint toegepast", StringComparison.OrdinalIgnoreCase);
                ApplyBcfViewpoint_Click(btnApplyBcfViewpoint, new());
                for (int wait = 0; wait < 100 && _bcfBusy; wait++) await Task.Delay(25);
                bool productButtonWorks = !_bcfBusy &&
                    bcfApplyStatus.Text.Contains("Viewpoint toegepast", StringComparison.OrdinalIgnoreCase);
                bool panelRetainedAfterApply = bcfPanel.Visibility == Visibility.Visible &&
                    bcfPanel.IsVisible &&
                    bcfPanel.TransformToAncestor(this).TransformBounds(new Rect(new Size(bcfPanel.ActualWidth, bcfPanel.ActualHeight)))
                        .IntersectsWith(new Rect(new Size(ActualWidth, ActualHeight)));

                OpenBcfSnapshotPreview(primaryViewpoint);
                await Task.Delay(100);
                UpdateLayout();
                bool snapshotPreviewOpens = bcfSnapshotOverlay.Visibility == Visibility.Visible &&
                    bcfSnapshotPreviewImage.Source is not null &&
                    bcfSnapshotPreviewTitle.Text == primaryViewpoint.Title;
                string snapshotScreenshot = Path.Combine(outputDirectory, "bcf-snapshot-preview.png");
                int snapshotWidth = Math.Max(1, (int)Math.Round(ActualWidth));
                int snapshotHeight = Math.Max(1, (int)Math.Round(ActualHeight));
                var snapshotPreviewTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(snapshotWidth, snapshotHeight,
                    96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                snapshotPreviewTarget.Render(this);
                var snapshotEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                snapshotEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(snapshotPreviewTarget));
                using (FileStream file = File.Create(snapshotScreenshot))
                    snapshotEncoder.Save(file);
                bool snapshotPreviewEscapeCloses =
                    HandleEscape() && bcfSnapshotOverlay.Visibility == Visibility.Collapsed &&
                    bcfSnapshotPreviewImage.Source is null;
                await Task.Delay(150);
                UpdateLayout();

                string screenshot = Path.Combine(outputDirectory, "bcf-window.png");
                int width = Math.Max(1, (int)Math.Round(ActualWidth));
                int height = Math.Max(1, (int)Math.Round(ActualHeight));
                var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                target.Render(this);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
                using (FileStream file = File.Create(screenshot))
                    encoder.Save(file);

                bool parserGate = primary.Version.StartsWith("2.", StringComparison.Ordinal) &&
                    primary.Issues.Count == 1 &&
                    primaryViewpoint.Snapshot is { Length: > 0 } &&
                    scale.Issues.Count == 44 &&
                    scale.Issues.Any(candidate => candidate.Viewpoint?.SelectionGuids.Count > 0) &&
                    primaryTimer.Elapsed < TimeSpan.FromSeconds(5) &&
                    scaleTimer.Elapsed < TimeSpan.FromSeconds(5);
                bool ok = parserGate && vendorImportsUseable && bcf3Accepted && corruptRejected && noModelGuard &&
                    emptyStateReady && duplicateSafe && searchWorks && reviewSurfaceReady &&
                    cameraMatches && guidMappingWorks && visibilityWorks && sectionApplied &&
                    clippingOverflowRejected && productTopicClickWorks && productButtonWorks &&
                    snapshotPreviewOpens && snapshotPreviewEscapeCloses &&
                    panelRetainedAfterApply &&
                    diagnostics.ActiveGpuModelCount > 0 && File.Exists(screenshot) &&
                    File.Exists(snapshotScreenshot);
                telemetry["ok"] = ok;
                telemetry["parserGate"] = parserGate;
                telemetry["primaryVersion"] = primary.Version;
                telemetry["primaryTopics"] = primary.Issues.Count;
                telemetry["primaryParseMs"] = primaryTimer.Elapsed.TotalMilliseconds;
                telemetry["scaleTopics"] = scale.Issues.Count;
                telemetry["scaleParseMs"] = scaleTimer.Elapsed.TotalMilliseconds;
                telemetry["vendorGate"] = vendorImportsUseable;
                telemetry["vendorTopicCounts"] = vendorImports.Select(import => import.Issues.Count).ToArray();
                telemetry["bcf3Accepted"] = bcf3Accepted;
                telemetry["corruptRejected"] = corruptRejected;
                telemetry["noModelGuard"] = noModelGuard;
                telemetry["emptyStateReady"] = emptyStateReady;
                telemetry["duplicateSafe"] = duplicateSafe;
                telemetry["searchWorks"] = searchWorks;
                telemetry["reviewSurfaceReady"] = reviewSurfaceReady;
                telemetry["cameraMatches"] = cameraMatches;
                telemetry["visibilityWorks"] = visibilityWorks;
                telemetry["clippingWorks"] = sectionApplied;
                telemetry["clippingOverflowRejected"] = clippingOverflowRejected;
                telemetry["guidMappingWorks"] = guidMappingWorks;
                telemetry["requestedGuids"] = applied.RequestedGuids;
                telemetry["matchedGuids"] = applied.MatchedGuids;
                telemetry["missingGuids"] = applied.MissingGuids;
                telemetry["selectedElements"] = applied.SelectedElements;
                telemetry["productTopicClickWorks"] = productTopicClickWorks;
                telemetry["productButtonWorks"] = productButtonWorks;
                telemetry["snapshotPreviewOpens"] = snapshotPreviewOpens;
                telemetry["snapshotPreviewEscapeCloses"] = snapshotPreviewEscapeCloses;
                telemetry["snapshotScreenshot"] = snapshotScreenshot;
                telemetry["panelRetainedAfterApply"] = panelRetainedAfterApply;
                telemetry["applyWarnings"] = applied.Warnings;
                telemetry["screenshot"] = screenshot;
            }
            catch (Exception ex)
            {
                telemetry["ok"] = false;
                telemetry["error"] = ex.ToString();
            }
            finally
            {
                CleanupOwnedArtifacts(ownedSources);
                string telemetryPath = Path.Combine(outputDirectory, "bcf-test.json");
                await File.WriteAllTextAsync(telemetryPath,
                    JsonSerializer.Serialize(telemetry, new JsonSerializerOptions { WriteIndented = true }));
                System.Windows.Application.Current.Shutdown();
            }
        }
#endif
    }
}
