/*
 * Integration tests run the view and sheet generator against a live Revit document and then read
 * the document back to check what was made. Most tests first build a model with two rebar sets
 * through Armed and turn its snapshot into a ViewRequest through Rq. They then call Views.Run,
 * Views.Preview, Export.Dwg, Deferred.Schedule or Views.EnsureStandards and compare the returned
 * names and counts with sheets, viewports, dimensions, tags and templates queried from the
 * document. Snapshot values are in centimetres and Revit lengths are in feet, so comparisons
 * multiply or divide by 30.48.
 */
using System.Net.Http;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using NorviNix;

namespace Seldezo.Tests;

/// <summary>
/// The xUnit collection attribute puts these tests in the "revit" collection, so they run one after
/// another, and the constructor receives the Bridge instance that xUnit supplies.
/// </summary>
[Collection("revit")]
public class ViewsTests
{
    readonly Bridge b;
    public ViewsTests(Bridge b) { this.b = b; }

    // Modelo nuevo con armado (una barra en C1 y otra en T1) y su foto en cm.
    Snapshot Armed()
    {
        b.Fresh();
        // The snapshot is taken before Apply.Run, so the returned Snapshot describes the model
        // without the rebar that Armed adds afterwards.
        var s = b.On(() => Extract.FromIds(b.Doc, new FilteredElementCollector(b.Doc).WhereElementIsNotElementType().Select(e => e.Id).ToList(), "2026"));
        // First picks C1 among several columns, while Single on Beams throws unless the model has
        // exactly one beam.
        var c = s.Columns.First(x => x.Mark == "C1"); var t = s.Beams.Single();
        // P returns a new array, so c.Base and t.A are not modified; with Base {0,0,0}, B 30, H 40
        // and L 300, the column bar runs from {-10,-15,5} to {-10,-15,295}.
        double[] P(double[] p, double dx, double dy, double dz) => new[] { p[0] + dx, p[1] + dy, p[2] + dz };
        // The beam is passed as a PlanColumn too, and its Uid is what binds the T1-L set to the
        // beam; the beam bar runs from 25 cm past A to 25 cm before Bpt, at 5 - D below the beam's
        // points.
        var plan = new Plan { Columns = {
            new PlanColumn { Uid = c.Uid, Tag = c.Mark, Labels = new ElemLabels { Armado = "4#16" }, Sets = { new RebarSet { Mark = "C1-L", Dia = 16, Label = "4#16",
                Pts = { P(c.Base, 5 - c.B / 2, 5 - c.H / 2, 5), P(c.Base, 5 - c.B / 2, 5 - c.H / 2, c.L - 5) } } } },
            new PlanColumn { Uid = t.Uid, Tag = t.Mark, Sets = { new RebarSet { Mark = "T1-L", Dia = 16, Label = "2#16", Normal = new[] { 0.0, 0, 1 },
                Pts = { P(t.A, 25, 5 - t.W / 2, 5 - t.D), P(t.Bpt, -25, 5 - t.W / 2, 5 - t.D) } } } } } };
        // The later tag and visibility checks depend on both sets being placed, so the run must
        // report Ok here.
        Assert.True(b.On(() => Apply.Run(b.Ui, plan)).Ok);
        return s;
    }

