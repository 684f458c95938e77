using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace NorviNix;

public static partial class Views
{
    /// <summary>
    /// Numera las hojas creadas. Si la hoja trae número, se respeta; en las
    /// duplicadas se busca un sufijo libre del mismo número. Si no trae, se le
    /// da uno correlativo: prefijo + número, o prefijo + serie + número. Se
    /// saltan los números que ya usan otras hojas del modelo y los choques se avisan.
    /// </summary>
    static void Number(Ctx cx, List<(string key, int idx, ViewSheet sheet)> made,
        Dictionary<string, SheetSpec> specs, SheetSet set)
    {
        // The sheets being numbered are excluded, so the numbers they carry now don't block their
        // own new numbers.
        var mine = new HashSet<long>(made.Select(m => m.sheet.Id.Value));
        var used = new HashSet<string>(new FilteredElementCollector(cx.Doc)
            .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !mine.Contains(s.Id.Value)).Select(s => s.SheetNumber),
            StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool Free(string n) => !used.Contains(n) && !taken.Contains(n);
        foreach (var s in specs.Values)
            if (!string.IsNullOrWhiteSpace(s.Number)) taken.Add(s.Number.Trim());
        string prefix = set.Prefix ?? "E-";
        // A null mode counts as "ncs"; only the exact, case-sensitive "seq" selects one running
        // sequence for all sheets.
        bool seq = (set.Mode ?? "ncs") == "seq";
        var ser = new Dictionary<int, int>();
        int s0 = 0;
        foreach (var (key, idx, sheet) in made)
        {
            string num; SheetSpec sp;
            if (specs.TryGetValue(key, out sp) && !string.IsNullOrWhiteSpace(sp.Number))
            {
                // La hoja trae número: se respeta; en las duplicadas el índice
                // hace de sufijo del mismo número.
                num = sp.Number.Trim();
                if (idx > 1)
                {
                    int k = idx - 1;
                    // Candidates start at suffix index idx-1 and move up until one is free; after
                    // index 499 the last candidate is kept even if it is taken.
                    do { num = Bump(sp.Number.Trim(), k++); if (Free(num)) break; } while (k < 500);
                }
            }
            else if (seq)
                do { num = prefix + (++s0).ToString("00"); } while (!Free(num));
            else
            {
                // Por serie: prefijo + serie de la hoja + correlativo dentro de la serie.
                int sy = SeriesOf(key);
                ser.TryGetValue(sy, out int k0);
                // Prefix "E-" and series 2 give E-201, E-202, and so on; ser keeps the last
                // counter per series so later sheets of that series continue from it.
                do { num = prefix + sy + (++k0).ToString("00"); } while (!Free(num));
                ser[sy] = k0;
            }
            // This can only trigger for a number that came from the spec, because the automatic
            // branches loop until the number is free.
            if (used.Contains(num)) { cx.Res.Warnings.Add($"El número {num} ya lo tiene otra hoja del modelo: se usó {num}a."); num += "a"; }
            // The number is reserved even if the assignment below fails.
            taken.Add(num);
            try { sheet.SheetNumber = num; }
            catch (Exception e) { cx.Res.Warnings.Add($"Hoja {sheet.Name}: no se pudo numerar {num} ({e.Message})."); }
            // SheetNumber is read back, so the list shows the number the sheet really has after a
            // failed assignment.
            cx.Res.Sheets.Add(sheet.SheetNumber + " " + sheet.Name);
        }
    }

    /// <summary>Segmento en milímetros respecto al origen del marco, redondeado a la décima.</summary>
    static double[] ToMm(double ax, double ay, double bx, double by, ref FrameOrigin f)
        => [Math.Round((ax - f.x0) / MM, 1), Math.Round((ay - f.y0) / MM, 1), Math.Round((bx - f.x0) / MM, 1), Math.Round((by - f.y0) / MM, 1)];

    /// <summary>Llave única por aparición: el id con su número de orden.</summary>
    static string UniqueKey(string idv, ref KeyCount f)
    {
        // Each id counts its own appearances: the first "A" gives "A|0" and the second "A|1".
        f.count.TryGetValue(idv, out int n); f.count[idv] = n + 1; return idv + "|" + n;
    }

