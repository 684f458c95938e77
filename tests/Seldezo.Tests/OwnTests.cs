/*
 * Exercises the bridge end to end: its HTTP routes for config, templates, families and ETABS, the
 * prefix rules in Brand, shared parameters in a Revit document, the .e2k reader and deferred jobs.
 * Routes are called through Bridge.Get/Post, and the results are checked against direct calls such
 * as Brand.Set, Etabs.Read and FilteredElementCollector queries. Tests that change the prefix,
 * config.json or the user families folder put them back in finally blocks, so later tests in the
 * shared collection start from "Seldezo".
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Autodesk.Revit.DB;
using NorviNix;

namespace Seldezo.Tests;

/// <summary>
/// xUnit runs tests in the same collection one at a time, so these tests never race on the shared
/// prefix, config file or document.
/// </summary>
[Collection("revit")]
public class OwnTests
{
    readonly Bridge b;
    public OwnTests(Bridge b) { this.b = b; }

    /// <summary>
    /// Path of the config.json that the config route reads and writes.
    /// </summary>
    static string Cfg => Path.Combine(Bridge.AppData, "config.json");
    /// <summary>
    /// Used only for raw requests that need a custom Origin header, which the Bridge helpers don't
    /// set.
    /// </summary>
    static readonly HttpClient Http = new();

    [Fact]
    public void Config_route_keeps_the_prefix_beside_the_other_settings_and_refuses_a_bad_one()
    {
        // Keeps the earlier file text so finally can restore it; null means no file existed, and
        // finally then deletes the one written here.
        var old = File.Exists(Cfg) ? File.ReadAllText(Cfg) : null;
        var c = old == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(old);
        // A second key, so the test can show that saving the prefix keeps the other settings in
        // the file.
        c["licencias"] = "http://localhost:1/";
        Directory.CreateDirectory(Bridge.AppData);
        File.WriteAllText(Cfg, JsonSerializer.Serialize(c));
        try
        {
            Assert.Equal("X", Bridge.Post("api/config", new { prefijo = "X" }).GetProperty("prefijo").GetString());
            Assert.Equal("X", Bridge.Get("api/config").GetProperty("prefijo").GetString());
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Cfg));
            Assert.Equal(("X", c["licencias"]), (saved["prefijo"], saved["licencias"]));

            // A prefix containing ':' must be refused, and the route must report the same message
            // that Brand.Set throws.
            var bad = Bridge.Post("api/config", new { prefijo = "a:b" });
            Assert.False(bad.GetProperty("ok").GetBoolean());
            Assert.Equal(Assert.Throws<ArgumentException>(() => Brand.Set("a:b")).Message, bad.GetProperty("error").GetString());
            // After the refusal the previous prefix "X" still holds.
            Assert.Equal("X", Bridge.Get("api/config").GetProperty("prefijo").GetString());

            // otra web abierta en el navegador no cambia nada; el panel del puente sí, y lee la respuesta
            HttpResponseMessage From(string origin, string prefijo)
            {
                // The body is built by hand so that only the Origin header differs between the two
                // calls below.
                var m = new HttpRequestMessage(HttpMethod.Post, BridgeServer.Url + "api/config") { Content = new StringContent("{\"prefijo\":\"" + prefijo + "\"}") };
                m.Headers.Add("Origin", origin);
                return Http.Send(m);
            }
            // A request from a foreign origin gets 403, and the prefix stays "X".
            Assert.Equal(HttpStatusCode.Forbidden, From("https://pagina-ajena.example", "Y").StatusCode);
            Assert.Equal("X", Bridge.Get("api/config").GetProperty("prefijo").GetString());
            var panel = From("http://localhost:" + BridgeServer.Port, "Z");
            // The panel's own origin (localhost on the server port) is accepted: the prefix
            // becomes "Z" and the CORS header echoes that origin so the browser can read the
            // reply.
            Assert.Equal(("Z", "http://localhost:" + BridgeServer.Port), (Brand.P, panel.Headers.GetValues("Access-Control-Allow-Origin").Single()));
        }
        finally
        {
            // Resets the default prefix before the config file is restored.
            Brand.Set("Seldezo");
            if (old == null) File.Delete(Cfg); else File.WriteAllText(Cfg, old);
        }
    }

    [Fact]
    public void Brand_refuses_an_empty_a_too_long_or_a_forbidden_prefix_and_keeps_the_last_one()
    {
        var p = Brand.P;
        // Sixteen inputs: empty, blank, 31 characters (too long), and each of the 13 forbidden
        // characters between "A" and "B".
        var bad = new[] { "", "   ", new string('a', 31) }.Concat("\\:{}[]|;<>?`~".Select(ch => "A" + ch + "B"));
        foreach (var s in bad)
        {
            Assert.False(string.IsNullOrEmpty(Assert.Throws<ArgumentException>(() => Brand.Set(s)).Message));
            // A refused value must leave the last accepted prefix in place.
            Assert.Equal(p, Brand.P);
        }
    }

    [Fact]
    public void An_empty_body_reads_as_default_names_are_read_in_any_case_and_written_in_camelCase()
    {
        // A blank body reads as the type's default: null for a class, 0 for an int.
        Assert.Null(Json.Read<Etabs.EtabsRequest>(" \n"));
        Assert.Equal(0, Json.Read<int>(""));
        var empty = Bridge.Post("api/config", "");
        // An empty POST body reaches Brand.Set as null and returns the error that call throws.
        Assert.Equal(Assert.Throws<ArgumentException>(() => Brand.Set(null)).Message, empty.GetProperty("error").GetString());
        Assert.Equal("a.e2k", Json.Read<Etabs.EtabsRequest>("{\"PATH\":\"a.e2k\"}").Path);
        // Reading matches "PATH" to Path regardless of case; writing emits "path" in camelCase.
        Assert.Equal("{\"path\":\"a.e2k\"}", Json.Write(new Etabs.EtabsRequest { Path = "a.e2k" }));
    }

    [Fact]
    public void Params_follow_the_prefix_and_Ensure_binds_them_so_they_are_found_on_a_column()
    {
        b.Fresh();
        try
        {
            const string P = "Acme";
            Brand.Set(P);
            // With prefix "Acme", the Marca name becomes "Acme Marca".
            Assert.Equal(P + " Marca", Params.Marca);
            // Is matches "Seldezo Marca" to the current Marca name but not "Seldezo Armado", so it
            // recognizes a name under another prefix by what follows the prefix.
            Assert.True(Params.Is("Seldezo Marca", Params.Marca) && !Params.Is("Seldezo Armado", Params.Marca));
            var (warn, marca, secc, etq) = b.On(() =>
            {
                var doc = b.Doc;
                // Revit only accepts parameter binding and value changes inside an open
                // transaction.
                using var t = new Transaction(doc, "p");
                t.Start();
                var w = Params.Ensure(doc);
                var c1 = b.ByMark("C1");
                Params.Set(c1, Params.Marca, "C-1");
                // Setting null leaves Seccion without a value, so Get returns no value.
                Params.Set(c1, Params.Seccion, null);
                Params.SetEtiqueta(c1, "E");
                t.Commit();
                // The label is read back by GUID directly on the element, which shows that Ensure
                // bound that shared parameter to columns.
                return (w, Params.S(c1, Params.Marca), Params.Get(c1, Params.Seccion).HasValue, c1.get_Parameter(Params.EtiquetaGuid)?.AsString());
            });
            // Ensure returns warnings; none are expected on a fresh document.
            Assert.Empty(warn);
            Assert.Equal(("C-1", false, "E"), (marca, secc, etq));
        }
        finally { Brand.Set("Seldezo"); }
    }

    [Fact]
    public void Templates_offer_the_loaded_title_blocks_and_each_Seldezo_tag()
    {
        var doc = b.Fresh();
        var r = Bridge.Get("api/templates");
        // Title blocks as "Family Type", sorted; the route must return the same names in the same
        // order.
        var tbs = b.On(() => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .Cast<FamilySymbol>().Select(s => s.FamilyName + " " + s.Name).OrderBy(n => n).ToList());
        Assert.NotEmpty(tbs);
        Assert.Equal(tbs, r.GetProperty("titleBlocks").EnumerateArray().Select(x => x.GetString()));
        var tags = r.GetProperty("tags").EnumerateArray().ToList();
        // Sorted on both sides, so only the set of "Seldezo Etiqueta " families is compared, not
        // the route's order.
        var mine = b.On(() => new FilteredElementCollector(doc).OfClass(typeof(Family)).Select(f => f.Name).Where(n => n.StartsWith("Seldezo Etiqueta ")).OrderBy(n => n));
        Assert.Equal(mine, tags.Select(t => t.GetProperty("name").GetString()).OrderBy(n => n));
        foreach (var t in tags)
        {
            var name = t.GetProperty("name").GetString();
            // A tag counts as loaded when at least one of its family's symbols is in the document.
            var loaded = b.On(() => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(s => s.FamilyName == name));
            Assert.Equal(loaded, t.GetProperty("loaded").GetBoolean());
            // Each tag lists its own name among its options.
            Assert.Contains(name, t.GetProperty("options").EnumerateArray().Select(x => x.GetString()));
        }
    }

    [Fact]
    public void Families_lists_the_rfa_files_of_the_user_folder_without_Revit_backups()
    {
        var dir = Families.UserFolder(true);
        var f = Path.Combine(dir, "Seldezo Etiqueta Prueba.rfa");
        // The ".0001" copy has the form of a numbered Revit backup and must not be listed.
        var bak = Path.Combine(dir, "Seldezo Etiqueta Prueba.0001.rfa");
        // The content is not a real family; only the listing is tested.
        File.WriteAllText(f, "{\"category\":\"OST_RebarTags\",\"types\":{\"Estándar\":{}}}");
        File.Copy(f, bak, true);
        try
        {
            var r = Bridge.Get("api/families");
            Assert.Equal(dir, r.GetProperty("dir").GetString());
            var fam = r.GetProperty("families").EnumerateArray().Select(x => (x.GetProperty("name").GetString(), x.GetProperty("path").GetString()));
            // Exactly one entry: the file name without extension, and its full path.
            Assert.Equal(new[] { (Path.GetFileNameWithoutExtension(f), f) }, fam);
        }
        finally { File.Delete(f); File.Delete(bak); }
    }

    [Fact]
    public void Families_open_creates_the_user_folder_and_returns_it()
    {
        var dir = Families.UserFolder(false);
        // Removing the folder first makes the route create it itself.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var r = Bridge.Post("api/families/open", "");
        Assert.Equal(dir, r.GetProperty("dir").GetString());
        Assert.True(Directory.Exists(dir));
        Assert.StartsWith(Bridge.AppData, dir);
    }

    // Un .e2k con la base, dos pisos, un eje, una columna (en los dos pisos), una trabe y una diagonal de acero;
    // longitudes en m multiplicadas por k (k = 1000 → mm).
    const double Base = 0.5, H1 = 4, H2 = 3, X2 = 5, Gx = 5, Cd = 0.6, Cb = 0.4, Vd = 0.5, Vb = 0.25, Wd = 0.356, Wb = 0.368, Wtf = 0.018, Wtw = 0.011;
    /// <summary>
    /// Writes the model to a new temp subfolder on each call, so files from different tests never
    /// collide, and returns the .e2k path.
    /// </summary>
    static string E2k(string unit, double k)
    {
        // Invariant culture keeps '.' as the decimal point on any locale; with k = 1000, H1 = 4
        // becomes "4000".
        string L(double m) => (m * k).ToString(CultureInfo.InvariantCulture);
        var f = Path.Combine(Directory.CreateTempSubdirectory("e2k").FullName, "modelo.e2k");
        File.WriteAllText(f, $@"$ CONTROLS
  UNITS  ""KN""  ""{unit}""  ""C""
$ STORIES - IN SEQUENCE FROM TOP
  STORY ""Story2""  HEIGHT {L(H2)}
  STORY ""Story1""  HEIGHT {L(H1)}  MASTERSTORY ""Yes""
  STORY ""Base""  ELEV {L(Base)}
$ GRIDS
  GRID ""G1""  LABEL ""A""  DIR ""X""  COORD {L(Gx)}  VISIBLE ""Yes""
$ MATERIAL PROPERTIES
  MATERIAL  ""4000Psi""  TYPE ""Concrete""
  MATERIAL  ""A992Fy50""  TYPE ""Steel""  GRADE ""Grade 50""
$ FRAME SECTIONS
  FRAMESECTION  ""C40X60""  MATERIAL ""4000Psi""  SHAPE ""Concrete Rectangular""  D {L(Cd)}  B {L(Cb)}
  FRAMESECTION  ""V25X50""  MATERIAL ""4000Psi""  SHAPE ""Concrete Rectangular""  D {L(Vd)}  B {L(Vb)}
  FRAMESECTION  ""W14X90""  MATERIAL ""A992Fy50""  SHAPE ""Steel I/Wide Flange""  D {L(Wd)}  B {L(Wb)}  TF {L(Wtf)}  TW {L(Wtw)}
$ POINT COORDINATES
  POINT ""1""  0  0
  POINT ""2""  {L(X2)}  0
$ LINE CONNECTIVITIES
  LINE  ""C1""  COLUMN  ""1""  ""1""  1
  LINE  ""B1""  BEAM  ""1""  ""2""  0
  LINE  ""D1""  BRACE  ""1""  ""2""  1  0
$ LINE ASSIGNS
  LINEASSIGN  ""C1""  ""Story1""  SECTION ""C40X60""  ANG 0
  LINEASSIGN  ""C1""  ""Story2""  SECTION ""C40X60""
  LINEASSIGN  ""B1""  ""Story1""  SECTION ""V25X50""
  LINEASSIGN  ""D1""  ""Story1""  SECTION ""W14X90""
");
        return f;
    }

    /// <summary>
    /// Rounding to 6 decimals hides floating-point noise from unit conversion.
    /// </summary>
    static double N(JsonElement e, string k) => Math.Round(e.GetProperty(k).GetDouble(), 6);
    static double[] Arr(JsonElement e, string k) => e.GetProperty(k).EnumerateArray().Select(x => Math.Round(x.GetDouble(), 6)).ToArray();
    static string S(JsonElement e, string k) => e.GetProperty(k).GetString();

    [Fact]
    public void Etabs_route_reads_stories_grid_columns_beam_and_steel_brace_from_the_e2k()
    {
        var r = Bridge.Post("api/etabs", new { path = E2k("M", 1) });
        // Results come in cm: z0 = 0.5·100 = 50 and z1 = 50 + 400 = 450, so Story2 is at 450 + 300
        // = 750; stories come bottom-up even though the file lists them from the top.
        double z0 = Base * 100, z1 = z0 + H1 * 100;
        Assert.Equal(new[] { ("Base", z0), ("Story1", z1), ("Story2", z1 + H2 * 100) },
            r.GetProperty("stories").EnumerateArray().Select(s => (S(s, "name"), N(s, "z"))));
        var g = Assert.Single(r.GetProperty("grids").EnumerateArray().ToList());
        // The grid at 5 m gives 500 as the first coordinate of both ends.
        Assert.Equal(("A", Gx * 100, Gx * 100), (S(g, "name"), Arr(g, "a")[0], Arr(g, "b")[0]));
        var cols = r.GetProperty("columns").EnumerateArray().ToList();
        // A column assigned on two stories gives one entry per story, with a uid of the form
        // "etabs:name@story".
        Assert.Equal(new[] { "etabs:C1@Story1", "etabs:C1@Story2" }, cols.Select(c => S(c, "uid")));
        // b comes from the section's D (60) and h from its B (40); length is the Story1 height,
        // 400.
        Assert.Equal((Cd * 100, Cb * 100, z1 - z0, "C40X60", "C1"), (N(cols[0], "b"), N(cols[0], "h"), N(cols[0], "l"), S(cols[0], "type"), S(cols[0], "mark")));
        Assert.Equal(new[] { 0, 0, z0 }, Arr(cols[0], "base"));
        var bm = Assert.Single(r.GetProperty("beams").EnumerateArray().ToList());
        // For the beam, w is the section's B (25) and d its D (50); its end b is point 2 at (500,
        // 0, z1).
        Assert.Equal(("etabs:B1@Story1", Vb * 100, Vd * 100), (S(bm, "uid"), N(bm, "w"), N(bm, "d")));
        Assert.Equal(new[] { X2 * 100, 0, z1 }, Arr(bm, "b"));
        var st = Assert.Single(r.GetProperty("steel").EnumerateArray().ToList());
        Assert.Equal(("etabs:D1@Story1", "I", "brace", "W14X90"), (S(st, "uid"), S(st, "shape"), S(st, "role"), S(st, "name")));
        // Steel d, bf, tf and tw are the file's D, B, TF and TW times 100.
        Assert.Equal(new[] { Wd, Wb, Wtf, Wtw }.Select(v => Math.Round(v * 100, 6)), new[] { "d", "bf", "tf", "tw" }.Select(k => N(st, k)));
        // The brace runs from the base level up to Story1.
        Assert.Equal((z0, z1), (Arr(st, "a")[2], Arr(st, "b")[2]));

        // A missing file gives ok = false and an error that names the path.
        var missing = Bridge.Post("api/etabs", new { path = "/no/existe.e2k" });
        Assert.False(missing.GetProperty("ok").GetBoolean());
        Assert.Contains("/no/existe.e2k", S(missing, "error"));
    }

    [Fact]
    public void The_e2k_reader_gives_the_same_cm_for_a_file_in_m_or_in_mm()
    {
        var m = Json.Write(Etabs.Read(new Etabs.EtabsRequest { Path = E2k("M", 1) }));
        // The same model in mm (lengths times 1000) must give exactly the same numbers as the file
        // in m.
        var mm = Json.Write(Etabs.Read(new Etabs.EtabsRequest { Path = E2k("MM", 1000) }));
        // Collects every number in the JSON, depth-first in property order, so the comparison
        // covers every value and its position.
        IEnumerable<double> Nums(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Number => new[] { Math.Round(e.GetDouble(), 6) },
            JsonValueKind.Array => e.EnumerateArray().SelectMany(Nums),
            JsonValueKind.Object => e.EnumerateObject().SelectMany(p => Nums(p.Value)),
            _ => Array.Empty<double>(),
        };
        var a = Nums(JsonDocument.Parse(m).RootElement).ToList();
        // The top level, 750 cm, must appear; this also keeps the comparison below from passing on
        // an empty list.
        Assert.Contains((Base + H1 + H2) * 100, a);
        Assert.Equal(a, Nums(JsonDocument.Parse(mm).RootElement));
    }

    [Fact]
    public void Deferred_etabs_writes_the_read_model_to_its_out_file()
    {
        var e2k = E2k("M", 1);
        var outF = Path.ChangeExtension(e2k, ".json");
        // Schedule replies "programado" at once; the output file is written later.
        Assert.Equal("programado", Deferred.Schedule("etabs", e2k, outF));
        string got = null;
        // Polls every 50 ms for up to 30 s; a read or parse that fails on a missing or
        // half-written file sets got back to null so the loop tries again.
        for (var t = DateTime.Now; got == null && DateTime.Now - t < TimeSpan.FromSeconds(30); Thread.Sleep(50))
            try { got = File.ReadAllText(outF); JsonDocument.Parse(got); } catch { got = null; }
        // The deferred output must match a direct read serialized with Json.Write.
        Assert.Equal(Json.Write(Etabs.Read(new Etabs.EtabsRequest { Path = e2k })), got);
    }
}