    /// <summary>
    /// Cover is fixed at 4, so every column item built here has the same cover whatever the
    /// snapshot says.
    /// </summary>
    static ViewItem Col(ColumnDto c) => new() { Kind = "col", Tag = c.Mark, Uids = { c.Uid }, O = c.Base, Ax = c.Ax, B = c.B, H = c.H, L = c.L, Cover = 4 };
    /// <summary>
    /// The plan box spans from the smallest column base x and y to the largest column base x and
    /// the largest slab outline y, both at height z; Max on an empty Slabs sequence throws, so the
    /// model needs at least one slab.
    /// </summary>
    static ViewItem Plan(Snapshot s, string tag, double z) => new()
    {
        Kind = "plan", Tag = tag, O = new[] { s.Columns.Min(c => c.Base[0]), s.Columns.Min(c => c.Base[1]), z },
        E = new[] { s.Columns.Max(c => c.Base[0]), s.Slabs.Max(l => l.Outer.Max(p => p[1])), z }, Uids = s.Columns.Select(c => c.Uid).Concat(s.Beams.Select(x => x.Uid)).ToList(),
    };
    // Columna C1, trabe T1 (un corte a media luz), planta general del nivel de la trabe y zapata.
    static ViewRequest Rq(Snapshot s, SheetSet set = null)
    {
        // Single on beams and foundations throws unless the model has exactly one of each.
        var t = s.Beams.Single(); var f = s.Foundations.Single();
        // The station is the midpoint of A and Bpt, coordinate by coordinate; for A {0,0,300} and
        // Bpt {600,0,300} it is {300,0,300}.
        return new ViewRequest { SheetSet = set, Items = {
            Col(s.Columns.First(x => x.Mark == "C1")),
            new ViewItem { Kind = "beam", Tag = t.Mark, Uids = { t.Uid }, A = t.A, E = t.Bpt, W = t.W, D = t.D, Level = t.Level, Cover = 4,
                Stations = { t.A.Zip(t.Bpt, (p, q) => (p + q) / 2).ToArray() } },
            Plan(s, "N2", t.A[2]),
            new ViewItem { Kind = "foot", Tag = f.Mark, Uids = { f.Uid }, Fc = f.Fc, Cover = 5 } } };
    }