    /// <summary>¿Contiene el nombre de familia y tipo del símbolo el texto dado?</summary>
    internal static bool SymbolHas(FamilySymbol f, string s)
        => (f.FamilyName + " " + f.Name).IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Recorre la geometría (también la de sus ejemplares) y guarda las
    /// caras planas perpendiculares al eje que quedan más abajo y más arriba sobre él.</summary>
    static void EndFaces(GeometryElement ge, Transform tr, ref ExtremeFaces g)
    {
        foreach (GeometryObject o in ge)
        {
            if (o is Solid sol && sol.Faces.Size > 0)
                foreach (Face fc in sol.Faces)
                {
                    // Only faces with a Reference can be dimensioned. A cosine above 0.999 allows
                    // about 2.6° of tilt, and either normal direction counts.
                    if (fc is PlanarFace pf && pf.Reference != null && Math.Abs(tr.OfVector(pf.FaceNormal).DotProduct(g.axis)) > 0.999)
                    {
                        // The height is measured along the axis in the caller's space. The caller
                        // must seed dlo and dhi so that the first face replaces them.
                        double h = tr.OfPoint(pf.Origin).DotProduct(g.axis);
                        if (h < g.dlo) { g.dlo = h; g.lo = pf; }
                        if (h > g.dhi) { g.dhi = h; g.hi = pf; }
                    }
                }
            if (o is GeometryInstance gi)
                EndFaces(gi.GetSymbolGeometry(), tr.Multiply(gi.Transform), ref g);
        }
    }

    /// <summary>
    /// Separa un id compuesto «id@resto» en sus dos partes; sin «@» (o con
    /// «@» al principio) devuelve el id entero y una cadena vacía.
    /// </summary>
    internal static (string, string) SplitId(string t)
    {
        // The second part keeps the '@', so "12@A" gives ("12", "@A").
        int a = t.IndexOf('@'); return a <= 0 ? (t, "") : (t[..a], t[a..]);
    }
    internal static (string, string) SplitKey(string t)
    {
        int a = t.IndexOf('@');
        return a <= 0 ? (t, "") : (t[..a], t[a..]);
    }

    /// <summary>Cota entre ejes: con menos de dos no hay cota; cuenta las creadas.</summary>
    static Dimension GridDim(IEnumerable<Grid> gs, Autodesk.Revit.DB.Line ln, ref GridDimTarget e)
    {
        var ra = new ReferenceArray();
        foreach (var g in gs) ra.Append(new Reference(g));
        // With fewer than two grids no dimension is made.
        if (ra.Size < 2) return null;
        try
        {
            // The dimension type from the context is used when one is set; otherwise the document
            // default applies.
            var dim = e.cx.Dim != null ? e.doc.Create.NewDimension(e.v, ln, ra, e.cx.Dim)
                : e.doc.Create.NewDimension(e.v, ln, ra);
            if (dim != null) e.cx.Res.Dims++;
            return dim;
        }
        catch { return null; }
    }

    /// <summary>Punto en el plano (z = 0).</summary>
    internal static XYZ Pt(double xx, double yy) => new(xx, yy, 0);

