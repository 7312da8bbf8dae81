/*
 * Provides one fixed IFC4 STEP text that tests write to a path of their choosing before converting
 * or loading it. Write stores the text and returns the same path, so a caller can pass the result
 * straight on, as NativeViewerLogicTests.SaveSession does with TestIfc.Write. Products is the
 * count that tests compare against the converted model; the opening element is not counted among
 * the products. The text itself is a compile-time constant, so every call writes identical bytes
 * and element order stays stable between runs.
 */
namespace LorviTix.Tests;

/// <summary>
/// A small IFC4 model in millimetres: a site with RefLatitude/RefLongitude and an IfcMapConversion, one
/// storey with a wall (IfcExtrudedAreaSolid) voided by an IfcOpeningElement, a slab (IfcFacetedBrep), a
/// styled window (IfcTriangulatedFaceSet), a property set and a distribution system.
/// </summary>
static class TestIfc
{
    /// <summary>Products in the converted model: site, building, storey, wall, slab, window (the opening is left out).</summary>
    public const int Products = 6;

    /// <summary>
    /// The target folder must already exist, because only the file is created.
    /// </summary>
    public static string Write(string path)
    {
        // Any existing file at the path is replaced, so repeated calls with one path are harmless.
        File.WriteAllText(path, Text);
        // Returning the same path lets a caller write and use the file in one expression.
        return path;
    }

