using System.Globalization;
using System.Text.RegularExpressions;

namespace NorviNix;

// Lector del .e2k de ETABS (exportación de texto) → EtabsBuild.Request, todo en cm.
public static class Etabs
{
    public class EtabsRequest { public string Path { get; set; } }

    // cm por unidad de longitud de la línea UNITS
    static readonly Dictionary<string, double> Cm = new(StringComparer.OrdinalIgnoreCase)
        { ["M"] = 100, ["CM"] = 1, ["MM"] = 0.1, ["IN"] = 2.54, ["FT"] = 30.48 };

    // Lo que llama /api/etabs: lee el modelo para el panel, sin tocar Revit.
    public static object Build(EtabsRequest rq) =>
        string.IsNullOrWhiteSpace(rq.Path) || !File.Exists(rq.Path)
            ? new Dictionary<string, object?> { ["ok"] = false, ["error"] = $"No se encontró el modelo de ETABS (.e2k): {rq.Path}" }
            : Read(rq);

    // Pisos, ejes, columnas, trabes y perfiles de acero del .e2k.
    public static EtabsBuild.Request Read(EtabsRequest rq)
    {
        var rows = File.ReadLines(rq.Path).Select(l => Regex.Matches(l, "\"[^\"]*\"|\\S+").Select(m => m.Value).ToList())
                       .Where(t => t.Count > 1).ToList();
        IEnumerable<List<string>> Rows(string key, int min = 2) => rows.Where(t => t[0] == key && t.Count >= min);
        // los registros de un mismo nombre (varias líneas) se juntan
        Dictionary<string, List<string>> Named(string key) =>
            Rows(key).GroupBy(t => Q(t[1])).ToDictionary(g => g.Key, g => g.SelectMany(t => t).ToList());
        double u = Rows("UNITS").SelectMany(t => t.Skip(1)).Select(Q).Where(Cm.ContainsKey).Select(s => Cm[s]).DefaultIfEmpty(100).First();
        var r = new EtabsBuild.Request();

        // pisos, de arriba abajo en el archivo: se elevan desde la base sumando alturas
        double z = 0;
        foreach (var t in Rows("STORY").Reverse())
        {
            z = V(t, "ELEV") is string e ? N(e) * u : z + N(V(t, "HEIGHT")) * u;
            r.Stories.Add(new EtabsBuild.Story { Name = Q(t[1]), Z = z });
        }

        var pts = new Dictionary<string, double[]>();
        foreach (var t in Rows("POINT", 4)) pts[Q(t[1])] = new[] { N(t[2]) * u, N(t[3]) * u };

        // ejes: DIR "X" es un eje a x constante, a lo largo de y (y al revés); abarcan ejes y puntos
        var gs = Rows("GRID").Where(t => V(t, "COORD") != null)
            .Select(t => (Name: V(t, "LABEL") ?? Q(t[1]), X: V(t, "DIR")?.ToUpperInvariant() == "X", C: N(V(t, "COORD")) * u)).ToList();
        foreach (var g in gs)
        {
            var o = gs.Where(h => h.X != g.X).Select(h => h.C).Concat(pts.Values.Select(p => g.X ? p[1] : p[0])).DefaultIfEmpty(0).ToList();
            double lo = o.Min() - 100, hi = o.Max() + 100;
            r.Grids.Add(new EtabsBuild.GridLine { Name = g.Name,
                A = g.X ? new[] { g.C, lo, 0 } : new[] { lo, g.C, 0 }, B = g.X ? new[] { g.C, hi, 0 } : new[] { hi, g.C, 0 } });
        }

        var mats = Named("MATERIAL");
        var secs = Named("FRAMESECTION");
        var lines = Rows("LINE", 5).GroupBy(t => Q(t[1])).ToDictionary(g => g.Key, g => g.Last());

        // cada asignación (barra, piso) es un elemento
        foreach (var g in Rows("LINEASSIGN", 3).GroupBy(t => (L: Q(t[1]), S: Q(t[2]))))
        {
            var a = g.SelectMany(t => t).ToList();
            int si = r.Stories.FindIndex(s => s.Name == g.Key.S);
            if (si < 0 || !lines.TryGetValue(g.Key.L, out var ln) || V(a, "SECTION") is not string sn || !secs.TryGetValue(sn, out var sec)
                || !pts.TryGetValue(Q(ln[3]), out var p1) || !pts.TryGetValue(Q(ln[4]), out var p2)) continue;
            // pisos hacia abajo de cada extremo (columna/diagonal: el primero abajo, el segundo en el piso)
            var dn = ln.Skip(5).Where(x => int.TryParse(x, out _)).Select(int.Parse).Concat(new[] { 0, 0 }).ToList();
            double[] A = { p1[0], p1[1], r.Stories[Math.Max(0, si - dn[0])].Z }, B = { p2[0], p2[1], r.Stories[Math.Max(0, si - dn[1])].Z };
            string kind = ln[2].ToUpperInvariant(), uid = $"etabs:{g.Key.L}@{g.Key.S}";
            double d = N(V(sec, "D")) * u, b = N(V(sec, "B")) * u;
            var mt = mats.TryGetValue(V(sec, "MATERIAL") ?? "", out var m) ? V(m, "DESIGNTYPE") ?? V(m, "TYPE") ?? "" : "";
            if (Regex.IsMatch(mt, "steel|cold", RegexOptions.IgnoreCase))
                r.Steel.Add(new EtabsBuild.Steel { Uid = uid, Mark = g.Key.L, Name = sn, Shape = Form(V(sec, "SHAPE") ?? ""), A = A, B = B,
                    D = d, Bf = b, Tf = N(V(sec, "TF")) * u, Tw = N(V(sec, "TW") ?? V(sec, "T")) * u,
                    Role = kind == "COLUMN" ? "column" : kind == "BRACE" ? "brace" : "beam" });
            else if (kind == "COLUMN")
            {
                double ang = N(V(a, "ANG")) * Math.PI / 180;   // eje local 2 (lado D) girado ANG desde X
                r.Columns.Add(new EtabsBuild.Col { Uid = uid, Mark = g.Key.L, Base = A, Ax = new[] { Math.Cos(ang), Math.Sin(ang), 0 },
                    B = d, H = b, L = B[2] - A[2], Type = sn });
            }
            else r.Beams.Add(new EtabsBuild.Beam { Uid = uid, Mark = g.Key.L, A = A, B = B, W = b, D = d, Type = sn });
        }
        return r;
    }

    static string Q(string s) => s.Trim('"');
    // valor que sigue a la clave (las claves van sin comillas, los textos con comillas)
    static string? V(List<string> t, string k) { int i = t.IndexOf(k); return i > 0 && i + 1 < t.Count ? Q(t[i + 1]) : null; }
    static double N(string? s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    // forma de EtabsBuild.Steel según el SHAPE de ETABS; si no se reconoce queda el nombre de ETABS
    static string Form(string shape)
    {
        string s = shape.ToLowerInvariant(); bool two = s.Contains("double");
        if (s.Contains("angle")) return two ? "2L" : "L";
        if (s.Contains("cold")) return two ? "2CF" : "CF";
        if (s.Contains("channel")) return "C";
        if (s.Contains("box") || s.Contains("tube")) return "RHS";
        if (s.Contains("pipe")) return "CHS";
        if (s.Contains("circle") || s.Contains("rod")) return "ROD";
        return s.Contains("wide flange") || s.Contains("i/") ? "I" : shape;
    }
}
