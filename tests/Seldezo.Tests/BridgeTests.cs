// Las rutas del puente (issue 3) a través del anfitrión en marcha, y su arranque.
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using NorviNix;

namespace Seldezo.Tests;

/// <summary>
/// Joins the "revit" collection, so xUnit hands each class in it the one Bridge fixture, with its
/// host and temporary home folder, and disposes that fixture at the end.
/// </summary>
[Collection("revit")]
public class BridgeTests
{
    readonly Bridge b;
    public BridgeTests(Bridge b) { this.b = b; }
    /// <summary>
    /// A separate client that keeps the raw response, so status codes, content types and binary
    /// bodies can be checked; Bridge.Get parses every body as JSON and would throw on a PNG.
    /// </summary>
    static readonly HttpClient Raw = new() { BaseAddress = new Uri(BridgeServer.Url) };
    static HttpResponseMessage Fetch(string path) => Raw.GetAsync(path).Result;
    /// <summary>
    /// Reads the "uid" of each array item in order; Assert.Equal compares these arrays in order, so
    /// the order in which the bridge lists elements matters.
    /// </summary>
    static string[] Uids(JsonElement list) => list.EnumerateArray().Select(e => e.GetProperty("uid").GetString()).ToArray();

    [Fact]
    public void Ping_gives_the_revit_version_and_the_open_document()
    {
        // Reopens the initial model, so changes that earlier tests made in the shared host do not
        // show up here.
        b.Fresh();
        var r = Bridge.Get("/api/ping");
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal(b.Revit.App.VersionNumber, r.GetProperty("revit").GetString());
        Assert.Equal(b.Doc.Title, r.GetProperty("document").GetString());
    }

    [Fact]
    public void Log_appends_the_panel_lines_to_app_log()
    {
        // A fresh GUID makes the line unique, so finding it proves that this request wrote it and
        // not an earlier run.
        var line = "fallo " + Guid.NewGuid();
        Assert.True(Bridge.Post("/api/log", new { lines = new[] { line } }).GetProperty("ok").GetBoolean());
        // Only the last line of app.log is read, so the bridge must have written the line, with
        // its "[panel] " prefix, before it answered.
        Assert.Contains("[panel] " + line, File.ReadAllLines(Path.Combine(Bridge.AppData, "app.log")).Last());
    }

    [Fact]
    public void A_selection_change_fills_the_inbox_and_selection_reads_it()
    {
        b.Fresh();
        var c1 = b.ByMark("C1").UniqueId;
        // The sequence number is read before the selection, so the after= query below sees only
        // what this selection caused.
        int seq = Bridge.Get("/api/inbox").GetProperty("seq").GetInt32();
        b.Revit.Do("select " + c1);
        var inbox = Bridge.Get("/api/inbox?after=" + seq);
        int now = inbox.GetProperty("seq").GetInt32();
        Assert.True(now > seq);
        Assert.Equal(new[] { c1 }, Uids(inbox.GetProperty("snapshot").GetProperty("columns")));
        // When after is the latest number, the inbox answer has no snapshot property, because
        // nothing newer exists.
        Assert.False(Bridge.Get("/api/inbox?after=" + now).TryGetProperty("snapshot", out _));   // nada nuevo
        var sel = Bridge.Get("/api/selection");
        Assert.Equal(new[] { c1 }, Uids(sel.GetProperty("columns")));
        Assert.Equal(b.Doc.Title, sel.GetProperty("document").GetString());
    }

    [Fact]
    public void All_reads_every_structural_element_of_the_model()
    {
        b.Fresh();
        var all = Bridge.Get("/api/all");
        // The expected uids come from one collector per category, in its order, so the route must
        // list each group in that same order.
        string[] Of(BuiltInCategory c) => b.On(() => new FilteredElementCollector(b.Doc).OfCategory(c).WhereElementIsNotElementType().Select(e => e.UniqueId).ToArray());
        Assert.Equal(Of(BuiltInCategory.OST_StructuralColumns), Uids(all.GetProperty("columns")));
        Assert.Equal(Of(BuiltInCategory.OST_StructuralFraming), Uids(all.GetProperty("beams")));
        Assert.Equal(Of(BuiltInCategory.OST_Floors), Uids(all.GetProperty("slabs")));
        Assert.Equal(Of(BuiltInCategory.OST_StructuralFoundation), Uids(all.GetProperty("foundations")));
        Assert.Equal(Of(BuiltInCategory.OST_Walls), Uids(all.GetProperty("walls")));
    }