    /// <summary>
    /// Añade al listado el campo del parámetro con su cabecera y, si se pide,
    /// el total de la columna y el formato de sus unidades. Devuelve null si
    /// el parámetro no está entre los campos que la categoría deja listar.
    /// </summary>
    static ScheduleField AddField(BuiltInParameter bip, string head, bool total = false, ForgeTypeId unit = null, double acc = 1.0, ScheduleHelper sh = default)
    {
        var fd = sh.fields.FirstOrDefault(x => x.ParameterId == new ElementId(bip));
        if (fd == null) return null;
        var f = sh.def.AddField(fd);
        f.ColumnHeading = head;
        // Some fields can't show totals; in that case the field is still added, without totals.
        if (total) { try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { } }
        if (unit != null)
        {
            try
            {
                var fo = new FormatOptions(unit) { Accuracy = acc };
                // UseDefault must be off, otherwise the project units override the given accuracy.
                fo.UseDefault = false; f.SetFormatOptions(fo);
            }
            catch { }
        }
        return f;
    }
    /// <summary>
    /// Campo de un listado que la categoría puede no admitir: si no está,
    /// devuelve null y el resto del listado sigue adelante.
    /// </summary>
    static ScheduleField TryField(BuiltInParameter bip, string head, bool total, ref ScheduleHelper sh)
    {
        var fd = sh.fields.FirstOrDefault(x => x.ParameterId == new ElementId(bip));
        if (fd == null) return null;
        var fl = sh.def.AddField(fd);
        fl.ColumnHeading = head;
        if (total) { try { fl.DisplayType = ScheduleFieldDisplayType.Totals; } catch { } }
        return fl;
    }
    /// <summary>Estado de la importación: documento, resultado y tipos a usar.</summary>
    class Ctx
    {
        public Document Doc;
        public ViewResult Res;
        public ViewFamilyType Sec;
        public int Scale;
        public DimensionType Dim;
        public List<MarkItem> Marks;
        public List<(string key, ViewSheet sheet)> Made;          // llave → hoja creada
        public string ConfTitle;
        public ElementId RebarTag = ElementId.InvalidElementId,
            RebarTagL = ElementId.InvalidElementId,
            Note = ElementId.InvalidElementId,
            TitleBlock = ElementId.InvalidElementId,
            Mark = ElementId.InvalidElementId,
            Head = ElementId.InvalidElementId;
        /// <summary>
        /// The sheet size is in feet (about 838 × 579 mm). It bounds the drawing area when a scale
        /// is chosen.
        /// </summary>
        public double SheetW = 2.75, SheetH = 1.9;
        public List<View> PlanViews = new(), General = new();
    }

    /// <summary>Registro de pasos con sus tiempos, en la ruta dada o en un archivo temporal.</summary>
    static class Prog
    {
        static string path; static DateTime t0, tl;
        public static void Start(string p)
        {
            path = string.IsNullOrEmpty(p) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "seldezo-vistas.log") : p;
            // If the first write fails, path becomes null and every later Step does nothing.
            t0 = tl = DateTime.Now; try { System.IO.File.WriteAllText(path, $"{t0:HH:mm:ss} inicio\n"); } catch { path = null; }
        }
        public static void Step(string what)
        {
            if (path == null) return;
            // Each line shows the seconds since the previous step, not since the start.
            var n = DateTime.Now; try { System.IO.File.AppendAllText(path, $"{n:HH:mm:ss} +{(n - tl).TotalSeconds,6:0.0}s  {what}\n"); } catch { }
            tl = n;
        }
    }

    /// <summary>Marco de una vista: el transform de su recorte, sus límites y
    /// el plano de dibujo (en planta, el del nivel de la vista).</summary>
    class Frame
    {
        public View V; public Transform T, Inv; public double Z0, Z1, ZPlane; public bool Plan;
        public double X0, X1, Y0, Y1;   // límites del recorte
        public Frame(View v)
        {
            V = v; var bb = v.CropBox; T = bb.Transform; Inv = T.Inverse; Z0 = bb.Min.Z; Z1 = bb.Max.Z;
            X0 = bb.Min.X; X1 = bb.Max.X; Y0 = bb.Min.Y; Y1 = bb.Max.Y;
            // The drawing plane is in crop-box space. Plans use their level elevation, or the
            // origin Z when there is no level.
            Plan = v is ViewPlan; ZPlane = Inv.OfPoint(v.Origin).Z;
            if (Plan) ZPlane = Inv.OfPoint(new XYZ(v.Origin.X, v.Origin.Y, (v as ViewPlan)?.GenLevel?.Elevation ?? v.Origin.Z)).Z;
        }
        public XYZ L(XYZ p) => Inv.OfPoint(p);
        public XYZ W(double x, double y) => T.OfPoint(new XYZ(x, y, ZPlane));
        /// <summary>
        /// At scale 50, one paper millimetre is 50 model millimetres, expressed in feet.
        /// </summary>
        public double K => V.Scale * MM; // pies de modelo por milímetro de papel
    }
}