    /// <summary>
    /// Every local placement uses the origin axis #21 except the opening's #111, which is offset
    /// (2000, -50, 900) from the wall; the window is placed relative to that opening, so it lands
    /// in the void. The wall is a 5000 × 200 rectangle centred at (2500, 100) and extruded 3000
    /// upward. The opening is 1000 × 300 and extruded 1200, so it spans y -50 to 250 and passes 50
    /// beyond both wall faces. The slab brep spans 5000 × 4000 from z -200 to 0. The window is 60
    /// deep, between y 120 and 180.
    /// </summary>
    const string Text = """
        ISO-10303-21;
        HEADER;
        FILE_DESCRIPTION(('ViewDefinition [DesignTransferView]'),'2;1');
        FILE_NAME('test.ifc','2024-01-01T00:00:00',(''),(''),'','','');
        FILE_SCHEMA(('IFC4'));
        ENDSEC;
        DATA;
        #1=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',$,'Testproject',$,$,$,'Ontwerp',(#20),#7);
        #7=IFCUNITASSIGNMENT((#8,#9));
        #8=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
        #9=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);
        #20=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#21,#22);
        #21=IFCAXIS2PLACEMENT3D(#23,$,$);
        #22=IFCDIRECTION((0.,1.));
        #23=IFCCARTESIANPOINT((0.,0.,0.));
        #30=IFCMAPCONVERSION(#20,#31,155000.,463000.,0.,1.,0.,$);
        #31=IFCPROJECTEDCRS('EPSG:28992',$,'Amersfoort',$,$,$,#32);
        #32=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);
        #40=IFCSITE('2VmFzYwWX3OhWX1O1dpPQ1',$,'Terrein',$,$,#41,$,$,.ELEMENT.,(52,5,24,0),(4,18,0,0),0.,$,$);
        #41=IFCLOCALPLACEMENT($,#21);
        #50=IFCBUILDING('1kTvXnbbzCWw8lcMd1dR4o',$,'Gebouw',$,$,#51,$,$,.ELEMENT.,$,$,$);
        #51=IFCLOCALPLACEMENT(#41,#21);
        #60=IFCBUILDINGSTOREY('0Lj9zWfPr3kPn0ZmnPTjHn',$,'Begane grond',$,$,#61,$,$,.ELEMENT.,0.);
        #61=IFCLOCALPLACEMENT(#51,#21);
        #70=IFCRELAGGREGATES('3sXCYvYbf1BuRq2Wvgh3Ar',$,$,$,#1,(#40));
        #71=IFCRELAGGREGATES('1a0GkLnSb8AQJhKYyP2oUG',$,$,$,#40,(#50));
        #72=IFCRELAGGREGATES('0mFQOSbWH0dQ3fBJvIqEQ2',$,$,$,#50,(#60));
        #73=IFCRELCONTAINEDINSPATIALSTRUCTURE('2XpNn1eWT7DxgpnYtVZ9ES',$,$,$,(#100,#200,#300),#60);
        #100=IFCWALL('3cUkl32yn9qRSPvBJVyWYp',$,'Wand',$,$,#101,#102,$,.STANDARD.);
        #101=IFCLOCALPLACEMENT(#61,#21);
        #102=IFCPRODUCTDEFINITIONSHAPE($,$,(#103));
        #103=IFCSHAPEREPRESENTATION(#20,'Body','SweptSolid',(#104));
        #104=IFCEXTRUDEDAREASOLID(#105,#21,#106,3000.);
        #105=IFCRECTANGLEPROFILEDEF(.AREA.,$,#107,5000.,200.);
        #106=IFCDIRECTION((0.,0.,1.));
        #107=IFCAXIS2PLACEMENT2D(#108,$);
        #108=IFCCARTESIANPOINT((2500.,100.));
        #110=IFCOPENINGELEMENT('1Q7aGbxqz2AR3Q0qJ7ud7L',$,'Sparing',$,$,#111,#112,$,.OPENING.);
        #111=IFCLOCALPLACEMENT(#101,#113);
        #113=IFCAXIS2PLACEMENT3D(#114,$,$);
        #114=IFCCARTESIANPOINT((2000.,-50.,900.));
        #112=IFCPRODUCTDEFINITIONSHAPE($,$,(#115));
        #115=IFCSHAPEREPRESENTATION(#20,'Body','SweptSolid',(#116));
        #116=IFCEXTRUDEDAREASOLID(#117,#21,#106,1200.);
        #117=IFCRECTANGLEPROFILEDEF(.AREA.,$,#118,1000.,300.);
        #118=IFCAXIS2PLACEMENT2D(#119,$);
        #119=IFCCARTESIANPOINT((500.,150.));
        #120=IFCRELVOIDSELEMENT('0t1Cs3vSf0PgXl0pKZGaWe',$,$,$,#100,#110);
        #200=IFCSLAB('2bFgz3e1X3Dx5hUvvCfNbA',$,'Vloer',$,$,#201,#202,$,.FLOOR.);
        #201=IFCLOCALPLACEMENT(#61,#21);
        #202=IFCPRODUCTDEFINITIONSHAPE($,$,(#203));
        #203=IFCSHAPEREPRESENTATION(#20,'Body','Brep',(#204));
        #204=IFCFACETEDBREP(#205);
        #205=IFCCLOSEDSHELL((#221,#222,#223,#224,#225,#226));
        #211=IFCCARTESIANPOINT((0.,0.,-200.));
        #212=IFCCARTESIANPOINT((5000.,0.,-200.));
        #213=IFCCARTESIANPOINT((5000.,4000.,-200.));
        #214=IFCCARTESIANPOINT((0.,4000.,-200.));
        #215=IFCCARTESIANPOINT((0.,0.,0.));
        #216=IFCCARTESIANPOINT((5000.,0.,0.));
        #217=IFCCARTESIANPOINT((5000.,4000.,0.));
        #218=IFCCARTESIANPOINT((0.,4000.,0.));
        #221=IFCFACE((#231));
        #231=IFCFACEOUTERBOUND(#241,.T.);
        #241=IFCPOLYLOOP((#211,#214,#213,#212));
        #222=IFCFACE((#232));
        #232=IFCFACEOUTERBOUND(#242,.T.);
        #242=IFCPOLYLOOP((#215,#216,#217,#218));
        #223=IFCFACE((#233));
        #233=IFCFACEOUTERBOUND(#243,.T.);
        #243=IFCPOLYLOOP((#211,#212,#216,#215));
        #224=IFCFACE((#234));
        #234=IFCFACEOUTERBOUND(#244,.T.);
        #244=IFCPOLYLOOP((#212,#213,#217,#216));
        #225=IFCFACE((#235));
        #235=IFCFACEOUTERBOUND(#245,.T.);
        #245=IFCPOLYLOOP((#213,#214,#218,#217));
        #226=IFCFACE((#236));
        #236=IFCFACEOUTERBOUND(#246,.T.);
        #246=IFCPOLYLOOP((#214,#211,#215,#218));
        #300=IFCWINDOW('0gqOOxNRn6ZBzRLPcWJd6n',$,'Raam',$,$,#301,#302,$,1200.,1000.,.WINDOW.,$,$);
        #301=IFCLOCALPLACEMENT(#111,#21);
        #302=IFCPRODUCTDEFINITIONSHAPE($,$,(#303));
        #303=IFCSHAPEREPRESENTATION(#20,'Body','Tessellation',(#304));
        #304=IFCTRIANGULATEDFACESET(#305,$,.T.,((1,3,2),(1,4,3),(5,6,7),(5,7,8),(1,2,6),(1,6,5),(2,3,7),(2,7,6),(3,4,8),(3,8,7),(4,1,5),(4,5,8)),$);
        #305=IFCCARTESIANPOINTLIST3D(((0.,120.,0.),(1000.,120.,0.),(1000.,180.,0.),(0.,180.,0.),(0.,120.,1200.),(1000.,120.,1200.),(1000.,180.,1200.),(0.,180.,1200.)));
        #310=IFCSTYLEDITEM(#304,(#311),$);
        #311=IFCSURFACESTYLE('Glas',.BOTH.,(#312));
        #312=IFCSURFACESTYLESHADING(#313,0.6);
        #313=IFCCOLOURRGB($,0.5,0.7,0.9);
        #400=IFCPROPERTYSET('2HqB3Kz0P1Iv0ycJ1u7pVh',$,'Pset_WallCommon',$,(#401,#402));
        #401=IFCPROPERTYSINGLEVALUE('IsExternal',$,IFCBOOLEAN(.T.),$);
        #402=IFCPROPERTYSINGLEVALUE('FireRating',$,IFCLABEL('60'),$);
        #403=IFCRELDEFINESBYPROPERTIES('1lKz3Kq0b0Qv9Zyh1P5lAf',$,$,$,(#100),#400);
        #500=IFCDISTRIBUTIONSYSTEM('0Vd8Ye1s53JeF0w2aPlTt1',$,'HVAC_Luchtkanaal 12',$,$,$,.VENTILATION.);
        #501=IFCRELASSIGNSTOGROUP('3x0ElkJ1D3PxQ8j0e1yXpQ',$,$,$,(#200),$,#500);
        ENDSEC;
        END-ISO-10303-21;
        """;
}