    [Fact]
    public void Inspect_lists_the_seldezo_rebar_of_each_host()
    {
        b.Fresh();
        var (c1, c2) = (b.ByMark("C1"), b.ByMark("C2"));
        // V1 has three bars spaced 10 apart; V2 leaves N and S unset and so takes whatever
        // RebarSet gives by default.
        var set = new RebarSet { Mark = "V1", Dia = 16, N = 3, S = 10, Pts = { new[] { -15.0, -15, 5 }, new[] { -15.0, -15, 295 } }, Normal = new[] { 0.0, 1, 0 } };
        var other = new RebarSet { Mark = "V2", Dia = 12, Pts = { new[] { 15.0, 15, 5 }, new[] { 15.0, 15, 295 } }, Normal = new[] { 0.0, 1, 0 } };
        var plan = new Plan { Columns = { new PlanColumn { Uid = c1.UniqueId, Tag = "C1", Sets = { set, other } } } };
        Assert.Empty(b.On(() => Apply.Run(b.Ui, plan)).Errors);
        b.On(() =>   // un armado que no es de Seldezo: cuenta en el total, no en la lista
        {
            using var t = new Transaction(b.Doc, "ajeno"); t.Start();
            // Finds the V2 bar by the comment that Apply left on it, which ends in the set mark,
            // and overwrites that comment with "manual"; inspect then counts the bar in total but
            // leaves it out of rebars.
            RebarHostData.GetRebarHostData(c1).GetRebarsInHost().First(r => r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString().EndsWith("V2"))
                .get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("manual");
            return t.Commit();
        });
        var generic = b.On(() => new FilteredElementCollector(b.Doc).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().First().UniqueId);
        // Four cases come back in the same order: C1 with rebar, C2 without, a uid that matches no
        // element, and a generic model that cannot host rebar.
        var r = Bridge.Post("/api/inspect", new { uids = new[] { c1.UniqueId, c2.UniqueId, "no-existe", generic } }).EnumerateArray().ToArray();

        Assert.Equal("C1", r[0].GetProperty("mark").GetString());
        Assert.Equal(2, r[0].GetProperty("total").GetInt32());
        var bar = Assert.Single(r[0].GetProperty("rebars").EnumerateArray());
        Assert.Equal(set.Dia, bar.GetProperty("diaMm").GetDouble(), 6);
        Assert.Equal(set.N, bar.GetProperty("positions").GetInt32());
        Assert.EndsWith(set.Mark, bar.GetProperty("comment").GetString());
        var p0 = bar.GetProperty("curves")[0][0].EnumerateArray().Select(v => v.GetDouble());
        Assert.Equal(set.Pts[0], p0);
        var bb = b.On(() => c1.get_BoundingBox(null));
        // The bounding box is in feet, and times 30.48 gives centimetres; a 40 cm column, about
        // 1.3123 ft wide, gives 40.00 when rounded to two places, which must match max minus min
        // along X.
        Assert.Equal(Math.Round((bb.Max.X - bb.Min.X) * 30.48, 2), r[0].GetProperty("max")[0].GetDouble() - r[0].GetProperty("min")[0].GetDouble(), 2);
        Assert.Equal(0, r[1].GetProperty("total").GetInt32());
        Assert.Equal("no existe", r[2].GetProperty("error").GetString());
        Assert.Equal("no aloja armado", r[3].GetProperty("error").GetString());
    }

    [Fact]
    public void Params_lists_the_parameters_of_the_host()
    {
        b.Fresh();
        var c1 = b.ByMark("C1");
        // Unlike inspect, params drops the unknown uid instead of answering an error entry, so
        // exactly one item comes back.
        var h = Assert.Single(Bridge.Post("/api/params", new { uids = new[] { c1.UniqueId, "no-existe" } }).EnumerateArray());
        Assert.Equal(c1.UniqueId, h.GetProperty("uid").GetString());
        Assert.Equal("host", h.GetProperty("role").GetString());
        Assert.Equal(c1.Category.Name, h.GetProperty("category").GetString());
        var mark = h.GetProperty("parameters").EnumerateArray().Single(p => p.GetProperty("bip").GetString() == nameof(BuiltInParameter.ALL_MODEL_MARK));
        Assert.Equal("C1", mark.GetProperty("value").GetString());
        Assert.Equal(b.On(() => c1.Parameters.Cast<Parameter>().Count()), h.GetProperty("parameters").GetArrayLength());
    }

