/*
 * Drives the add-in's model code against the shared host: Apply.Run writing rebar, labels, weight
 * and design from a Plan, EtabsBuild making and then reusing levels, grids and members, the
 * Deferred image jobs, the ribbon commands and the Tools behind the dialogs. Each test starts from
 * b.Fresh, so the initial model and its marked elements C1, C2, T1, L1, M1 and Z1 are the shared
 * input. PlanOf first measures that model with Extract.FromIds and places every bar relative to
 * what it measured. Calls on the document go through b.On, or through Tx when they need a
 * committed transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using NorviNix;

namespace Seldezo.Tests;

/// <summary>
/// Shares the one Bridge fixture with the other classes in the revit collection.
/// </summary>
[Collection("revit")]
public class ModelTests
{
    readonly Bridge b;
    public ModelTests(Bridge b) { this.b = b; }

    /// <summary>
    /// Builds a RebarSet from positional values; in PlanOf the normal is the direction along which
    /// the n copies are spaced s apart, and pts traces the first bar.
    /// </summary>
    static RebarSet Set(string mark, string role, double dia, int[] hooks, int n, double s, double[] normal, params double[][] pts) =>
        new() { Mark = mark, Role = role, Dia = dia, Hooks = hooks, N = n, S = s, Normal = normal, Pts = pts.ToList() };

    // Plan de C1 (longitudinales y estribos), Z1 (parrilla) y L1 (área y camino), medido del modelo.
    Plan PlanOf(Document d)
    {
        // Measures C1, Z1 and L1 from the fresh model, so the bars below fit those hosts whatever
        // their sizes.
        var snap = b.On(() => Extract.FromIds(d, new[] { "C1", "Z1", "L1" }.Select(m => b.ByMark(m).Id).ToList(), "2026"));
        var c = snap.Columns[0]; var z = snap.Foundations[0]; var l = snap.Slabs[0];
        // r puts the column bars 5 inside each face, e.g. B = 40 gives r = 15; fx and fy keep the
        // footing bars 7 inside its sides, and zb lies 7 above C[2] - H.
        double r = c.B / 2 - 5, z0 = c.Base[2], fx = z.Lx / 2 - 7, fy = z.Ly / 2 - 7, zb = z.C[2] - z.H + 7, top = l.Top;
        // The tie outline: four corners at z0 + 5, with the first point repeated to close the
        // loop.
        var sq = new[] { new[] { -r, -r, z0 + 5 }, new[] { r, -r, z0 + 5 }, new[] { r, r, z0 + 5 }, new[] { -r, r, z0 + 5 }, new[] { -r, -r, z0 + 5 } };
        return new Plan
        {
            Columns = { new PlanColumn { Uid = c.Uid, Tag = "C-1", Design = "{\"c\":1}",
                Labels = new ElemLabels { Marca = "C-1", Seccion = $"{c.B}x{c.H}", Armado = "4#16", Estribos = "E#10@15" },
                Sets = { Set("C1-L", "long", 16, new[] { 90, 0 }, 2, 2 * r, new[] { 1.0, 0, 0 }, new[] { -r, -r, z0 + 10 }, new[] { -r, -r, z0 + c.L - 5 }),
                         Set("C1-E", "tie", 10, new[] { 135, 135 }, (int)(c.L / 15), 15, new[] { 0, 0, 1.0 }, sq) } } },
            Foundations = { new PlanColumn { Uid = z.Uid, Tag = "Z-1", Labels = new ElemLabels { Seccion = $"{z.Lx}x{z.Ly}", Armado = "#12@18" },
                Sets = { Set("Z1-P", "long", 12, new[] { 90, 90 }, 8, 2 * fy / 7, new[] { 0, 1.0, 0 }, new[] { -fx, -fy, zb }, new[] { fx, -fy, zb }) } } },
            Slabs = { new PlanSlab { Uid = l.Uid, Tag = "L-1", Design = "{\"l\":1}",
                Area = new SlabArea { Loops = { l.Outer }, CoverBot = 3, CoverTop = 3, Layers = { new() { Face = "bot", Dir = 1, Dia = 10, S = 20 }, new() { Face = "bot", Dir = 2, Dia = 10, S = 20 } } },
                All = { Set("L1-IX", "long", 10, new[] { 0, 0 }, 20, 20, new[] { 0, 1.0, 0 }, new[] { 0, 10, top - 9 }, new[] { 500, 10, top - 9 }),
                        Set("L1-IY", "long", 10, new[] { 0, 0 }, 25, 20, new[] { 1.0, 0, 0 }, new[] { 10, 0, top - 8 }, new[] { 10, 400, top - 8 }),
                        Set("L1-B1", "long", 12, new[] { 90, 0 }, 25, 20, new[] { 1.0, 0, 0 }, new[] { 10, 0, top - 3 }, new[] { 10, 100, top - 3 }) },
                Paths = { new SlabPath { Mark = "L1-B1", Face = "top", Pts = { new[] { 0, 0, top - 3 }, new[] { 500, 0, top - 3 } }, Len = 100, Dia = 12, S = 20, HookA = 90 } } } },
        };
    }

    ApplyResult Apply(Plan p) => b.On(() => NorviNix.Apply.Run(b.Ui, p));
    /// <summary>
    /// What the tests count as Seldezo's in a host: the Rebar that Extract.SeldezoRebars picks out,
    /// plus every area and path reinforcement in the host, whoever made it.
    /// </summary>
    List<Element> Seldezo(Element host) => b.On(() => Extract.SeldezoRebars(host).Cast<Element>().Concat(RebarHostData.GetRebarHostData(host).GetAreaReinforcementsInHost())
        .Concat(RebarHostData.GetRebarHostData(host).GetPathReinforcementsInHost()).ToList());

    [Fact]
    public void Apply_creates_rebar_labels_weight_and_design_and_a_second_run_replaces_it()
    {
        var d = b.Fresh();
        var plan = PlanOf(d);
        var r = Apply(plan);
        Assert.True(r.Ok, string.Join("; ", r.Errors.Select(e => e.Msg)));
        var sets = plan.Columns.Concat(plan.Foundations).SelectMany(c => c.Sets).ToList();
        var sl = plan.Slabs[0];
        // Created counts single bars, the N of every column, foundation and loose slab set; area
        // layers and paths add nothing to it.
        Assert.Equal(sets.Sum(s => s.N) + sl.All.Sum(s => s.N), r.Created);
        // Sets counts groups instead: three sets, two area layers and one path make 6.
        Assert.Equal(sets.Count + sl.Area.Layers.Count + sl.Paths.Count, r.Sets);
        Assert.Equal(0, r.Deleted);
        // Shapes is keyed by mark: one key per column and foundation set, L1-malla for the area,
        // and L1-B1 once, although a loose set and the path both use it.
        Assert.Equal(sets.Select(s => s.Mark).Append("L1-malla").Append("L1-B1").OrderBy(x => x), r.Shapes.Keys.OrderBy(x => x));
        Element c1 = b.ByMark("C1"), z1 = b.ByMark("Z1"), l1 = b.ByMark("L1");
        var bars = b.On(() => Extract.SeldezoRebars(c1));
        // The quantity and diameter of each C1 bar, in plan order; BarNominalDiameter is in feet
        // and times 304.8 gives mm, so 16 mm is about 0.0525 ft.
        Assert.Equal(plan.Columns[0].Sets.Select(s => (s.N, s.Dia)), bars.Select(x => (x.Quantity, Math.Round(((RebarBarType)d.GetElement(x.GetTypeId())).BarNominalDiameter * 304.8))));
        Assert.Single(b.On(() => Extract.SeldezoRebars(z1)));
        Assert.Equal(new[] { typeof(AreaReinforcement), typeof(PathReinforcement) }, Seldezo(l1).Select(e => e.GetType()));
        var lab = plan.Columns[0].Labels;
        Assert.Equal(new[] { lab.Marca, lab.Seccion, lab.Armado, lab.Estribos }, new[] { Params.Marca, Params.Seccion, Params.Armado, Params.Estribos }.Select(n => Params.S(c1, n)));
        Assert.Equal(string.Join("\n", lab.Marca, lab.Seccion, lab.Armado, lab.Estribos), c1.get_Parameter(Params.EtiquetaGuid).AsString());
        // The foundation sets no Marca and no Estribos label, so its tag text starts with Z-1 and
        // has only two label lines after it.
        Assert.Equal(string.Join("\n", "Z-1", plan.Foundations[0].Labels.Seccion, plan.Foundations[0].Labels.Armado), z1.get_Parameter(Params.EtiquetaGuid).AsString());
        foreach (var x in bars)
        {
            var dia = ((RebarBarType)d.GetElement(x.GetTypeId())).BarNominalDiameter * 304.8;
            // Weight in kg: length in ft × 0.3048 gives m, π/4 × d² / 1e6 gives the bar area in
            // m², and the product is multiplied by 7850 kg/m³; a 16 mm bar is about 1.578 kg/m, so
            // 3 m gives 4.73, checked to one decimal.
            Assert.Equal(Math.Round(x.TotalLength * 0.3048 * 7850 * Math.PI / 4 * dia * dia / 1e6, 2), Params.Get(x, Params.Peso).AsDouble(), 1);
        }
        var snap = b.On(() => Extract.FromIds(d, new List<ElementId> { c1.Id, l1.Id }, "2026"));
        // The design JSON written on C1 and L1 comes back unchanged through Extract.
        Assert.Equal((plan.Columns[0].Design, sl.Design), (snap.Columns[0].Design, snap.Slabs[0].Design));

        // A second run must delete everything it made before and make as many bars again, leaving
        // the per-host count as it was.
        int before = new[] { c1, z1, l1 }.Sum(h => Seldezo(h).Count);
        var again = Apply(plan);
        Assert.True(again.Ok);
        Assert.Equal((r.Created, before), (again.Created, again.Deleted));
        Assert.Equal(before, new[] { c1, z1, l1 }.Sum(h => Seldezo(h).Count));
    }

    [Fact]
    public void Apply_reports_a_gone_host_and_creates_bar_types_when_the_model_has_none()
    {
        var d = b.Fresh();
        var plan = PlanOf(d);
        var gone = plan.Columns[0].Uid;
        // Deletes C1 and every bar type in one committed transaction before applying.
        b.On(() => { using var t = new Transaction(d, "x"); t.Start(); d.Delete(d.GetElement(gone).Id);
            d.Delete(new FilteredElementCollector(d).OfClass(typeof(RebarBarType)).ToElementIds()); return t.Commit(); });
        var r = Apply(plan);
        Assert.False(r.Ok);
        // Only the deleted host gives an error; the other hosts are still built.
        Assert.Equal(gone, Assert.Single(r.Errors).Uid);
        // The expected bar types are each distinct diameter used anywhere in the plan, compared
        // with the new types' diameters in mm rounded to three places.
        var dias = plan.Columns.Concat(plan.Foundations).SelectMany(c => c.Sets).Concat(plan.Slabs[0].All).Select(s => s.Dia)
            .Concat(plan.Slabs[0].Area.Layers.Select(l => l.Dia)).Concat(plan.Slabs[0].Paths.Select(p => p.Dia)).Distinct().OrderBy(x => x);
        Assert.Equal(dias, new FilteredElementCollector(d).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().Select(t => Math.Round(t.BarNominalDiameter * 304.8, 3)).OrderBy(x => x));
        Assert.Contains(r.Warnings, w => w.StartsWith("El modelo no tenía tipos de armado"));
        // With C1 gone, the bars come only from the foundation set and the loose slab sets.
        Assert.Equal(plan.Foundations[0].Sets[0].N + plan.Slabs[0].All.Sum(s => s.N), r.Created);
    }

    /// <summary>
    /// Three stories at 0, 300 and 600, two grids, a 30 × 60 concrete column from 300 to 600, a
    /// concrete beam at 600, a W section steel beam and an HSS brace.
    /// </summary>
    static EtabsBuild.Request Etabs() => new()
    {
        Stories = { new() { Name = "Nivel 1", Z = 0 }, new() { Name = "Nivel 2", Z = 300 }, new() { Name = "Nivel 3", Z = 600 } },
        Grids = { new() { Name = "A", A = new[] { 0, -100, 0.0 }, B = new[] { 0, 500, 0.0 } }, new() { Name = "1", A = new[] { -100, 0, 0.0 }, B = new[] { 1600, 0, 0.0 } } },
        Columns = { new() { Uid = "etabs:C10", Mark = "C10", Base = new[] { 1000, 0, 300.0 }, Ax = new[] { 1, 0.0 }, B = 30, H = 60, L = 300 } },
        Beams = { new() { Uid = "etabs:B10", Mark = "B10", A = new[] { 1000, 0, 600.0 }, B = new[] { 1500, 0, 600.0 }, W = 25, D = 50 } },
        Steel = { new() { Uid = "etabs:S1", Mark = "S1", Name = "W10x54", Shape = "I", Role = "beam", A = new[] { 1000, 300, 600.0 }, B = new[] { 1500, 300, 600.0 }, D = 25.6, Bf = 25.5, Tf = 1.6, Tw = 0.94 },
                  new() { Uid = "etabs:S2", Mark = "S2", Name = "HSS6x6", Shape = "RHS", Role = "brace", A = new[] { 1000, 300, 300.0 }, B = new[] { 1500, 300, 600.0 }, D = 15, Bf = 15, Tw = 0.8 } },
    };
    static string[] Uids(EtabsBuild.Request q) => q.Columns.Select(c => c.Uid).Concat(q.Beams.Select(x => x.Uid)).Concat(q.Steel.Select(x => x.Uid)).Order().ToArray();
    /// <summary>
    /// Every uid in the document, instances and types alike, so a later comparison shows whether a
    /// build or export left anything behind.
    /// </summary>
    HashSet<string> All(Document d) => b.On(() => new FilteredElementCollector(d).WhereElementIsNotElementType().Select(e => e.UniqueId)
        .Concat(new FilteredElementCollector(d).WhereElementIsElementType().Select(e => e.UniqueId)).ToHashSet());

    [Fact]
    public void EtabsBuild_makes_levels_grids_concrete_and_steel_and_reuses_them_on_a_second_build()
    {
        var d = b.Fresh();
        var q = Etabs();
        var r = b.On(() => EtabsBuild.Build(b.Ui, q));
        // created 4 is the column, the beam and both steel members; steel 1 is S1 as a family
        // instance and solids 1 is S2 as a DirectShape; levels 1 means only one of the three
        // stories needed a new level.
        Assert.Equal((true, 4, 1, 1, 0, 1, 2), ((bool)r["ok"], (int)r["created"], (int)r["steel"], (int)r["solids"], (int)r["reused"], (int)r["levels"], (int)r["grids"]));
        var map = (Dictionary<string, string>)r["map"];
        Assert.Equal(Uids(q), map.Keys.Order());
        Assert.Equal(q.Grids.Select(g => g.Name).Order(), new FilteredElementCollector(d).OfClass(typeof(Grid)).Select(g => g.Name).Order());
        // Level elevations are in feet; times 30.48 gives 600 cm for Nivel 3.
        Assert.Contains(new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>(), l => l.Name == "Nivel 3" && Math.Abs(l.Elevation * 30.48 - 600) < 1e-6);
        var steel = (FamilyInstance)d.GetElement(map["etabs:S1"]);
        Assert.Equal(("W Shapes", q.Steel[0].Name), (steel.Symbol.FamilyName, steel.Symbol.Name));
        Assert.IsType<DirectShape>(d.GetElement(map["etabs:S2"]));
        var snap = (Snapshot)r["snap"];
        var c = q.Columns[0];
        var col = Assert.Single(snap.Columns);
        // The snapshot measures the built column back with the mapped uid and the same section,
        // length and base to six places.
        Assert.Equal((map[c.Uid], c.B, c.H, c.L), (col.Uid, Math.Round(col.B, 6), Math.Round(col.H, 6), Math.Round(col.L, 6)));
        Assert.Equal(c.Base, col.Base.Select(v => Math.Round(v, 6)));
        var beam = snap.Beams.Single(x => x.Uid == map["etabs:B10"]);
        Assert.Equal((q.Beams[0].W, q.Beams[0].D), (Math.Round(beam.W, 6), Math.Round(beam.D, 6)));
        // Steel members show in the snapshot as beams with material steel.
        Assert.Equal("steel", snap.Beams.Single(x => x.Uid == map["etabs:S1"]).Mat);

        var before = All(d);
        var again = b.On(() => EtabsBuild.Build(b.Ui, q));
        // Rebuilding the same request creates nothing, reuses every mapped element, adds no levels
        // or grids, returns the same map and leaves the document's uids unchanged.
        Assert.Equal((0, map.Count, 0, 0), ((int)again["created"], (int)again["reused"], (int)again["levels"], (int)again["grids"]));
        Assert.Equal(map, (Dictionary<string, string>)again["map"]);
        Assert.Equal(before, All(d));
    }

    // Deferred.Schedule como lo llama quien pide: archivo de pedido → archivo de resultado; devuelve (resultado, carpeta).
    static (System.Text.Json.JsonElement, string) Deferred(string kind, object request)
    {
        // Each call gets its own temporary folder, so the images can be counted per call.
        var dir = Directory.CreateTempSubdirectory("diferido").FullName;
        string inp = Path.Combine(dir, "in.json"), outp = Path.Combine(dir, "out.json");
        File.WriteAllText(inp, Json.Write(request));
        NorviNix.Deferred.Schedule(kind, inp, outp);
        // Polls out.json every 50 ms; parsing fails until the file is complete, and after 600
        // tries, about 30 seconds, the last error fails the test.
        for (int i = 0; ; i++, Thread.Sleep(50))
            try { return (System.Text.Json.JsonDocument.Parse(File.ReadAllText(outp)).RootElement, dir); } catch when (i < 600) { }
    }

    [Fact]
    public void Deferred_etabsimg_and_confimg_export_images_return_the_map_and_boxes_and_leave_the_model_as_it_was()
    {
        var d = b.Fresh();
        var before = All(d);
        var q = Etabs();
        // etabsimg answers the uid map and exports one 3D image, yet the document ends with the
        // same uids as before.
        var (r, dir) = Deferred("etabsimg", q);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.Equal(Uids(q), r.GetProperty("map").EnumerateObject().Select(p => p.Name).Order());
        Assert.Single(Directory.GetFiles(dir, "out-3d*.png"));
        Assert.Equal(before, All(d));

        // confimg takes one wall, given as four numbers, plus the same build request.
        var conf = new NorviNix.Deferred.ConfTest { Walls = new() { new[] { 1000, -200, 1500, -200.0 } }, Build = q };
        (r, dir) = Deferred("confimg", conf);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        var imgs = r.GetProperty("images").EnumerateArray().Select(x => x.GetString()).ToList();
        // Each image file is named out- plus its entry in images, then a space and more text; only
        // the part before the first space is compared.
        Assert.Equal(imgs.Select(x => $"out-{x}").Order(), Directory.GetFiles(dir, "*.png").Select(f => Path.GetFileName(f)[..(Path.GetFileName(f).IndexOf(' '))]).Order());
        Assert.Equal(4, imgs.Count);
        var boxes = r.GetProperty("boxes").EnumerateArray().ToList();
        // One box per column, beam and steel member of the request.
        Assert.Equal(q.Columns.Count + q.Beams.Count + q.Steel.Count, boxes.Count);
        var c = q.Columns[0];
        var box = boxes.Select(x => new[] { "min", "max" }.SelectMany(k => x.GetProperty(k).EnumerateArray().Select(v => v.GetDouble())).ToArray())
            .First(x => x[0] == c.Base[0] - c.B / 2);
        // The box spans the section around the base point and the length upward: x 985 to 1015, y
        // -30 to 30, z 300 to 600.
        Assert.Equal(new[] { c.Base[0] - c.B / 2, c.Base[1] - c.H / 2, c.Base[2], c.Base[0] + c.B / 2, c.Base[1] + c.H / 2, c.Base[2] + c.L }, box);
        Assert.Equal(before, All(d));
    }

    // Ribbon: activa la vista (o la selección) como el usuario y pulsa el botón en el anfitrión; devuelve su resultado y lo que imprimió.
    (string, string) Run(string cmd, View active = null)
    {
        if (active != null) b.On(() => b.Ui.ActiveUIDocument.ActiveView = active);
        // Console output is captured so the test can read what the command printed; the finally
        // block restores it even when Do throws.
        var o = Console.Out; var w = new StringWriter();
        Console.SetOut(w);
        try { return (b.Revit.Do("run " + cmd), w.ToString()); } finally { Console.SetOut(o); }
    }
    /// <summary>
    /// Skips view templates, which can share a name with a view.
    /// </summary>
    View ViewNamed(Document d, string n) => new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>().First(v => v.Name == n && !v.IsTemplate);
    T Tx<T>(Document d, Func<T> f) => b.On(() => { using var t = new Transaction(d, "prueba"); t.Start(); var r = f(); t.Commit(); return r; });
    /// <summary>
    /// A new sheet with the first title block type, used as an active view that the commands must
    /// refuse.
    /// </summary>
    ViewSheet Sheet(Document d) => Tx(d, () => ViewSheet.Create(d, new FilteredElementCollector(d).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElementId()));
    const string Ok = "Result: Succeeded", No = "Result: Cancelled";

    [Fact]
    public void ConvertCommand_turns_the_generic_lookalike_into_a_structural_column_with_its_section()
    {
        var d = b.Fresh();
        var g = (FamilyInstance)new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().Single();
        // Reads a type parameter of the generic family in feet and returns centimetres.
        double Cm(string n) => g.Symbol.LookupParameter(n).AsDouble() * 30.48;
        var at = ((LocationPoint)g.Location).Point * 30.48;
        b.Revit.Do("select " + b.ByMark("C1").UniqueId);
        // With a structural column selected there is nothing to convert, so the command cancels.
        Assert.Equal(No, Run("ConvertCommand").Item1);
        b.Revit.Do("select " + g.UniqueId);
        Assert.Equal(Ok, Run("ConvertCommand").Item1);
        Assert.Null(d.GetElement(g.UniqueId));
        var cols = new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().ToElementIds();
        // Finds the new column by its base x, which must equal the generic's x exactly.
        var made = b.On(() => Extract.FromIds(d, cols, "2026")).Columns.Single(c => c.Base[0] == at.X);
        // The Width, Depth and Height of the generic become B, H and L, and the base keeps its y
        // and z.
        Assert.Equal((Cm("Width"), Cm("Depth"), Cm("Height"), at.Y, at.Z), (Math.Round(made.B, 6), Math.Round(made.H, 6), Math.Round(made.L, 6), made.Base[1], made.Base[2]));
        Assert.Equal(No, Run("ConvertCommand").Item1);
    }

    [Fact]
    public void Extract_measures_the_opening_of_a_diagonal_wall_along_the_wall()
    {
        var d = b.Fresh();
        var m1 = (Wall)b.ByMark("M1");
        var sym = ((FamilyInstance)new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().Single()).Symbol;
        var wall = Tx(d, () =>
        {
            // A 10 ft high structural wall at 45 degrees, from (20, 20) to (40, 40) in feet, with
            // the type and level of M1.
            var w = Wall.Create(d, Line.CreateBound(new XYZ(20, 20, 0), new XYZ(40, 40, 0)), m1.WallType.Id, m1.LevelId, 10, 0, false, true);
            var at = new XYZ(30, 30, 0);
            // The generic family, hosted in the new wall at its midpoint, acts as the opening.
            var hole = d.Create.NewFamilyInstance(at, sym, w, (Level)d.GetElement(m1.LevelId), StructuralType.NonStructural);
            // Turns it 45 degrees about the vertical through its point, in line with the wall.
            ElementTransformUtils.RotateElement(d, hole.Id, Line.CreateBound(at, at + XYZ.BasisZ), Math.PI / 4);
            return w;
        });
        var o = Assert.Single(b.On(() => Extract.FromIds(d, new List<ElementId> { wall.Id }, "2026")).Walls.Single().Openings);
        // S1 - S0 must equal the full Width in cm, so it is measured along the wall; measured
        // along x it would be only Width × cos 45°.
        Assert.Equal(sym.LookupParameter("Width").AsDouble() * 30.48, o.S1 - o.S0, 6);
    }

    [Fact]
    public void RebarCommand_hides_and_shows_rebar_and_Rebar3DCommand_makes_it_solid_in_a_3D_view()
    {
        var d = b.Fresh();
        Apply(PlanOf(d));
        var plan = ViewNamed(d, "Nivel 1"); var v3 = ViewNamed(d, "3D");
        var rebar = Category.GetCategory(d, BuiltInCategory.OST_Rebar).Id;
        // On a plan view RebarCommand hides the rebar category, and the next run, with the same
        // view still active, shows it again.
        Assert.Equal(Ok, Run("RebarCommand", plan).Item1);
        Assert.True(plan.GetCategoryHidden(rebar));
        Assert.Equal(Ok, Run("RebarCommand").Item1);
        Assert.False(plan.GetCategoryHidden(rebar));
        // A sheet is refused, and Rebar3DCommand refuses a plan view.
        Assert.Equal(No, Run("RebarCommand", Sheet(d)).Item1);
        Assert.Equal(No, Run("Rebar3DCommand", plan).Item1);

        var bars = new FilteredElementCollector(d).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
        Assert.NotEmpty(bars);
        // Starts the 3D view from a known state: rebar hidden and no bar unobscured.
        Tx(d, () => { v3.SetCategoryHidden(rebar, true); bars.ForEach(r => r.SetUnobscuredInView(v3, false)); return 0; });
        // In the 3D view the command shows the category and makes each bar unobscured; a second
        // run turns unobscured off again.
        Assert.Equal(Ok, Run("Rebar3DCommand", v3).Item1);
        Assert.False(v3.GetCategoryHidden(rebar));
        Assert.All(bars, r => Assert.True(r.IsUnobscuredInView(v3)));
        Assert.Equal(Ok, Run("Rebar3DCommand").Item1);
        Assert.All(bars, r => Assert.False(r.IsUnobscuredInView(v3)));
    }

    [Fact]
    public void UnarmedCommand_adds_its_filter_counts_the_elements_without_rebar_and_removes_it_on_a_second_run()
    {
        var d = b.Fresh();
        var v3 = ViewNamed(d, "3D");
        var plan = PlanOf(d);
        Apply(plan);
        // una losa arquitectónica sin armado: ni se cuenta ni se pinta
        var l1 = (Floor)b.ByMark("L1");
        // A 5 ft square floor at y 20 to 25 with L1's type and level, made non-structural by the
        // false argument.
        var sq = new[] { new XYZ(0, 20, 0), new XYZ(5, 20, 0), new XYZ(5, 25, 0), new XYZ(0, 25, 0) };
        var loop = new CurveLoop();
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(sq[i], sq[(i + 1) % 4]));
        var arq = Tx(d, () => Floor.Create(d, new List<CurveLoop> { loop }, l1.GetTypeId(), l1.LevelId, false, null, 0));
        // lo estructural del modelo inicial: lo que lleva marca, menos las columnas y zapatas que el plan armó con etiquetas
        var marked = new[] { "C1", "C2", "T1", "L1", "M1", "Z1" };
        var (res, text) = Run("UnarmedCommand", v3);
        Assert.Equal(Ok, res);
        // Six marked elements, less one column and one foundation in the plan, give 4 in the
        // printed count.
        Assert.Contains($"{marked.Length - plan.Columns.Count - plan.Foundations.Count} elementos sin armar", text);
        var f = new FilteredElementCollector(d).OfClass(typeof(ParameterFilterElement)).Single(x => x.Name == UnarmedCommand.FilterName).Id;
        Assert.Contains(f, v3.GetFilters());
        Tx(d, () => { v3.SetFilterVisibility(f, false); return 0; });      // lo que el filtro marca deja de verse
        // What the 3D view shows now: the architectural floor must stay visible, while L1, caught
        // by the filter, is hidden.
        var shown = b.On(() => new FilteredElementCollector(d, v3.Id).ToElementIds());
        Assert.Contains(arq.Id, shown);
        Assert.DoesNotContain(l1.Id, shown);
        // A second run with the 3D view still active takes the filter off again.
        Assert.Equal(Ok, Run("UnarmedCommand").Item1);
        Assert.DoesNotContain(f, v3.GetFilters());

        Assert.Equal(No, Run("UnarmedCommand", Sheet(d)).Item1);
        var lv = ViewNamed(d, "Nivel 1");
        // Once Nivel 1 has a view template, the command refuses that view and adds no filter to
        // it.
        Tx(d, () => lv.ViewTemplateId = lv.CreateViewTemplate().Id);
        Assert.Equal(No, Run("UnarmedCommand", lv).Item1);
        Assert.Empty(lv.GetFilters());
    }

    // ── Tools: lo que llaman los diálogos WPF (ColorCommand, JoinCommand, ParamsCommand, SelectCommand) ──
    static string Mark(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";

    [Fact]
    public void ColorBy_paints_each_value_with_its_legend_and_ResetColors_clears_it()
    {
        var d = b.Fresh();
        var v = ViewNamed(d, "3D");
        string[] cats = { "Structural Columns", "Structural Framing", "Generic Models" };
        var els = new FilteredElementCollector(d, v.Id).WhereElementIsNotElementType().Where(e => cats.Contains(e.Category?.Name)).ToList();
        // Runs twice and checks the second result, so a repeat must give the same values and still
        // leave a single legend view.
        b.On(() => Tools.ColorBy(d, v, cats, "Mark"));
        var res = b.On(() => Tools.ColorBy(d, v, cats, "Mark"));
        // The values come sorted, one per distinct Mark, with an empty mark shown as (vacío).
        Assert.Equal(els.Select(Mark).Order().Select(m => m == "" ? "(vacío)" : m), res.Select(x => x.value));
        // Colors are taken from Palette in order, one per value.
        Assert.Equal(Tools.Palette.Take(res.Count), res.Select(x => x.color));
        Assert.All(res, x => Assert.Equal(els.Count(e => Mark(e) == x.value.Replace("(vacío)", "")), x.count));
        foreach (var e in els)
        {
            var c = res.Single(x => x.value == (Mark(e) == "" ? "(vacío)" : Mark(e))).color;
            // The projection line color is the fill color at 60 percent, truncated, e.g. red 200
            // gives 120.
            Assert.Equal((byte)(c.Red * 0.6), v.GetElementOverrides(e.Id).ProjectionLineColor.Red);
        }
        var legend = new FilteredElementCollector(d).OfClass(typeof(ViewDrafting)).Single(x => x.Name == "Seldezo · Colores por Mark");
        var owned = new FilteredElementCollector(d).OwnedByView(legend.Id).ToList();
        // The legend holds one text note per value, written as the value, two spaces and the count
        // in brackets, and one filled region per value.
        Assert.Equal(res.Select(x => $"{x.value}  ({x.count})"), owned.OfType<TextNote>().Select(t => t.Text));
        Assert.Equal(res.Count, owned.OfType<FilledRegion>().Count());
        // ResetColors answers how many elements it cleared, which is every colored one.
        Assert.Equal(els.Count, b.On(() => Tools.ResetColors(d, v)));
        Assert.All(els, e => Assert.False(v.GetElementOverrides(e.Id).ProjectionLineColor.IsValid));
    }

    [Fact]
    public void AutoJoin_joins_what_intersects_with_the_earlier_category_cutting_and_switches_for_another_order()
    {
        var d = b.Fresh();
        var v = ViewNamed(d, "3D");
        var r = b.On(() => Tools.AutoJoin(d, v));
        var order = Tools.JoinOrder.ToList();
        var els = new FilteredElementCollector(d, v.Id).WhereElementIsNotElementType().Where(e => e.Category != null && order.Contains(e.Category.BuiltInCategory)).ToList();
        int Rank(Element e) => order.IndexOf(e.Category.BuiltInCategory);
        // Each joined pair appears once (lower id first) and is then reordered so that the element
        // whose category comes earlier in JoinOrder is first.
        var pairs = els.SelectMany(x => els.Where(y => x.Id.Value < y.Id.Value && JoinGeometryUtils.AreElementsJoined(d, x, y)).Select(y => Rank(x) <= Rank(y) ? (x, y) : (y, x))).ToList();
        Assert.Contains(pairs, p => Mark(p.Item1) == "T1" && Mark(p.Item2) == "C1");
        // On a fresh model every pair found is joined in this run, with none switched and no
        // errors.
        Assert.Equal((pairs.Count, pairs.Count, 0, 0), (r.Pairs, r.Joined, r.Switched, r.Errors.Count));
        // Where the two categories differ, the earlier one cuts.
        Assert.All(pairs.Where(p => Rank(p.Item1) != Rank(p.Item2)), p => Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(d, p.Item1, p.Item2)));
        order.Reverse();
        // With the order reversed nothing new joins; exactly the cross-category pairs are
        // switched, so the other element now cuts.
        var back = b.On(() => Tools.AutoJoin(d, v, order));
        var cross = pairs.Where(p => Rank(p.Item1) != Rank(p.Item2)).ToList();
        Assert.Equal((pairs.Count, 0, cross.Count), (back.Pairs, back.Joined, back.Switched));
        Assert.All(cross, p => Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(d, p.Item2, p.Item1)));
    }

    [Fact]
    public void SetParams_sets_prefixes_replaces_copies_and_numbers_by_position()
    {
        var d = b.Fresh();
        Element c1 = b.ByMark("C1"), c2 = b.ByMark("C2");
        var lv = new FilteredElementCollector(d).OfClass(typeof(Level)).First();
        var ids = new List<ElementId> { c2.Id, c1.Id, lv.Id };
        (int, int) Set(Tools.ParamJob j) { j.Param = "Comments"; return b.On(() => Tools.SetParams(d, ids, j)); }
        string[] Now() => new[] { c1, c2 }.Select(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString()).ToArray();
        // The default mode writes Value as it is; (2, 1) is the count of elements set and skipped,
        // the level being the one skipped.
        Assert.Equal((2, 1), Set(new() { Value = "X" }));
        Assert.Equal(new[] { "X", "X" }, Now());
        // prefijo puts Value before the current text and Value2 after it.
        Set(new() { Mode = "prefijo", Value = "P-", Value2 = "-S" });
        Assert.Equal(new[] { "P-X-S", "P-X-S" }, Now());
        // reemplazar swaps Value for Value2 inside the text.
        Set(new() { Mode = "reemplazar", Value = "X", Value2 = "Y" });
        Assert.Equal(new[] { "P-Y-S", "P-Y-S" }, Now());
        // copiar copies the parameter named in From, here Mark.
        Set(new() { Mode = "copiar", From = "Mark" });
        Assert.Equal(new[] { Mark(c1), Mark(c2) }, Now());
        // numerar writes Value, then the number padded to Digits, then Value2, counting from Start
        // by Step; c1 gets 05 although c2 comes first in ids.
        Set(new() { Mode = "numerar", Value = "N", Value2 = "a", Start = 5, Step = 5, Digits = 2 });
        Assert.Equal(new[] { "N05a", "N10a" }, Now());
    }

    [Fact]
    public void Select_filters_by_category_level_type_and_parameter_and_ParamNames_lists_what_can_be_read_or_written()
    {
        var d = b.Fresh();
        var v = ViewNamed(d, "3D");
        List<string> Sel(Tools.SelectQuery q) => b.On(() => Tools.Select(d, v, q)).Select(i => Mark(d.GetElement(i))).Order().ToList();
        // The expected marks are those of model elements in the 3D view that pass f.
        List<string> Marks(Func<Element, bool> f) => new FilteredElementCollector(d, v.Id).WhereElementIsNotElementType().Where(e => e.Category?.CategoryType == CategoryType.Model && f(e)).Select(Mark).Order().ToList();
        string Cat(string m) => b.ByMark(m).Category.Name;
        var cf = new List<string> { Cat("C1"), Cat("T1") };
        Assert.Equal(Marks(e => e.Category.Name == Cat("C1")), Sel(new() { Categories = { Cat("C1") } }));
        Assert.Equal(Marks(e => cf.Contains(e.Category.Name) && d.GetElement(e.LevelId)?.Name == "Nivel 2"), Sel(new() { Categories = cf, Level = "Nivel 2" }));
        var type = d.GetElement(b.ByMark("C1").GetTypeId()).Name;
        Assert.Equal(Marks(e => d.GetElement(e.GetTypeId())?.Name == type), Sel(new() { TypeContains = type }));
        // The type parameter b of an element's type, converted from feet to centimetres.
        double W(string m) => d.GetElement(b.ByMark(m).GetTypeId()).LookupParameter("b").AsDouble() * 30.48;
        // The midpoint of the C1 and T1 widths, written with a dot whatever the current culture;
        // for example, widths of 40 and 25 give 32.5.
        string mid = ((W("C1") + W("T1")) / 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Text tests on Mark ignore case (c1 finds C1, and c finds C1 and C2); vacío and lleno
        // test for an empty or a filled value; the numeric tests compare b with the value in cm.
        foreach (var (prm, op, val, want) in new[] { ("Mark", "=", "c1", "C1"), ("Mark", "!=", "C1", "C2 T1"), ("Mark", "contiene", "2", "C2"), ("Mark", "empieza", "c", "C1 C2"),
                     ("Mark", "vacío", "", ""), ("Mark", "lleno", "", "C1 C2 T1"), ("b", ">", mid, "C1 C2"), ("b", "<", mid, "T1"), ("b", ">=", $"{W("C1")}", "C1 C2"),
                     ("b", "<=", $"{W("T1")}", "T1"), ("b", "=", $"{W("T1")}", "T1") })
            Assert.Equal(want.Split(' ', StringSplitOptions.RemoveEmptyEntries), Sel(new() { Categories = cf, Param = prm, Op = op, Value = val }));
        // The generic model has no mark, so vacío picks it and it shows up as an empty mark.
        Assert.Equal(new[] { "" }, Sel(new() { Categories = { "Generic Models" }, Param = "Mark", Op = "vacío" }));

        var c1 = b.ByMark("C1");
        var (w, all) = b.On(() => (Tools.ParamNames(d, new[] { c1.Id }, true), Tools.ParamNames(d, new[] { c1.Id }, false)));
        // The writable names are the distinct names of the column's parameters that are not
        // read-only, sorted without regard to case.
        Assert.Equal(c1.Parameters.Cast<Parameter>().Where(p => !p.IsReadOnly).Select(p => p.Definition.Name).Distinct().Order(StringComparer.OrdinalIgnoreCase), w);
        // b, a type parameter, is listed as readable but not as writable.
        Assert.Contains("b", all);
        Assert.DoesNotContain("b", w);
        Assert.Subset(all.ToHashSet(), w.ToHashSet());
    }
}
