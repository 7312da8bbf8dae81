using Xunit;

namespace LorviTix.Tests;

/// <summary>
/// NativeViewer itself is a WPF control and cannot load on the Linux test host; its saved viewing
/// state can. These tests write a workstand the way NativeViewer.CaptureWorkstand builds it (world
/// section planes as doubles, visibility bits lsb-first, colour mode as its lower-case name, element
/// references by model key) and read it back the way the viewer's restore receives it.
/// </summary>
public class NativeViewerLogicTests
{
    static (string Session, SubModel Model) SaveSession(string folder, Func<SubModel, GalnetraWorkstand> workstand)
    {
        var ifc = TestIfc.Write(Path.Combine(folder, "viewer.ifc"));
        var converted = ifc + ".galnetra";
        File.WriteAllBytes(converted, NativeIfcService.ConvertToGalnetraWithDiagnostics(ifc).Bytes);
        var model = BrivatoScene.Load(converted).Models[0];
        var session = Path.Combine(folder, "session.galnetra");
        NativeIfcService.WriteSessionGalnetra(session, [converted], workstand(model));
        return (session, model);
    }

    [Fact]
    public void WorkstandSectionsVisibilityAndSelectionRoundTripThroughTheSessionFile()
    {
        var folder = Directory.CreateTempSubdirectory("viewer-workstand").FullName;
        // Element 1 hidden: bit 1 of byte 0 cleared.
        byte[]? bits = null;
        var (session, model) = SaveSession(folder, model =>
        {
            bits = new byte[(model.ElementCount + 7) / 8];
            Array.Fill(bits, (byte)0xFF);
            bits[0] &= unchecked((byte)~(1 << 1));
            return new GalnetraWorkstand
            {
                Version = 1,
                CoordinateUnit = "mm",
                Section = new GalnetraSectionState
                {
                    Active = true,
                    BoxWorld = [0, 6000, 0, 4000, 0, 3000],
                    ActiveFace = 4,
                    Planes =
                    [
                        new GalnetraSectionPlaneState { Slot = 4, PointWorld = [3000, 2000, 1500.5], Normal = [0, 0, 1] },
                        new GalnetraSectionPlaneState { Slot = 1, PointWorld = [4500, 2000, 1000], Normal = [0.6, 0.8, 0] },
                    ],
                },
                Color = new GalnetraColorState { Mode = "storey" },
                Models = [new GalnetraModelState { Key = "m1", ElementCount = model.ElementCount, GuidDigest = model.GuidDigest, ModelVisible = true, VisibilityBits = bits }],
                SelectionSet = [new GalnetraElementReference { ModelKey = "m1", LocalIndex = 3, Guid = model.ElementGuid(3) }],
            };
        });

        var scene = BrivatoScene.Load(session);
        var restored = scene.Workstand!;
        Assert.Null(scene.WorkstandWarning);
        // The viewer pairs saved models with loaded ones through SessionModelKey.
        Assert.Equal("m1", scene.Models[0].SessionModelKey);
        var planes = restored.Section!.Planes!;
        Assert.Equal([4, 1], planes.Select(plane => plane.Slot));
        Assert.Equal([3000, 2000, 1500.5], planes[0].PointWorld);
        Assert.Equal([0.6, 0.8, 0], planes[1].Normal);
        Assert.True(restored.Section.Active);
        Assert.Equal(4, restored.Section.ActiveFace);
        Assert.Equal("storey", restored.Color!.Mode);
        Assert.Equal(bits, restored.Models[0].VisibilityBits);
        var selected = Assert.Single(restored.SelectionSet!);
        Assert.Equal((3, model.ElementGuid(3)), (selected.LocalIndex, selected.Guid));
    }

    [Fact]
    public void VisibilityBitsForAnotherElementCountAreDroppedWithAWarning()
    {
        var folder = Directory.CreateTempSubdirectory("viewer-workstand-mismatch").FullName;
        var (session, _) = SaveSession(folder, model => new GalnetraWorkstand
        {
            Version = 1,
            CoordinateUnit = "mm",
            Models = [new GalnetraModelState { Key = "m1", ElementCount = model.ElementCount + 8, GuidDigest = model.GuidDigest, ModelVisible = true, VisibilityBits = new byte[(model.ElementCount + 15) / 8] }],
        });

        var scene = BrivatoScene.Load(session);
        Assert.Null(scene.Workstand!.Models[0].VisibilityBits);
        Assert.Contains("elementaantal", scene.WorkstandWarning);
    }
}