    List<ViewSheet> Sheets() => b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList());
    List<string> Placed(ViewSheet sh) => b.On(() => sh.GetAllPlacedViews().Select(i => b.Doc.GetElement(i).Name).ToList());
    /// <summary>
    /// Type matching is exact through Contains on the Type array, so elements whose runtime type
    /// only derives from a listed type are not counted.
    /// </summary>
    int Count(params Type[] ts) => b.On(() => new FilteredElementCollector(b.Doc).WhereElementIsNotElementType().Count(e => ts.Contains(e.GetType())));
    /// <summary>
    /// Sorted ids let two calls be compared for an unchanged set of elements.
    /// </summary>
    List<long> Ids() => b.On(() => new FilteredElementCollector(b.Doc).Select(e => e.Id.Value).OrderBy(i => i).ToList());
    /// <summary>
    /// Throws KeyNotFoundException for a missing key and InvalidCastException when the stored value
    /// is not of type T.
    /// </summary>
    static T Read<T>(Dictionary<string, object> d, string k) => (T)d[k];

    [Fact]
    public void Run_gives_each_item_its_views_on_numbered_sheets_counts_its_notes_and_replaces_the_previous_set()
    {
        var s = Armed();
        var rq = Rq(s);
        var r = b.On(() => Views.Run(b.Ui, rq));
        Assert.True(r.Ok, string.Join("; ", r.Errors));
        // Plan items are skipped because their views are named by level, as checked next, not by
        // tag.
        foreach (var it in rq.Items.Where(i => i.Kind != "plan"))
            Assert.Contains(r.Views, v => v.StartsWith($"Seldezo {it.Tag} "));
        Assert.Contains("Seldezo Planta estructural N2", r.Views);
        // The foundation plan is expected although no item in the request has that kind.
        Assert.Contains("Seldezo Planta de cimentación", r.Views);

        // una hoja por llave (más la planta de cimentación y el resumen de acero), marcada y numerada por serie
        var sheets = Sheets();
        // Items sharing a SheetKey collapse in the set, and "fplan" and "steel" are added because
        // those sheets appear without an item of their own.
        var keys = rq.Items.Select(Views.SheetKey).Append("fplan").Append("steel").ToHashSet();
        Assert.Equal(keys, sheets.Select(sh => b.On(() => Params.S(sh, Params.Hoja))).ToHashSet());
        // Each entry of r.Sheets is the sheet number and sheet name joined by one space.
        Assert.Equal(r.Sheets.OrderBy(x => x), sheets.Select(sh => sh.SheetNumber + " " + sh.Name).OrderBy(x => x));
        var prefix = new SheetSet().Prefix;
        // With a prefix p, numbers such as p + "101" pass and p + "1010" does not.
        Assert.All(sheets, sh => Assert.Matches("^" + prefix + @"[0-9]\d\d$", sh.SheetNumber));
        // Views whose names start with "Seldezo ·" are returned but are not on any sheet, and the
        // sorted lists must be equal, so each other view is placed once.
        Assert.Equal(r.Views.Where(v => !v.StartsWith("Seldezo ·")).OrderBy(x => x), sheets.SelectMany(Placed).OrderBy(x => x));
        // en ventanas del tipo sin título
        Assert.All(b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(Viewport)).Select(vp => b.Doc.GetElement(vp.GetTypeId())).ToList()),
            t => Assert.Equal(0, t.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL).AsInteger()));

        // las cotas y rótulos contados son los que quedaron en el modelo
        Assert.Equal(Count(typeof(Dimension)), r.Dims);
        // Equality with a model-wide count means the run's reported totals cover every text note,
        // tag and dimension of those exact types in the document.
        Assert.Equal(Count(typeof(TextNote), typeof(IndependentTag)), r.Tags);
        // cada vista de detalle acota su pieza con las medidas de la foto
        var (c, t, f) = (s.Columns.First(x => x.Mark == "C1"), s.Beams.Single(), s.Foundations.Single());
        // The beam length is the straight distance from A to Bpt; for A {0,0,0} and Bpt
        // {300,400,0} it is 500.
        var want = new Dictionary<string, double[]>
        {
            [$"Seldezo {c.Mark} Alzado"] = new[] { c.B, c.L }, [$"Seldezo {c.Mark} Corte"] = new[] { c.B, c.H },
            [$"Seldezo {t.Mark} Alzado"] = new[] { Math.Sqrt(t.A.Zip(t.Bpt, (p, q) => (p - q) * (p - q)).Sum()), t.D }, [$"Seldezo {t.Mark} Corte A"] = new[] { t.W, t.D },
            [$"Seldezo {f.Mark} Planta"] = new[] { f.Lx, f.Ly }, [$"Seldezo {f.Mark} Corte"] = new[] { f.Lx, f.H },
        };
        // Each listed view must hold exactly as many dimension lines as expected values, with
        // lengths matching after the feet-to-cm conversion and rounding to 6 places; the cut-plane
        // check that follows works in feet, so a column with base z 0 and L 300 must cut at 150 /
        // 30.48 ≈ 4.92126.
        foreach (var (name, cm) in want)
            Assert.Equal(cm.Select(x => Math.Round(x, 6)).OrderBy(x => x), b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(Dimension))
                .Where(d => b.Doc.GetElement(d.OwnerViewId).Name == name).SelectMany(d => d.get_Geometry(new Options()).OfType<Line>())
                .Select(l => Math.Round(l.Length * 30.48, 6)).OrderBy(x => x).ToList()));
        // y rotula la barra de su pieza con el rótulo de la barra
        foreach (var (view, host) in new[] { ($"Seldezo {c.Mark} Alzado", c.Uid), ($"Seldezo {t.Mark} Alzado", t.Uid) })
            Assert.Single(b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(g => b.Doc.GetElement(g.OwnerViewId).Name == view).Select(g => b.Doc.GetElement(g.GetTaggedLocalElementIds().First())).OfType<Rebar>()
                .Where(rb => rb.GetHostId() == b.Doc.GetElement(host).Id && Params.S(rb, Params.Rotulo) == rb.get_Parameter(Params.EtiquetaGuid).AsString()).ToList()));
        // el corte de la columna corta su planta a media altura
        Assert.Equal((c.Base[2] + c.L / 2) / 30.48, b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => v.Name == $"Seldezo {c.Mark} Corte").Select(v => v.GenLevel.Elevation + v.GetViewRange().GetOffset(PlanViewPlane.CutPlane)).Single()), 6);
        // y de las barras sólo muestra las de su pieza (las ajenas, por el filtro de su partición)
        foreach (var (view, host) in new[] { ($"Seldezo {c.Mark} Alzado", c.Uid), ($"Seldezo {t.Mark} Alzado", t.Uid) })
            Assert.Equal(new[] { host }, b.On(() => new FilteredElementCollector(b.Doc, new FilteredElementCollector(b.Doc).OfClass(typeof(View)).First(v => v.Name == view).Id)
                .OfClass(typeof(Rebar)).Cast<Rebar>().Select(rb => b.Doc.GetElement(rb.GetHostId()).UniqueId).Distinct().ToList()));

        // Running the same request again tests replacement rather than addition.
        var r2 = b.On(() => Views.Run(b.Ui, rq));
        Assert.True(r2.Ok, string.Join("; ", r2.Errors));
        Assert.Equal(r.Sheets, r2.Sheets);
        // No sheet id survives the second run, so the first set was removed and a new one was
        // made.
        Assert.Empty(Sheets().Select(x => x.Id).Intersect(sheets.Select(x => x.Id)));
        // Equal counts show that the old set was removed rather than kept next to the new one.
        Assert.Equal(sheets.Count, Sheets().Count);
    }

    [Fact]
    public void General_section_dimensions_its_grids_even_without_a_linear_dimension_style()
    {
        b.Fresh();
        b.On(() => { using var t = new Transaction(b.Doc, "ejes, sin estilos de cota"); t.Start();
            // Grid x positions are given in cm and divided by 30.48, while the y ends -5 and 20
            // are already in feet.
            foreach (var (n, x) in new[] { ("1", 100.0), ("2", 400.0) }) Grid.Create(b.Doc, Line.CreateBound(new XYZ(x / 30.48, -5, 0), new XYZ(x / 30.48, 20, 0))).Name = n;
            // Every DimensionType is deleted, so the generator must still dimension the grids when
            // no linear dimension style exists.
            b.Doc.Delete(new FilteredElementCollector(b.Doc).OfClass(typeof(DimensionType)).ToElementIds()); return t.Commit(); });
        // The section line runs at y 200 from x -100 to 600, crossing both grids.
        var r = b.On(() => Views.Run(b.Ui, new ViewRequest { Items = { new ViewItem { Kind = "gsec", Tag = "G", A = new[] { -100, 200, 0.0 }, E = new[] { 600, 200, 0.0 }, D = 300 } } }));
        // The test takes horizontal dimensions in that view and subtracts 2 ft (60.96 cm) from
        // their curve length, so a curve of 360.96 cm matches the 300 cm between grids 1 and 2.
        Assert.True(r.Ok, string.Join("; ", r.Errors));
        // la cota de ejes corre en horizontal, de un eje al otro
        Assert.Contains(300.0, b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(d => b.Doc.GetElement(d.OwnerViewId).Name == "Seldezo Corte general G" && Math.Abs(((Line)d.Curve).Direction.Z) < 1e-9)
            .Select(d => Math.Round(((Line)d.Curve).Length * 30.48 - 2 * 30.48, 6)).ToList()));
    }

    [Fact]
    public void Sheets_numbering_follows_prefix_series_explicit_numbers_and_skips_taken_ones()
    {
        var s = Armed();
        const string p = "S-";
        var taken = p + "101";
        // A sheet numbered S-101 is created beforehand, so the generator must avoid that number.
        b.On(() => { using var t = new Transaction(b.Doc, "hoja ajena"); t.Start(); ViewSheet.Create(b.Doc, ElementId.InvalidElementId).SheetNumber = taken; t.Commit(); return 0; });
        // la trabe trae número: va primero y lo conserva; la columna pide uno ya tomado por otra hoja
        var set = new SheetSet { Prefix = p, Sheets = { new SheetSpec { Key = "beam:" + s.Beams[0].Level, Number = p + "501", Title = "VIGAS" }, new SheetSpec { Key = "col", Number = taken } } };
        // The beam sheet brings S-501 and keeps it, and the column sheet asks for the taken S-101.
        var r = b.On(() => Views.Run(b.Ui, Rq(s, set)));
        // The column sheet gets S-101a, the next free number after the taken S-101; the N2 plan
        // and the foundation plan take S-102 and S-103 in series 1; the footing takes S-502
        // because S-501 is used; the steel summary opens series 6 at S-601.
        Assert.Equal(new[] { $"{p}501 VIGAS", $"{taken}a COLUMNAS", $"{p}102 PLANTA N2", $"{p}103 PLANTA DE CIMENTACIÓN", $"{p}502 CIMENTACIÓN", $"{p}601 RESUMEN DE ACERO" }, r.Sheets);
        // The warning names both the requested number and the number actually given.
        Assert.Contains(r.Warnings, w => w.Contains(taken) && w.Contains(taken + "a"));

        // correlativo: prefijo + número, saltando los tomados
        r = b.On(() => Views.Run(b.Ui, Rq(s, new SheetSet { Prefix = p, Mode = "seq", Sheets = { new SheetSpec { Key = "col", Number = p + "02" } } })));
        // Six sheets are made, so in "seq" mode the numbers, once sorted, are S-01 to S-06, with
        // the explicit S-02 among them.
        Assert.Equal(Enumerable.Range(1, 6).Select(i => p + i.ToString("00")), r.Sheets.Select(x => x.Split(' ')[0]).OrderBy(x => x));
    }

    [Fact]
    public void Sheet_series_by_kind_and_Bump_keeps_the_digits_width_and_suffix()
    {
        // The private static rule is fetched by reflection; GetMethod returns null for a missing
        // name and CreateDelegate throws when the signature differs from T.
        T Rule<T>(string n) where T : Delegate => typeof(Views).GetMethod(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).CreateDelegate<T>();
        var series = Rule<Func<string, int>>("SeriesOf");
        // The expected series are 0 for notes; 1 for plan, fplan and slab; 3 for gsec; 5 for foot,
        // col, beam and conf; and 6 for steel; keys such as "plan:N1" are classified by their
        // kind.
        Assert.Equal(new[] { 0, 1, 1, 1, 3, 5, 5, 5, 5, 6 }, new[] { "notes", "plan:N1", "fplan", "slab:L1", "gsec", "foot", "col", "beam:Nivel 2", "conf", "steel" }.Select(series));
        var bump = Rule<Func<string, int, string>>("Bump");
        // Bump by 0 leaves E-099 as it is, by 1 it keeps three digits (E-100), by 3 it keeps the
        // suffix (A-09b to A-12b), and a name without digits gets a hyphen and a number (X to
        // X-3).
        Assert.Equal(new[] { "E-099", "E-100", "A-12b", "X-3" }, new[] { bump("E-099", 0), bump("E-099", 1), bump("A-09b", 3), bump("X", 2) });
    }

    [Fact]
    public void Sheets_group_the_views_by_SheetKey()
    {
        var s = Armed();
        // Plans at levels N1 and N2 produce separate keys, while all columns share "col".
        var rq = new ViewRequest { Items = s.Columns.Select(Col).Append(Plan(s, "N1", 0)).Append(Plan(s, "N2", s.Beams[0].A[2])).ToList() };
        var r = b.On(() => Views.Run(b.Ui, rq));
        Assert.True(r.Ok, string.Join("; ", r.Errors));
        // ToDictionary throws on a repeated Hoja value, so this line also checks that each key has
        // only one sheet.
        var byKey = Sheets().ToDictionary(sh => b.On(() => Params.S(sh, Params.Hoja)), Placed);
        // The steel summary sheet is made although no item in the request maps to it.
        Assert.Equal(rq.Items.Select(Views.SheetKey).Append("steel").Distinct().Count(), byKey.Count);
        Assert.Equal(s.Columns.SelectMany(c => new[] { $"Seldezo {c.Mark} Alzado", $"Seldezo {c.Mark} Corte" }).OrderBy(x => x), byKey["col"].OrderBy(x => x));
        Assert.Equal(new[] { "Seldezo Planta estructural N1" }, byKey["plan:N1"]);
        Assert.Equal(new[] { "Seldezo Planta estructural N2" }, byKey["plan:N2"]);
    }

    [Fact]
    public void Sheets_start_a_new_row_when_a_group_does_not_fit_and_warn_when_it_is_wider_than_a_sheet()
    {
        var s = Armed();
        var c = s.Columns.First(x => x.Mark == "C1");
        // Every item is a copy of C1 with its tag renumbered, so all items have the same size.
        ViewRequest Cols(int n) => new() { Items = Enumerable.Range(1, n).Select(i => { var it = Col(c); it.Tag = "C" + i; return it; }).ToList() };
        // Each tuple pairs the viewport's outline with its sheet's outline, so placement can be
        // checked against the paper edges.
        List<(string name, Outline box, BoundingBoxUV paper)> Laid() => b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(Viewport)).Cast<Viewport>()
            .Select(vp => (b.Doc.GetElement(vp.ViewId).Name, vp.GetBoxOutline(), ((ViewSheet)b.Doc.GetElement(vp.SheetId)).Outline)).ToList());

        // ocho cortes caben en una fila; sus alzados, no tras ellos: bajan a la fila siguiente de la misma hoja
        var r = b.On(() => Views.Run(b.Ui, Cols(8)));
        Assert.Empty(r.Warnings.Where(w => w.Contains("no cabe")));
        Assert.Single(Sheets().Where(sh => b.On(() => Params.S(sh, Params.Hoja)) == "col"));
        // A viewport fits when its right edge is inside the sheet's maximum U and its bottom is
        // above the sheet's minimum V.
        Assert.All(Laid(), q => Assert.True(q.box.MaximumPoint.X <= q.paper.Max.U && q.box.MinimumPoint.Y >= q.paper.Min.V, q.name + " se sale de la hoja"));
        // Two distinct viewport top heights mean that the sections and the elevations sit in two
        // rows.
        Assert.Equal(2, Laid().Select(q => Math.Round(q.box.MaximumPoint.Y, 6)).Distinct().Count());

        // doce cortes no caben en ninguna hoja: se avisa, y los alzados van a otra
        r = b.On(() => Views.Run(b.Ui, Cols(12)));
        // With twelve copies even a single row is wider than the sheet, which triggers the
        // warning.
        Assert.Contains(r.Warnings, w => w.Contains("no cabe en una hoja"));
        Assert.Equal(2, Sheets().Count(sh => b.On(() => Params.S(sh, Params.Hoja)) == "col"));
    }

    [Fact]
    public void Preview_writes_one_png_per_sheet_served_under_prev_and_leaves_the_model_as_it_was()
    {
        var s = Armed();
        // The element ids are saved so the next steps can check that the preview leaves the model
        // unchanged.
        var before = Ids();
        var p = b.On(() => Views.Preview(b.Ui, Rq(s)));
        Assert.True(p.Ok, string.Join("; ", p.Errors));
        Assert.Equal(before, Ids());
        // Each entry of p.Sheets is also the file name of one image in PreviewDir.
        Assert.Equal(p.Sheets.OrderBy(x => x), Directory.GetFiles(Views.PreviewDir, "*.png").Select(Path.GetFileName).OrderBy(x => x));
        var r = b.On(() => Views.Run(b.Ui, Rq(s)));
        // The preview must predict the same sheet, tag and dimension totals as a real run of the
        // same request.
        Assert.Equal((r.Sheets.Count, r.Tags, r.Dims), (p.Sheets.Count, p.Tags, p.Dims));

        using var http = new HttpClient();
        // Result blocks until the download finishes; the sheet name is escaped because it contains
        // spaces.
        var png = http.GetByteArrayAsync("http://localhost:51791/prev/" + Uri.EscapeDataString(p.Sheets[0])).Result;
        Assert.Equal(File.ReadAllBytes(Path.Combine(Views.PreviewDir, p.Sheets[0])), png);
        // Checks the first four bytes against a fixed signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
    }

    [Fact]
    public void Dwg_exports_each_Seldezo_sheet_and_without_them_asks_for_the_drawings_first()
    {
        var s = Armed();
        // A sheet the generator did not make is present, and it alone must not satisfy the export.
        b.On(() => { using var t = new Transaction(b.Doc, "hoja ajena"); t.Start(); ViewSheet.Create(b.Doc, ElementId.InvalidElementId); t.Commit(); return 0; });
        var none = b.On(() => Export.Dwg(b.Ui, new Export.DwgRequest { Open = false }));
        Assert.False(Read<bool>(none, "ok"));
        // The export reports failure with this message while only that other sheet exists.
        Assert.Contains("genera los planos primero", Read<string>(none, "error"));

        var r = b.On(() => Views.Run(b.Ui, Rq(s)));
        var d = b.On(() => Export.Dwg(b.Ui, new Export.DwgRequest { Open = false }));
        Assert.True(Read<bool>(d, "ok"));
        var dir = Read<string>(d, "dir");
        // The output folder lies under Bridge.Home and its name begins with the current date in
        // yyyy-MM-dd form.
        Assert.StartsWith(Bridge.Home, dir);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Path.GetFileName(dir));
        // One file per generated sheet, named after the sheet's number and name.
        Assert.Equal(r.Sheets.Select(x => x + ".dwg").OrderBy(x => x), Read<List<string>>(d, "files").OrderBy(x => x));
        Assert.All(Read<List<string>>(d, "files"), f => Assert.True(File.Exists(Path.Combine(dir, f)), f));
    }

    [Fact]
    public void Deferred_runs_the_drawing_kinds_on_the_Revit_thread_and_writes_their_results()
    {
        var s = Armed();
        var dir = Directory.CreateDirectory(Path.Combine(Bridge.Home, "diferido")).FullName;
        var rq = Path.Combine(dir, "rq.json");
        File.WriteAllText(rq, Json.Write(Rq(s)));
        JsonElement Job(string kind, string inPath)
        {
            var outPath = Path.Combine(dir, kind + ".json");
            Assert.Equal("programado", Deferred.Schedule(kind, inPath, outPath));
            // Polls every 50 ms, up to 600 times (about 30 s); if the output never appears, the
            // read below throws.
            for (int i = 0; i < 600 && !File.Exists(outPath); i++) Thread.Sleep(50);
            // After the file appears, the loop waits another 100 ms before reading it.
            Thread.Sleep(100);
            var j = JsonDocument.Parse(File.ReadAllText(outPath)).RootElement;
            Assert.True(j.GetProperty("ok").GetBoolean(), j.ToString());
            return j;
        }
        List<string> Names(JsonElement j, string k) => j.GetProperty(k).EnumerateArray().Select(x => x.GetString()).ToList();

        var sheets = Names(Job("views", rq), "sheets");
        Assert.NotEmpty(sheets);
        var pngs = Names(Job("preview", rq), "sheets");
        Assert.Equal(sheets.Count, pngs.Count(x => File.Exists(Path.Combine(Views.PreviewDir, x))));
        // The dwg job takes an empty input path and works from the sheets that already exist.
        Assert.Equal(sheets.Select(x => x + ".dwg").OrderBy(x => x), Names(Job("dwg", ""), "files").OrderBy(x => x));
        // The print input is the comma-separated sheet numbers, taken as the text before the first
        // space of each name.
        var pr = Names(Job("print", string.Join(",", sheets.Select(x => x.Split(' ')[0]))), "files");
        Assert.Equal(sheets.Count, pr.Count(f => f.EndsWith(".pdf")));
        Assert.Equal(sheets.Count, pr.Count(f => f.EndsWith(".dwg")));
    }

    [Fact]
    public void EnsureStandards_makes_the_templates_the_filters_and_the_foundation_legend_once_and_remakes_them_on_refresh()
    {
        b.Fresh();
        var z = b.ByMark("Z1");
        const string clave = "Z-1";
        // -50 cm expressed in feet, which is how the Ndz parameter is set.
        double ndz = -50 / 30.48;
        b.On(() =>
        {
            using var t = new Transaction(b.Doc, "claves"); t.Start();
            Params.Ensure(b.Doc);
            // The null-conditional call skips the type mark when the type has no such parameter.
            b.Doc.GetElement(z.GetTypeId()).get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.Set(clave);
            Params.Set(z, Params.Clave, clave); Params.Get(z, Params.Ndz).Set(ndz);
            t.Commit(); return 0;
        });
        var views = b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).Select(v => v.Name).ToList());
        List<(string Name, long Id)> Tpls() => b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).Select(v => (v.Name, v.Id.Value)).OrderBy(x => x.Name).ToList());

        // On the first call the only messages expected are template-creation notices.
        Assert.Empty(b.On(() => Views.EnsureStandards(b.Doc)).Where(x => !x.StartsWith("Se creó la plantilla")));
        Assert.Equal(new[] { "Seldezo · Armado", "Seldezo · Cimentación por tipo", "Seldezo · Planta de cimentación", "Seldezo · Planta general" }, Tpls().Select(x => x.Name));
        // zapatas y varillas visibles sólo en las plantillas que las piden
        var cats = new[] { BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Rebar }.Select(c => new ElementId(c)).ToList();
        // Each string shows whether foundations and rebar are hidden, in that order, for the
        // templates sorted by name: Armado "10" (rebar shown), the two foundation templates "01"
        // (foundations shown), and Planta general "11" (both hidden).
        Assert.Equal(new[] { "10", "01", "01", "11" }, Tpls().Select(x => b.On(() => string.Concat(cats.Select(c => ((View)b.Doc.GetElement(new ElementId(x.Id))).GetCategoryHidden(c) ? "1" : "0")))));
        var filters = b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(ParameterFilterElement)).Select(f => f.Name).ToList());
        Assert.Contains("Seldezo · No estructural", filters);
        Assert.Contains("Seldezo · Zapata " + clave, filters);
        var legend = b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(ViewDrafting)).Single());
        // The legend is the only non-template view added by the call.
        Assert.Equal(views.Append(legend.Name).OrderBy(x => x), b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).Select(v => v.Name).OrderBy(x => x).ToList()));
        var notes = b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(TextNote)).Cast<TextNote>().Where(n => n.OwnerViewId == legend.Id).Select(n => n.Text).ToList());
        // The note shows the key and the depth in metres; -50 / 30.48 × 0.3048 = -0.5, formatted
        // with an explicit sign as "-0.50".
        Assert.Equal(new[] { $"{clave} (NDZ {(ndz * 0.3048).ToString("+0.00;-0.00", System.Globalization.CultureInfo.InvariantCulture)} m)" }, notes);
        Assert.Equal(1, b.On(() => new FilteredElementCollector(b.Doc).OfClass(typeof(FilledRegion)).Count(r => r.OwnerViewId == legend.Id)));

        var ids = Tpls();
        b.On(() => Views.EnsureStandards(b.Doc));
        // A second call without refresh keeps the same names and ids, so nothing is remade.
        Assert.Equal(ids, Tpls());
        b.On(() => Views.EnsureStandards(b.Doc, true));
        Assert.Equal(ids.Select(x => x.Name), Tpls().Select(x => x.Name));
        // With refresh the names stay the same but no id carries over, so every template was
        // replaced.
        Assert.Empty(Tpls().Select(x => x.Id).Intersect(ids.Select(x => x.Id)));
    }
}
