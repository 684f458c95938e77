// El modelo inicial del anfitrión (y de las pruebas): niveles, materiales, familias de concreto
// y de acero, tipos de varilla y de gancho, etiquetas, un cajetín, dos columnas con su trabe, una
// losa estructural, un muro, una zapata, un modelo genérico con forma de columna y sus vistas.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Host;

public static class Model
{
    /// <summary>
    /// Feet per centimetre, since Revit works in feet internally: 300 * CM ≈ 9.843 ft, which is 3
    /// m.
    /// </summary>
    const double CM = 1 / 30.48;

    public static Document Open(Application app)
    {
        // Everything below runs inside one transaction, so the initial model is committed in a
        // single step.
        var doc = app.NewProjectDocument("");
        using var t = new Transaction(doc, "Modelo inicial");
        t.Start();
        var n1 = Level.Create(doc, 0); n1.Name = "Nivel 1";
        var n2 = Level.Create(doc, 300 * CM); n2.Name = "Nivel 2";

        var conc = (Material)doc.GetElement(Material.Create(doc, "Concreto f'c 250"));
        conc.MaterialClass = "Concrete";
        // 250 kgf/cm² is 250 × 98066.5 Pa ≈ 24.5 MPa. The factor 0.3048 turns the per-metre pascal
        // into a per-foot unit, which is the unit this property expects.
        var asset = new StructuralAsset("Concreto 250", StructuralAssetClass.Concrete) { ConcreteCompression = 250 * 98066.5 * 0.3048 };
        conc.StructuralAssetId = PropertySetElement.Create(doc, asset).Id;
        var acero = (Material)doc.GetElement(Material.Create(doc, "Acero A992"));
        acero.MaterialClass = "Metal";

        // Familias: para el sustituto, un .rfa es un JSON con su categoría, material y tipos.
        var dir = Directory.CreateTempSubdirectory("familias").FullName;
        FamilySymbol Fam(string name, string cat, string mat, string type, string pars)
        {
            var f = Path.Combine(dir, name + ".rfa");
            // Writes e.g.
            // {"category":"OST_StructuralColumns","material":"Concrete","types":{"40x40":{"b":1.31…,"h":1.31…}}}.
            // When mat is null the "material" key is left out.
            File.WriteAllText(f, $"{{\"category\":\"{cat}\"{(mat == null ? "" : $",\"material\":\"{mat}\"")},\"types\":{{\"{type}\":{{{pars}}}}}}}");
            doc.LoadFamily(f, out var fam);
            // Each file declares one type, so the first symbol is the one just written.
            var s = (FamilySymbol)doc.GetElement(fam.GetFamilySymbolIds().First());
            // A symbol has to be active before instances of it can be placed.
            s.Activate();
            // The null-conditional call skips categories without a structural material, such as
            // tags and title blocks. Only "Steel" gets the steel material; every other family gets
            // the concrete one.
            s.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.Set(mat == "Steel" ? acero.Id : conc.Id);
            return s;
        }
        // Type parameters are written in feet: Cm("b", 40) gives "b":1.3123…
        string Cm(string p, double v) => $"\"{p}\":{v * CM}";
        var col = Fam("Seldezo Columna Rectangular", "OST_StructuralColumns", "Concrete", "40x40", Cm("b", 40) + "," + Cm("h", 40));
        var beam = Fam("Seldezo Trabe Concreto", "OST_StructuralFraming", "Concrete", "25x50", Cm("b", 25) + "," + Cm("h", 50));
        var foot = Fam("Zapata Rectangular", "OST_StructuralFoundation", "Concrete", "150x150x50",
            Cm("Width", 150) + "," + Cm("Length", 150) + "," + Cm("Foundation Thickness", 50));
        Fam("W Shapes", "OST_StructuralFraming", "Steel", "W10x54", Cm("d", 25.6) + "," + Cm("bf", 25.5) + "," + Cm("tf", 1.6) + "," + Cm("tw", 0.94));
        Fam("W Shapes-Column", "OST_StructuralColumns", "Steel", "W10x54", Cm("d", 25.6) + "," + Cm("bf", 25.5) + "," + Cm("tf", 1.6) + "," + Cm("tw", 0.94));
        var generic = Fam("Columna genérica", "OST_GenericModel", null, "30x30", Cm("Width", 30) + "," + Cm("Depth", 30) + "," + Cm("Height", 280));
        Fam("Seldezo Cajetín", "OST_TitleBlocks", null, "Carta", Cm("Sheet Width", 90) + "," + Cm("Sheet Height", 60));
        foreach (var (tag, cat) in new[] { ("Varilla", "OST_RebarTags"), ("Varilla Izq", "OST_RebarTags"), ("Columna", "OST_StructuralColumnTags"),
                     ("Trabe", "OST_StructuralFramingTags"), ("Losa", "OST_FloorTags"), ("Zapata", "OST_StructuralFoundationTags") })
            Fam("Seldezo Etiqueta " + tag, cat, null, "Estándar", "");

        // Diameters are in mm, and d / 304.8 gives feet. For the 16 mm bar that is ≈ 0.0525 ft,
        // with a 96 mm standard bend (6d) and a 64 mm stirrup bend (4d).
        foreach (var d in new[] { 10, 12, 16, 20 })
        {
            var b = RebarBarType.Create(doc);
            b.Name = $"#{d} mm"; b.BarNominalDiameter = b.BarModelDiameter = d / 304.8;
            b.StandardBendDiameter = b.StandardHookBendDiameter = 6 * d / 304.8; b.StirrupTieBendDiameter = 4 * d / 304.8;
        }
        foreach (var (deg, style, mult) in new[] { (90, RebarStyle.Standard, 12.0), (135, RebarStyle.StirrupTie, 6.0) })
        {
            // The angle goes in radians, so 90° → π/2.
            var h = RebarHookType.Create(doc, deg * Math.PI / 180, mult);
            h.Style = style; h.Name = $"Gancho {deg}°";
        }

        // Dos columnas, su trabe, una losa encima, un muro y una zapata bajo la primera columna.
        var c1 = doc.Create.NewFamilyInstance(XYZ.Zero, col, n1, StructuralType.Column);
        // The two columns stand 5 m apart on the X axis.
        var c2 = doc.Create.NewFamilyInstance(new XYZ(500 * CM, 0, 0), col, n1, StructuralType.Column);
        c1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("C1");
        c2.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("C2");
        // The beam runs from column to column at the elevation of Nivel 2.
        var t1 = doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 0, n2.Elevation), new XYZ(500 * CM, 0, n2.Elevation)), beam, n2, StructuralType.Beam);
        t1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("T1");
        // First() throws if the document holds no floor type.
        var slabType = (FloorType)new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().First().Duplicate("Losa 12 cm");
        slabType.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 12 * CM, conc.Id));
        var loop = new CurveLoop();
        var p = new[] { new XYZ(0, 0, 0), new XYZ(500 * CM, 0, 0), new XYZ(500 * CM, 400 * CM, 0), new XYZ(0, 400 * CM, 0) };
        // The (i + 1) % 4 index joins the last corner back to the first, closing the 5 × 4 m
        // outline.
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        var l1 = Floor.Create(doc, new List<CurveLoop> { loop }, slabType.Id, n2.Id, true, null, 0);
        l1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("L1");
        var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().First(w => w.Kind == WallKind.Basic);
        // The wall is 8 m off the column line and 3 m high; the last argument makes it structural.
        var m1 = Wall.Create(doc, Line.CreateBound(new XYZ(0, 800 * CM, 0), new XYZ(500 * CM, 800 * CM, 0)), wallType.Id, n1.Id, 300 * CM, 0, false, true);
        m1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("M1");
        // The footing sits at the origin, under C1.
        var z1 = doc.Create.NewFamilyInstance(XYZ.Zero, foot, n1, StructuralType.Footing);
        z1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("Z1");
        doc.Create.NewFamilyInstance(new XYZ(900 * CM, 0, 0), generic, n1, StructuralType.NonStructural);

        // First() throws when the document has no view type of that family.
        ViewFamilyType Vft(ViewFamily f) => new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == f);
        // Each structural plan takes the name of its level.
        foreach (var lv in new[] { n1, n2 }) ViewPlan.Create(doc, Vft(ViewFamily.StructuralPlan).Id, lv.Id).Name = lv.Name;
        View3D.CreateIsometric(doc, Vft(ViewFamily.ThreeDimensional).Id).Name = "3D";
        t.Commit();
        return doc;
    }
}