    [Fact]
    public void Test_create_makes_columns_and_beams_and_delete_removes_only_them()
    {
        b.Fresh();
        int before = b.On(() => new FilteredElementCollector(b.Doc).WhereElementIsNotElementType().GetElementCount());
        // Each column is an [x, y] pair and each beam names two columns by their index in cols, so
        // [0, 1] spans the two new columns.
        var made = Bridge.Post("/api/test/create", new { cols = new[] { new[] { 0.0, 1000 }, new[] { 400.0, 1000 } }, beams = new[] { new[] { 0, 1 } } });
        var uids = made.GetProperty("created").EnumerateArray().Select(e => e.GetString()).ToArray();
        var cats = b.On(() => uids.Select(u => b.Doc.GetElement(u).Category.BuiltInCategory).ToArray());
        Assert.Equal(new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming }, cats);
        // The empty string goes out as the body unchanged, because Post serializes only bodies
        // that are not strings; deleted must be 3, the two columns and the beam.
        Assert.Equal(uids.Length, Bridge.Post("/api/test/delete", "").GetProperty("deleted").GetInt32());
        Assert.All(uids, u => Assert.Null(b.On(() => b.Doc.GetElement(u))));
        Assert.Equal(before, b.On(() => new FilteredElementCollector(b.Doc).WhereElementIsNotElementType().GetElementCount()));
    }

    [Fact]
    public void Select_sets_the_selection_in_revit_skipping_missing_uids()
    {
        b.Fresh();
        var (c1, t1) = (b.ByMark("C1"), b.ByMark("T1"));
        Assert.True(Bridge.Post("/api/select", new { uids = new[] { c1.UniqueId, "no-existe", t1.UniqueId } }).GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { c1.Id, t1.Id }, b.On(() => b.Ui.ActiveUIDocument.Selection.GetElementIds().ToArray()));
    }

    [Fact]
    public void Static_files_are_served_from_the_web_folder_and_nothing_outside()
    {
        // The web folder sits next to the test binaries and secreto.json one level above it, so
        // that file exists but lies outside the folder that is served.
        var web = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "web")).FullName;
        var text = "{\"hola\":\"" + Guid.NewGuid() + "\"}";
        File.WriteAllText(Path.Combine(web, "prueba.json"), text);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "secreto.json"), text);
        var ok = Fetch("/prueba.json");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("application/json", ok.Content.Headers.ContentType.MediaType);
        Assert.Equal(text, ok.Content.ReadAsStringAsync().Result);
        // %2f is an encoded slash, so this path climbs from web up to secreto.json; it must answer
        // 404 although the file exists.
        Assert.Equal(HttpStatusCode.NotFound, Fetch("/..%2fsecreto.json").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, Fetch("/no-esta.json").StatusCode);
    }

    [Fact]
    public void Prev_serves_a_png_from_the_preview_folder()
    {
        var name = Guid.NewGuid() + ".png";
        // Sixteen random bytes stand in for the image, so the route must send the file back byte
        // for byte and take image/png from the extension alone.
        var data = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Views.PreviewDir).FullName, name), data);
        var r = Fetch("/prev/" + name);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("image/png", r.Content.Headers.ContentType.MediaType);
        Assert.Equal(data, r.Content.ReadAsByteArrayAsync().Result);
        Assert.Equal(HttpStatusCode.NotFound, Fetch("/prev/x" + name).StatusCode);
    }

    [Fact]
    public void An_unknown_route_answers_the_error_json()
    {
        var r = Fetch("/api/nada");
        // An unknown /api path answers 500 in the usual error shape: ok is false and error names
        // the path.
        Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
        var j = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement;
        Assert.False(j.GetProperty("ok").GetBoolean());
        Assert.Contains("/api/nada", j.GetProperty("error").GetString());
    }

    [Fact]
    public void The_app_puts_the_eight_commands_on_the_ribbon()
    {
        b.Fresh();
        foreach (var c in new[] { typeof(ConvertCommand), typeof(ColorCommand), typeof(RebarCommand), typeof(Rebar3DCommand), typeof(UnarmedCommand), typeof(JoinCommand), typeof(ParamsCommand), typeof(SelectCommand) })
        {
            // los diálogos WPF no corren aquí (falta PresentationFramework): basta con que el botón lance su comando
            var e = Record.Exception(() => b.Revit.Do("run " + c.Name));
            Assert.True(e is null or FileNotFoundException, c.Name + ": " + e?.Message);
        }
        // A name that matches no command makes the host throw ArgumentException.
        Assert.IsType<ArgumentException>(Record.Exception(() => b.Revit.Do("run NadaCommand")));
        b.Fresh();
    }

    [Fact]
    public void List_prints_the_elements_of_a_category_or_all()
    {
        b.Fresh();
        var cat = b.ByMark("C1").Category.Name;
        var els = b.On(() => new FilteredElementCollector(b.Doc).WhereElementIsNotElementType().Where(e => e.Category != null).ToList());
        string[] Col(string s) => s.Split('\n').Select(l => l.Split('\t')[1]).ToArray();
        // The category name is sent in capitals, so list must match it without regard to case; Col
        // keeps the second tab-separated field of each printed line, which is the uid.
        Assert.Equal(els.Where(e => e.Category.Name == cat).Select(e => e.UniqueId), Col(b.Revit.Do("list " + cat.ToUpperInvariant())));
        // With no argument, list prints every non-type element that has a category, in collector
        // order.
        Assert.Equal(els.Select(e => e.UniqueId), Col(b.Revit.Do("list")));
    }
}
