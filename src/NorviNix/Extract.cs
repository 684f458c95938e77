/*
 * Reads the selected Revit elements, or a given id list, into a snapshot of columns, beams, slabs,
 * foundations, walls and grids, with every length in centimetres. FromIds sorts the elements by
 * category. It then adds framing whose bounding box touches a selected slab or column, and reads
 * each element on its own. A failed read becomes a warning that carries the element's id. Column
 * and beam sizes come from solid edges projected onto the element's own axes. Material kind and
 * f'c come from Revit materials, with fallbacks. A per-thread cache of steel sections is cleared
 * at the start of each FromIds call, and repeated warnings are merged at the end.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace NorviNix;

/// <summary>Lectura de la selección de Revit como instantánea para Seldezo.</summary>
public static class Extract
{
    /// <summary>
    /// The pattern has no anchors, so a keyword matches anywhere in the text that WallOf joins from
    /// names and materials. WallOf tests this pattern before ConcreteRx, so text that matches both
    /// gives "masonry".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MasonryRx = new System.Text.RegularExpressions.Regex("mampost|block|bloque|tabique|tabicón|tabicon|ladrill|brick|cmu|adobe|masonry|alvenaria|tijolo|albañil", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex ConcreteRx = new System.Text.RegularExpressions.Regex("concret|hormig|concreto|beton|betão", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// A name matches only if it starts with a known section prefix, then has optional spaces and
    /// one optional hyphen, then a digit. "W12X26" and "HSS 6X6" match. "Wall" does not, because no
    /// digit follows the W.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SteelRx = new System.Text.RegularExpressions.Regex("^\\s*(W|HP|S|M|C|MC|L|WT|MT|ST|HSS|PIPE|TS|IPR|IPS|IR|IE|IS|PTR|OR|OC|CE|CPS|LI|LD|TR|UPN|IPE|HEA|HEB|HEM)\\s*[-]?\\s*\\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Revit's internal lengths are feet, and each one is multiplied by this value to give
    /// centimetres. P and every DTO length use it.
    /// </summary>
    public const double FT = 30.48; // pies → cm

    /// <summary>
    /// Each thread has its own dictionary, which starts null and is created on first use through
    /// SteelCache.
    /// </summary>
    [ThreadStatic] private static Dictionary<long, SteelDto>? _steelCache;

    /// <summary>
    /// Throws when no document is active; otherwise it passes the current selection ids and the
    /// Revit version number to FromIds.
    /// </summary>
    public static Snapshot FromSelection(UIApplication app)
    {
        var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.");
        var doc = uidoc.Document;
        var sel = uidoc.Selection.GetElementIds();
        return FromIds(doc, sel, app.Application.VersionNumber);
    }

    public static Snapshot FromIds(Document doc, ICollection<ElementId> ids,
        string revitVersion)
    {
        // Section reads are shared only inside one snapshot, so a steel type edited between two
        // snapshots is read again.
        SteelCache.Clear();
        var snap = new Snapshot { Document = doc.Title, Revit = revitVersion, SentAt = DateTime.UtcNow.ToString("o") };
        // Clasificar por categoría.
        var cols = new List<FamilyInstance>();
        // Framing can arrive three ways: selected directly, found near a slab, or found near a
        // column. Every add goes through beamIds.Add, so each beam is listed once.
        var beamIds = new HashSet<long>();               // trabes ya incluidas
        var beams = new List<Element>();
        var slabs = new List<Floor>();
        var found = new List<Element>();
        // Floors selected under the foundation category are recorded here, so Slab skips the
        // structural flag check for them and marks them as Found.
        var foundIds = new HashSet<long>();
        var walls = new List<Wall>();
        // Counts every element that matched no category, lookalikes included. The lookalikes are
        // subtracted again after grouping.
        int ignored = 0;
        var look = new List<(string kind, string cat, string name)>();
        foreach (var id in ids)
        {
            var el = doc.GetElement(id);
            // An id that resolves to no element gives INVALID and falls to the last branch. Guess
            // returns null for it, so it is only counted.
            var cat = el?.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
            if (cat == BuiltInCategory.OST_StructuralColumns && el is FamilyInstance fi) cols.Add(fi);
            else if (cat == BuiltInCategory.OST_StructuralFraming)
            {
                // el is not null here, because a null element cannot carry the framing category.
                if (beamIds.Add(el!.Id.Value)) beams.Add(el);   // viga o perfil de acero/genérico
            }
            else if (cat == BuiltInCategory.OST_Floors && el is Floor fl) slabs.Add(fl);
            else if (cat == BuiltInCategory.OST_StructuralFoundation)
            {
                // Foundation floors go to the slab list rather than to the foundations list. A
                // foundation element that is neither a WallFoundation nor a FamilyInstance is
                // counted as ignored, with no lookalike check.
                if (el is Floor flo) { slabs.Add(flo); foundIds.Add(flo.Id.Value); }          // losa de cimentación
                else if (el is WallFoundation || el is FamilyInstance) found.Add(el);
                else ignored++;
            }
            else if (cat == BuiltInCategory.OST_Walls && el is Wall wall && wall.Location is LocationCurve wlc && wlc.Curve is Line) walls.Add(wall);
            else { ignored++; Lookalike(el, look); }      // mueble/escalera/genérico CON forma estructural: no se ignora callado, se sugiere
        }
        // Resumen agrupado: N elementos de la misma familia producen 1 línea, no N.
        foreach (var lk in look.GroupBy(q => (q.kind, q.cat, q.name)))
            snap.Warnings.Add($"«{lk.Key.name}» ({lk.Key.cat}, {lk.Count()} elemento{(lk.Count() > 1 ? "s" : "")}) parece {lk.Key.kind}, pero Seldezo solo arma {CatOf(lk.Key.kind)}: en Revit, pestaña Seldezo → «Convertir parecidos» los cambia por columnas o trabes estructurales (o cámbiale la categoría a la familia).");
        // Each lookalike was also counted in ignored, so this leaves only the elements with no
        // suggestion. For example, 5 unmatched elements with 2 lookalikes produce "3" in the
        // message.
        ignored -= look.Count;
        if (ignored > 0) snap.Warnings.Add($"Se ignoraron {ignored} elementos que no son columnas, trabes ni losas estructurales.");

        // Incluir trabes que tocan una losa o columna seleccionada aunque no estén
        // seleccionadas. Las cajas de todo el armazón estructural se leen una sola vez.
        List<(Element el, XYZ mn, XYZ mx)>? allFr = null;
        // Collects the bounding box of every framing instance in the document, not just the
        // selection, on the first call, and returns the same list afterwards. Instances without a
        // box are left out. It never runs if no slab or column is selected.
        List<(Element el, XYZ mn, XYZ mx)> AllFraming()
        {
            if (allFr != null) return allFr;
            allFr = new List<(Element el, XYZ mn, XYZ mx)>();
            foreach (var fe in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType())
            {
                var box = fe.get_BoundingBox(null);
                if (box != null) allFr.Add((fe, box.Min, box.Max));
            }
            return allFr;
        }
        foreach (var fl in slabs)
        {
            var bb = fl.get_BoundingBox(null);
            if (bb == null) continue;
            // The slab box grows by 1 ft in plan, 3 ft downward and 0.5 ft upward, so beams
            // hanging under the slab are caught. For example, a slab box with Z from 10 to 10.5 ft
            // is searched from 7 to 11 ft.
            var bigMin = bb.Min - new XYZ(1, 1, 3); // 1 ft en planta, 3 ft abajo y 0.5 ft arriba
            var bigMax = bb.Max + new XYZ(1, 1, 0.5);
            foreach (var (el, cmn, cmx) in AllFraming())
            {
                // Closed-interval overlap test on all three axes, so boxes that only touch still
                // count as a hit.
                bool Hit(XYZ amn, XYZ amx, XYZ bmn, XYZ bmx) => amn.X <= bmx.X && amx.X >= bmn.X
                    && amn.Y <= bmx.Y && amx.Y >= bmn.Y && amn.Z <= bmx.Z && amx.Z >= bmn.Z;
                // Hit is tested first, and beamIds.Add then keeps framing that is already listed
                // from being added again.
                if (Hit(bigMin, bigMax, cmn, cmx) && beamIds.Add(el.Id.Value)) beams.Add(el);
            }
        }
        // Cimentaciones desplantadas: columnas que terminan/arrancan en una zapata seleccionada.
        var have = new HashSet<long>(cols.Select(c => c.Id.Value));
        // This runs before the column loop below, so columns added through foundations also pull
        // in the beams that touch them.
        foreach (var c in Foundations.ColumnsOn(doc, found))
            if (have.Add(c.Id.Value)) cols.Add(c);
        // Trabes que tocan la caja de cada columna.
        foreach (var fi in cols)
        {
            var bb = fi.get_BoundingBox(null);
            if (bb == null) continue;
            // Unlike the slab search, the column box grows by 1 ft in every direction, vertical
            // included.
            var pad = new XYZ(1, 1, 1);   // 1 ft alrededor
            var bigMin = bb.Min - pad;
            var bigMax = bb.Max + pad;
            bool Hit(XYZ amn, XYZ amx, XYZ bmn, XYZ bmx) =>
                amn.X <= bmx.X && amx.X >= bmn.X && amn.Y <= bmx.Y && amx.Y >= bmn.Y
                && amn.Z <= bmx.Z && amx.Z >= bmn.Z;
            foreach (var (el, cmn, cmx) in AllFraming())
                if (Hit(bigMin, bigMax, cmn, cmx) && beamIds.Add(el.Id.Value)) beams.Add(el);
        }
        // Cada elemento se lee por separado; si falla, queda un aviso con su id.
        foreach (var c in cols)
            try { snap.Columns.Add(Column(doc, c)); }
            catch (Exception ex) { snap.Warnings.Add($"Columna {c.Id.Value}: {ex.Message}"); }
        foreach (var bm in beams)
            try { var bd = Beam(doc, bm); if (bd != null) snap.Beams.Add(bd); }
            catch (Exception ex) { snap.Warnings.Add($"Trabe {bm.Id.Value}: {ex.Message}"); }
        foreach (var fl in slabs)
            try
            {
                // Slab writes its own skip reasons into the shared warning list and receives the
                // foundation flag recorded during sorting.
                var s = Slab(doc, fl, snap.Warnings, foundIds.Contains(fl.Id.Value));
                if (s != null) snap.Slabs.Add(s);
            }
            catch (Exception ex) { snap.Warnings.Add($"Losa {fl.Id.Value}: {ex.Message}"); }
        foreach (var el in found)
            try { var ft = Foundations.Foot(doc, el, snap.Warnings); if (ft != null) snap.Foundations.Add(ft); }
            catch (Exception ex) { snap.Warnings.Add($"Zapata {el.Id.Value}: {ex.Message}"); }
        foreach (var wl in walls)
            try { var md = WallOf(doc, wl); if (md != null) snap.Walls.Add(md); }
            catch (Exception ex) { snap.Warnings.Add($"Muro {wl.Id.Value}: {ex.Message}"); }

        // Cuadrícula de ejes para documentar dimensiones e inconsistencias de posición.
        try
        {
            // Every straight grid in the document is read, whatever the selection. Grids that are
            // not lines are skipped, and any failure in this block is swallowed.
            foreach (Grid gd in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
            {
                if (gd.Curve is not Line l) continue;
                snap.Grids.Add(new GridDto { Name = gd.Name, A = P(l.GetEndPoint(0)), Bpt = P(l.GetEndPoint(1)) });
            }
        }
        catch { }
        // This warning is added only when all five lists are empty.
        if (snap.Columns.Count == 0 && snap.Beams.Count == 0 && snap.Slabs.Count == 0 && snap.Foundations.Count == 0 && snap.Walls.Count == 0)
            snap.Warnings.Add("La selección no tiene columnas, trabes, losas ni cimentaciones estructurales.");
        // Identical warnings are merged into one line with a count, kept where the first one
        // appeared. For example, the f'c fallback message raised by 4 slabs becomes one line
        // ending in "(4 elementos)".
        snap.Warnings = snap.Warnings.GroupBy(w => w).Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()} elementos)" : g.Key).ToList();
        return snap;
    }

    /// <summary>
    /// Converts a point in feet into an [x, y, z] array in centimetres.
    /// </summary>
    private static double[] P(XYZ p) => new[] { p.X * FT, p.Y * FT, p.Z * FT };

    /// <summary>Categoría estructural que Seldezo arma para cada tipo de parecido.</summary>
    private static string CatOf(string guess) => guess == "columna" ? "columnas estructurales"
        : guess == "trabe" ? "armazón estructural (vigas)"
        : guess == "zapata" ? "cimentación estructural" : "losas (suelos) estructurales";

    /// <summary>
    /// Adds one entry only when Guess finds a kind. The label is "Family : Type" for family
    /// instances and just the element name otherwise. e is not null past the first check, because
    /// Guess returns null for null.
    /// </summary>
    private static void Lookalike(Element? e, List<(string, string, string)> look)
    {
        var kind = Guess(e);
        if (kind == null) return;
        var fam = (e as FamilyInstance)?.Symbol?.FamilyName ?? "";
        var name = e!.Name ?? "";
        look.Add((kind, e.Category!.Name, fam.Length > 0 ? fam + " : " + name : name));
    }

    /// <summary>¿Un modelo/elemento de otra categoría parece un elemento estructural?
    /// Tipo "columna" | "trabe" | "losa" | "zapata" | null.</summary>
    internal static string? Guess(Element? e)
    {
        // Elements without a category are never lookalikes.
        if (e == null || e.Category == null) return null;
        var bic = e.Category.BuiltInCategory;
        // Solo donde suelen esconderse elementos estructurales: columnas arquitectónicas,
        // modelos genéricos, masas, suelos y muros.
        if (bic != BuiltInCategory.OST_Columns && bic != BuiltInCategory.OST_GenericModel
            && bic != BuiltInCategory.OST_Mass && bic != BuiltInCategory.OST_Floors
            && bic != BuiltInCategory.OST_Walls) return null;
        // The family name and the element name are joined and lower-cased, so a keyword in either
        // one counts.
        var fam = (e as FamilyInstance)?.Symbol?.FamilyName ?? "";
        var nm = (fam + " " + (e.Name ?? "")).ToLowerInvariant();
        // A keyword must start the text or follow a non-letter. "col" matches "col-1" and
        // "columna" but not "protocol". Only the start is anchored, so prefixes such as "cimient"
        // match longer words.
        bool Has(params string[] w) => w.Any(x => System.Text.RegularExpressions.Regex.IsMatch(nm, "(^|[^a-z])" + x));
        string? k = null;
        // The checks run in order and the first hit wins. A name containing both "viga" and
        // "columna" gives "columna".
        if (Has("col", "pilar", "castillo", "column")) k = "columna";
        else if (Has("trabe", "viga", "beam", "dala", "cadena", "contratrabe", "vigueta")) k = "trabe";
        else if (Has("zapata", "footing", "dado", "pedestal", "cimient", "sapata", "plinto")) k = "zapata";
        else if (bic != BuiltInCategory.OST_Floors && Has("losa", "slab", "laje")) k = "losa";
        // The size test applies only to architectural columns, generic models and masses, and only
        // when no keyword matched. Floors and walls are judged by name alone.
        if (k == null && bic != BuiltInCategory.OST_Floors && bic != BuiltInCategory.OST_Walls)
        {
            // por dimensiones: alto y esbelto = columna, largo y bajo = trabe (en ft internos)
            var bb = e.get_BoundingBox(null);
            if (bb != null)
            {
                double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y, dz = bb.Max.Z - bb.Min.Z;
                double minp = Math.Min(dx, dy), maxp = Math.Max(dx, dy);
                // Example: a 1 × 1 × 12 ft box has dz 12 > 4 × 1 and a largest plan side under 4
                // ft, so it gives "columna".
                if (dz > 4.0 * maxp && maxp < 4.0) k = "columna";          // alto > 4× la sección, sección < 4 ft
                else if (maxp > 6.0 * Math.Max(minp, dz) && dz < 4.0 && minp < 3.0) k = "trabe"; // largo > 6× el resto
            }
        }
        return k;
    }

    // ----- muros -----

    private static WallDto? WallOf(Document doc, Wall w)
    {
        // The cast holds because FromIds only passes walls whose location curve is a Line.
        var c = (Line)((LocationCurve)w.Location).Curve;
        var bb = w.get_BoundingBox(null);
        if (bb == null) return null;
        var a = c.GetEndPoint(0);
        var b = c.GetEndPoint(1);
        // The wall's start height comes from the bottom of its bounding box, not from the location
        // line's Z, so A and Bpt sit at the box's lowest point.
        double zb = bb.Min.Z; // arranca al pie de la caja
        var md = new WallDto
        {
            Uid = w.UniqueId, Id = w.Id.Value,
            Mark = w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
            Type = w.WallType?.Name ?? "",
            A = new[] { a.X * FT, a.Y * FT, zb * FT },
            Bpt = new[] { b.X * FT, b.Y * FT, zb * FT },
            T = w.Width * FT,
            H = (bb.Max.Z - bb.Min.Z) * FT,
            Structural = w.StructuralUsage != StructuralWallUsage.NonBearing
                      || w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1,
            Level = (doc.GetElement(w.LevelId) as Level)?.Name ?? "",
        };
        // Material desde el nombre del tipo, su capa más gruesa y el material del tipo;
        // muros de contención, cisternas y núcleos se toman como concreto por su nombre.
        var ml = new List<string> { md.Type, w.WallType?.FamilyName ?? "" };
        // Adds the class and name of the material in the thickest layer. A failure here only
        // leaves those two entries out.
        try
        {
            var cs = w.WallType?.GetCompoundStructure();
            if (cs != null)
            {
                var th = cs.GetLayers().OrderByDescending(l => l.Width).FirstOrDefault();
                if (th?.MaterialId != null && doc.GetElement(th.MaterialId) is Material m)
                { ml.Add(m.MaterialClass ?? ""); ml.Add(m.Name ?? ""); }
            }
        }
        catch { }
        try
        {
            // Also adds the class and name of the type's own material parameter, when it points to
            // a Material.
            if (doc.GetElement(w.WallType?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) is Material m2)
            { ml.Add(m2.MaterialClass ?? ""); ml.Add(m2.Name ?? ""); }
        }
        catch { }
        // Names and materials are joined into one text so the two patterns can test everything at
        // once.
        string blob = string.Join(" ", ml);
        // Tested on the type name only. A match makes the wall concrete even when no material
        // names concrete, but a masonry match still wins first.
        bool cistern = System.Text.RegularExpressions.Regex.IsMatch(md.Type,
            @"^(MRC|MR|MC|MCR|MCO)(\s*[-_ ]\s*[\dA-Z]|\d)|contenci|cistern|\bCIS\b|CIS\s*-?\s*\d|elevador|n[uú]cleo"
            , System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The order decides the result: masonry first, then concrete or a cistern-style name, then
        // "other".
        md.Mat = MasonryRx.IsMatch(blob) ? "masonry" : (ConcreteRx.IsMatch(blob) || cistern) ? "concrete" : "other";
        // Aberturas (puertas, ventanas y huecos).
        var dir = b - a; double len = dir.GetLength(); var ud = dir.Normalize();
        // Each insert hosted by the wall, such as a door, a window or an opening, is measured
        // along the wall's axis.
        foreach (var id in w.FindInserts(true, false, true, true))
        {
            var el = doc.GetElement(id);
            var box = el?.get_BoundingBox(null);
            if (box == null) continue;
            // t0 and t1 collect the smallest and largest distances along the wall, measured from
            // endpoint a.
            double t0 = double.MaxValue, t1 = double.MinValue;
            // los vértices del sólido del inserto (su caja alineada a los ejes sale más ancha en un muro diagonal)
            var corners = Solids(el!).SelectMany(so => so.Edges.Cast<Edge>()).SelectMany(ed => ed.Tessellate()).ToList();
            // When no solid is found, the four plan corners of the insert's box are used instead.
            // Their Z does not matter, because every point is flattened to a's height.
            if (corners.Count == 0) corners = new() { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0) };
            foreach (var q in corners)
            {
                // Moving the point to a's height keeps the dot product a pure distance along the
                // horizontal wall direction ud.
                var v = new XYZ(q.X, q.Y, a.Z) - a;
                double tt = v.DotProduct(ud); t0 = Math.Min(t0, tt); t1 = Math.Max(t1, tt);
            }
            // The span is clamped to the wall, between 0 and len.
            t0 = Math.Max(0, t0); t1 = Math.Min(len, t1);
            // Openings narrower than 10/304.8 ft, which is 1 cm, are dropped.
            if (t1 - t0 < 10 / 304.8) continue;
            var bic = el!.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
            // The opening's heights are clamped to the wall's own box, so an insert reaching past
            // the wall reports only the part inside it.
            md.Openings.Add(new OpeningDto
            {
                S0 = t0 * FT, S1 = t1 * FT,
                Z0 = Math.Max(box.Min.Z, zb) * FT, Z1 = Math.Min(box.Max.Z, bb.Max.Z) * FT,
                Kind = bic == BuiltInCategory.OST_Doors ? "door" : bic == BuiltInCategory.OST_Windows ? "window" : "hole"
            });
        }
        return md;
    }

    // ----- columna -----

    private static ColumnDto Column(Document doc, FamilyInstance fi)
    {
        // The instance transform gives the column's origin and unit local axes. Every edge point
        // is measured against them.
        var tr = fi.GetTransform();
        var o = tr.Origin;
        var fx = tr.BasisX; var fy = tr.BasisY; var fz = tr.BasisZ; // ejes locales, unitarios
        var dto = new ColumnDto
        {
            Uid = fi.UniqueId, Id = fi.Id.Value,
            Mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
            Type = fi.Symbol?.Name ?? "",
            Family = fi.Symbol?.FamilyName ?? "",
            BaseLevel = LevelName(doc, fi, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM),
            TopLevel = LevelName(doc, fi, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM),
        };
        // The column counts as tilted when its local Z axis is more than about 2.6° from vertical
        // (|Z| < 0.999).
        if (Math.Abs(fz.Z) < 0.999) { dto.Shape = "other"; dto.Warnings.Add("Columna inclinada: solo se muestra."); }

        // Caja local a partir de los puntos de las aristas del sólido.
        double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue, zmin = double.MaxValue, zmax = double.MinValue;
        // vol adds up the solid volumes, to compare with the box volume further down.
        double vol = 0;
        foreach (var solid in Solids(fi))
        {
            vol += solid.Volume;
            foreach (Edge edge in solid.Edges)
                foreach (var p in edge.Tessellate())
                {
                    // Projecting onto the local axes gives a box that fits tightly even when the
                    // column is rotated in plan.
                    var q = p - o;
                    double lx = q.DotProduct(fx), ly = q.DotProduct(fy), lz = q.DotProduct(fz);
                    xmin = Math.Min(xmin, lx); xmax = Math.Max(xmax, lx);
                    ymin = Math.Min(ymin, ly); ymax = Math.Max(ymax, ly);
                    zmin = Math.Min(zmin, lz); zmax = Math.Max(zmax, lz);
                }
        }
        // A volume of zero means no solids were found. The exception reaches FromIds and becomes a
        // warning with the column's id.
        if (vol <= 0) { throw new InvalidOperationException("sin geometría sólida"); }
        double b = xmax - xmin, h = ymax - ymin, l = zmax - zmin;
        // The base point is the middle of the section in local x and y, at the lowest local z.
        var ctr = o + fx * ((xmin + xmax) / 2) + fy * ((ymin + ymax) / 2) + fz * zmin;
        dto.Base = P(ctr);
        // Eje de la planta: la dirección en planta del eje local x (lo que Revit entiende por «B»).
        var axx = new XYZ(fx.X, fx.Y, 0);
        // If local x has no plan component, the model X axis is used so the direction can still be
        // normalized.
        if (axx.GetLength() < 1e-6) axx = XYZ.BasisX;
        axx = axx.Normalize();
        dto.Ax = new[] { axx.X, axx.Y };
        dto.B = b * FT; dto.H = h * FT; dto.L = l * FT;
        // fill is the solid volume divided by the box volume. A column with 10% cut away has fill
        // 0.9: a "rect" shape stays "rect" and gets the "10%" warning. Below 0.85 a "rect" shape
        // becomes "other".
        double fill = vol / (b * h * l);
        if (fill < 0.85 && dto.Shape == "rect") { dto.Shape = "other"; dto.Warnings.Add("La sección no es rectangular (o está muy recortada): solo se muestra."); }
        else if (fill < 0.98) dto.Warnings.Add($"La geometría está recortada ({(1 - fill) * 100:0}% menos que el prisma): se arma como rectangular.");

        var matId = MaterialOf(doc, fi);
        // f'c is read before the material kind is known, so its fallback warning reaches every
        // column, including steel ones.
        dto.Fc = ConcreteFc(doc, matId, dto.Warnings);
        dto.Mat = MatKind(fi, matId, doc);
        if (dto.Mat == "steel")
        {
            dto.Steel = Steel(fi);
            dto.Shape = "other";
            // For steel columns every earlier warning, tilt and f'c included, is replaced by the
            // single steel message.
            dto.Warnings.Clear();
            dto.Warnings.Add($"Columna de acero {dto.Steel?.Name}: se modela como perfil, sin armado.");
        }
        // Counts only the bars on this column whose comment starts with «Seldezo».
        dto.Existing = SeldezoRebars(fi).Count;
        dto.Design = Storage.Read(fi);
        return dto;
    }

    // ----- losa -----

    private static SlabDto? Slab(Document doc, Floor fl, List<string> warn, bool found = false)
    {
        // A floor is skipped with a warning unless its structural flag is 1. Foundation floors
        // pass without this check.
        if (!found && !(fl.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1))
        { warn.Add($"Losa {fl.Id.Value}: no es estructural (Propiedades → Estructural); se ignora."); return null; }
        PlanarFace top = null!;
        // Of the planar top faces, the one with the largest area is used.
        foreach (var r in HostObjectUtils.GetTopFaces(fl))
            if (fl.GetGeometryObjectFromReference(r) is PlanarFace pf && (top == null || pf.Area > top.Area)) top = pf;
        if (top == null) throw new InvalidOperationException("sin cara superior plana");
        // Sloped slabs get a warning and are skipped, not thrown as errors.
        if (Math.Abs(top.FaceNormal.Z) < 0.999) { warn.Add($"Losa {fl.Id.Value}: inclinada; por ahora solo se arman losas horizontales."); return null; }
        var dto = new SlabDto
        {
            Uid = fl.UniqueId, Id = fl.Id.Value,
            Mark = fl.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
            Type = fl.FloorType?.Name ?? "",
            H = (fl.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0) * FT,
            Level = doc.GetElement(fl.LevelId)?.Name ?? "",
            Found = found,
        };
        // Deck is true when any layer of the type is a structural deck. A failure leaves the
        // default value.
        try { dto.Deck = fl.FloorType?.GetCompoundStructure()?.GetLayers()
                .Any(l => l.Function == MaterialFunctionAssignment.StructuralDeck) == true; } catch { }
        var loops = new List<List<double[]>>();
        foreach (var lp in top.GetEdgesAsCurveLoops())
        {
            var pts = new List<double[]>();
            foreach (var crv in lp)
            {
                var tp = crv.Tessellate();
                // The last tessellated point of each curve is left out, because it repeats the
                // first point of the next curve. The loop closes implicitly.
                for (int i = 0; i < tp.Count - 1; i++) pts.Add(P(tp[i]));
            }
            loops.Add(pts);
        }
        if (loops.Count == 0) throw new InvalidOperationException("sin contorno");
        // El contorno de mayor área es el exterior; los demás, huecos.
        static double Ar(List<double[]> l) { double s = 0; for (int i = 0; i < l.Count; i++) { var p0 = l[i]; var p1 = l[(i + 1) % l.Count]; s += p0[0] * p1[1] - p1[0] * p0[1]; } return Math.Abs(s / 2); }
        // Sorting by area makes the largest loop the outer contour and leaves every other loop as
        // a hole.
        loops = loops.OrderByDescending(Ar).ToList();
        dto.Outer = loops[0]; dto.Holes = loops.Skip(1).ToList();
        // Elevación: la de la cara superior.
        dto.Top = dto.Outer[0][2];
        // A missing or zero thickness is replaced by 12 cm.
        if (dto.H <= 0) dto.H = 12;

        var matId = MaterialOf(doc, fl);
        dto.Fc = ConcreteFc(doc, matId, warn);
        var rh = Autodesk.Revit.DB.Structure.RebarHostData.GetRebarHostData(fl);
        // Counts area and path reinforcement plus tagged bars, but only when the floor can host
        // rebar.
        if (rh != null) dto.Existing = rh.GetAreaReinforcementsInHost().Count + rh.GetPathReinforcementsInHost().Count + SeldezoRebars(fl).Count;
        dto.Design = Storage.Read(fl);
        return dto;
    }

    // ----- trabe -----

    private static BeamDto? Beam(Document doc, Element e)
    {
        // Members whose location is not a straight line are skipped.
        if (e.Location is not LocationCurve lc || lc.Curve is not Line ln) return null;
        var p0 = ln.GetEndPoint(0);
        var p1 = ln.GetEndPoint(1);
        // The plan direction has no length for a vertical member, which is skipped at the next
        // line.
        var dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
        if (dir.GetLength() < 1e-6) return null;
        dir = dir.Normalize();
        // The frame is t along the real axis slope included, horiz across the width in plan, and
        // norm perpendicular to both, turned to point upward.
        var t = (p1 - p0).Normalize();
        var horiz = XYZ.BasisZ.CrossProduct(dir).Normalize();
        var norm = t.CrossProduct(horiz); if (norm.Z < 0) norm = norm.Negate();
        // Perfiles de acero horizontales: la sección sale del perfil del tipo.
        if (e is FamilyInstance sfi && sfi.StructuralMaterialType == StructuralMaterialType.Steel
                && Math.Abs(p1.Z - p0.Z) < 1e-6)
        {
            // Level steel beams take their section from the steel profile. The beam is placed on
            // top of its bounding box, and its width is bf, or the depth when bf is not known.
            var sp = Steel(sfi);
            var bb0 = e.get_BoundingBox(null);
            if (sp != null && sp.D > 0 && bb0 != null)
            {
                double ztop = bb0.Max.Z;
                var d0 = MaterialOf(doc, e);
                return new BeamDto
                {
                    Uid = e.UniqueId, Id = e.Id.Value,
                    Mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                    Type = doc.GetElement(e.GetTypeId())?.Name ?? "",
                    Family = sfi.Symbol?.FamilyName ?? "",
                    Level = LevelName(doc, e, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM),
                    Mat = "steel", Steel = sp,
                    A = P(new XYZ(p0.X, p0.Y, ztop)), Bpt = P(new XYZ(p1.X, p1.Y, ztop)),
                    W = sp.Bf > 0 ? sp.Bf : sp.D, D = sp.D, Slope = 0, Fc = 0,
                };
            }
        }
        // Extremos, ancho y peralte a partir de las aristas del sólido de la viga
        // (a lo largo del eje, en horizontal y en la normal).
        var pts = new List<(double a, double v, double n)>();
        // Straight edges add only their two endpoints; curved edges add their tessellated points.
        foreach (var solid in Solids(e))
            foreach (Edge ed in solid.Edges)
            {
                var cv = ed.AsCurve();
                if (cv is Line)
                {
                    AddPoint(cv.GetEndPoint(0)); AddPoint(cv.GetEndPoint(1));
                }
                else
                    foreach (var p in ed.Tessellate()) AddPoint(p); // arista curva (trabe arqueada)
            }
        void AddPoint(XYZ p)
        {
            var q = p - p0;
            pts.Add((q.DotProduct(t), q.DotProduct(horiz), q.DotProduct(norm)));
        }
        if (pts.Count == 0) return null;
        // In the beam frame, a runs along the axis, v across the width and n along the depth.
        double u0 = pts.Min(q => q.a), u1 = pts.Max(q => q.a), vmin = pts.Min(q => q.v), vmax = pts.Max(q => q.v);
        double zTop = pts.Max(q => q.n), nmin = pts.Min(q => q.n);
        if (u1 <= u0) return null;
        double L = u1 - u0;
        // Pendiente real del eje.
        double slopeP = Math.Abs(t.Z) < 1e-9 ? 0 : t.Z / Math.Sqrt(t.X * t.X + t.Y * t.Y);
        double D = zTop - nmin;
        double midH = (vmin + vmax) / 2;
        // Extremos al nivel de la cara superior, al centro del ancho.
        var A = p0 + t * u0 + horiz * midH + norm * zTop;
        var B = p0 + t * u1 + horiz * midH + norm * zTop;
        var prof = pts;
        double top = zTop;
        bool steelFam = e is FamilyInstance sf && sf.StructuralMaterialType == StructuralMaterialType.Steel;
        if (e is FamilyInstance gf && !steelFam)
            try
            {
                // Vigas no metálicas: la geometría original de la familia, si coincide en ancho
                // y cara superior con la del elemento, da la envolvente inferior del peralte.
                var gee = gf.GetOriginalGeometry(new Autodesk.Revit.DB.Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
                var gtr = gf.GetTotalTransform();
                var gp = new List<(double a, double v, double n)>();
                if (gee != null)
                    foreach (var sol in Walk(gee))
                        foreach (Edge ed in sol.Edges)
                            foreach (var p in ed.Tessellate())
                            {
                                var q = gtr.OfPoint(p) - p0;
                                gp.Add((q.DotProduct(t), q.DotProduct(horiz), q.DotProduct(norm)));
                            }
                // It is used only if its width is within 0.02 ft and its top within 0.05 ft of the
                // element's own solid.
                if (gp.Count > 0
                    && Math.Abs(gp.Max(q => q.v) - gp.Min(q => q.v) - (vmax - vmin)) < 0.02
                    && Math.Abs(gp.Max(q => q.n) - zTop) < 0.05)
                {
                    // Points are grouped into 0.02 ft stations along the axis, and the lowest n in
                    // each station gives the beam's underside.
                    var env = gp.GroupBy(q => Math.Round(q.a / 0.02) * 0.02)
                        .Select(g => (a: g.Key, zt: g.Min(p => p.n))).OrderBy(q => q.a).ToList();
                    // Linear interpolation of the underside, held at the first or last value
                    // outside the stations.
                    double Envz(double a)
                    {
                        if (a <= env[0].a) return env[0].zt;
                        if (a >= env[^1].a) return env[^1].zt;
                        for (int i = 1; i < env.Count; i++)
                            if (env[i].a >= a)
                            {
                                var (a0, z0) = env[i - 1]; var (a1, z1) = env[i];
                                return z0 + (z1 - z0) * (a - a0) / Math.Max(a1 - a0, 1e-9);
                            }
                        return env[^1].zt;
                    }
                    top = gp.Max(q => q.n);
                    // The profile keeps both ends plus the interior stations more than 0.02 ft
                    // from them. v is set to 0 because only the depth matters from here on.
                    var us = new List<double> { u0, u1 };
                    us.AddRange(env.Where(q => q.a > u0 + 0.02 && q.a < u1 - 0.02).Select(q => q.a));
                    prof = us.Distinct().OrderBy(x => x).Select(a => (a, 0.0, Envz(a))).ToList();
                    D = top - prof.Min(q => q.n);
                }
            }
            catch { }
        // Perfil del peralte a lo largo de la viga: posición relativa (0–1) y peralte en cm.
        List<double[]>? profOut = null;
        // Stations are rounded to 0.02 ft and kept within 0.02 ft of the beam's ends.
        var stations = prof.Select(q => Math.Round(q.a / 0.02) * 0.02)
            .Where(x => x >= u0 - 0.02 && x <= u1 + 0.02).Distinct().OrderBy(x => x).ToList();
        var raw = new List<double[]>();
        foreach (var uu in stations)
        {
            // A tolerance of 0.011 ft, just over half a station, picks up the points rounded to
            // this station.
            var near = prof.Where(q => Math.Abs(q.a - uu) <= 0.011).ToList();
            if (near.Count == 0) continue;
            double depth = top - near.Min(q => q.n);
            // Depths of 0.1 ft or less are dropped. Position is stored from 0 to 1 along the
            // length, and depth in cm to one decimal.
            if (depth > 0.1)
                raw.Add(new[] { Math.Max(0, Math.Min(1, (uu - u0) / L)), Math.Round(depth * FT * 10) / 10 });
        }
        // Se quitan los puntos intermedios que caen sobre la recta del último punto guardado y el siguiente (±0.5 cm).
        var simple = new List<double[]>();
        // The first and last points are always kept. A middle point is dropped when it lies within
        // 0.5 cm of the line from the last kept point to the next raw point. For example, (0, 60),
        // (0.5, 60.2), (1, 60) drops the middle point.
        for (int i = 0; i < raw.Count; i++)
        {
            if (i > 0 && i < raw.Count - 1)
            {
                var pa = simple[^1]; var pb = raw[i + 1];
                if (Math.Abs(pa[1] + (pb[1] - pa[1]) * (raw[i][0] - pa[0]) / Math.Max(pb[0] - pa[0], 1e-9) - raw[i][1]) < 0.5) continue;
            }
            simple.Add(raw[i]);
        }
        // Viga horizontal de peralte variable: se guarda el perfil y el peralte es el máximo.
        if (simple.Count >= 2 && simple.Max(q => q[1]) - simple.Min(q => q[1]) > 2 && Math.Abs(slopeP) < 0.02)
        {
            profOut = simple;
            // Divided back into feet, because D is multiplied by FT when the DTO is built.
            D = simple.Max(q => q[1]) / FT;
        }
        // Viga inclinada: el peralte más repetido en su tramo central.
        else if (Math.Abs(slopeP) >= 0.02)
        {
            // The most common rounded depth between 10% and 90% of the length is used. For
            // example, 45.1, 45.0, 44.9 and 60 give 45 cm.
            var mid = raw.Where(q => q[0] > 0.1 && q[0] < 0.9).Select(q => q[1]).ToList();
            if (mid.Count > 0) D = mid.GroupBy(x => Math.Round(x)).OrderByDescending(g => g.Count()).First().Key / FT;
        }
        var bfi = e as FamilyInstance;
        var mat = MaterialOf(doc, e);
        // f'c is read with no warning list, so beams never get the 250 fallback warning.
        return new BeamDto
        {
            Uid = e.UniqueId, Id = e.Id.Value,
            Mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
            Type = doc.GetElement(e.GetTypeId())?.Name ?? "",
            Family = bfi?.Symbol?.FamilyName ?? "",
            Level = LevelName(doc, e, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM),
            Mat = MatKind(bfi, mat, doc),
            Steel = MatKind(bfi, mat, doc) == "steel" ? Steel(bfi) : null,
            A = P(A), Bpt = P(B), W = (vmax - vmin) * FT, D = D * FT, Slope = slopeP,
            Fc = ConcreteFc(doc, mat, null), Design = Storage.Read(e), Existing = SeldezoRebars(e).Count,
            Prof = profOut,
        };
    }

    // ----- material -----

    public static string MatKind(FamilyInstance? fi)
        => MatKind(fi, fi?.StructuralMaterialId ?? ElementId.InvalidElementId, fi?.Document);

    /// <summary>Tipo de material: manda el material estructural de Revit; si no lo hay,
    /// la clase o el activo estructural del material y, al final, el nombre del tipo.</summary>
    public static string MatKind(FamilyInstance? fi, ElementId mat, Document? doc)
    {
        // Order: Revit's structural material type, then keywords in the material class, then the
        // structural asset class, then a steel-like type or family name. Any exception gives
        // "other".
        try
        {
            switch (fi?.StructuralMaterialType)
            {
                case StructuralMaterialType.Concrete: return "concrete";
                case StructuralMaterialType.PrecastConcrete: return "precast";
                case StructuralMaterialType.Steel: return "steel";
                case StructuralMaterialType.Wood: return "wood";
            }
            if (doc != null)
            {
                var cm = doc.GetElement(mat) as Material;
                if (cm != null)
                {
                    // The material class is matched by lower-case substring, so "Metal - Steel"
                    // and "Concreto" are both recognized.
                    var mcc = (cm.MaterialClass ?? "").ToLowerInvariant();
                    if (mcc.Contains("metal") || mcc.Contains("steel") || mcc.Contains("acero")) return "steel";
                    if (mcc.Contains("concrete") || mcc.Contains("concreto")) return "concrete";
                    if (doc.GetElement(cm.StructuralAssetId) is Autodesk.Revit.DB.PropertySetElement pse)
                    {
                        var cls = pse.GetStructuralAsset().StructuralAssetClass;
                        if (cls == Autodesk.Revit.DB.StructuralAssetClass.Metal) return "steel";
                        if (cls == Autodesk.Revit.DB.StructuralAssetClass.Concrete) return "concrete";
                    }
                }
            }
            if (IsSteelName(fi?.Symbol?.FamilyName) || IsSteelName(fi?.Symbol?.Name)) return "steel";
            return "other";
        }
        catch { return "other"; }
    }

    /// <summary>Nombre de perfil de acero: W/HP/S/M/C/L…, HSS/PIPE, UPN/IPE/HE…, «W Shapes», «acero» o «steel».</summary>
    private static bool IsSteelName(string? n)
        => !string.IsNullOrEmpty(n)
           && (SteelRx.IsMatch(n)
               || n.IndexOf("W Shapes", StringComparison.OrdinalIgnoreCase) >= 0
               || n.IndexOf("HSS", StringComparison.OrdinalIgnoreCase) >= 0
               || n.IndexOf("acero", StringComparison.OrdinalIgnoreCase) >= 0
               || n.IndexOf("steel", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Perfil de acero del tipo (W/HP/S/M/C/L/HSS): sección y, si el tipo lo
    /// tiene, las dimensiones de su geometría paramétrica (d, bf, tf, tw en pies → cm).</summary>
    private static SteelDto? Steel(FamilyInstance? fi)
    {
        // Un solo cálculo por tipo de perfil.
        long ti = fi?.Symbol?.Id?.Value ?? -1;
        // Each family type is read once per snapshot and thread. An instance without a type gets
        // -1 and skips the cache.
        if (ti >= 0 && SteelCache.TryGetValue(ti, out var cachedSteel)) return cachedSteel;
        var r = ReadSteel(fi);
        if (ti >= 0) SteelCache[ti] = r;
        return r;
    }

    /// <summary>
    /// Created on first use for each thread. FromIds clears it, so it never outlives one snapshot.
    /// </summary>
    private static Dictionary<long, SteelDto> SteelCache => _steelCache ??= new Dictionary<long, SteelDto>();

    private static SteelDto? ReadSteel(FamilyInstance? fi)
    {
        // Forma de la sección por el prefijo del nombre.
        static string Shape(string n)
        {
            // Shape is guessed from the name prefix, and the order of the checks settles shared
            // first letters: "MC" before "M", "WT" before "W", "ST" before "S".
            n = (n ?? "").ToUpperInvariant();
            if (n.StartsWith("HSS") || n.StartsWith("PTR") || n.StartsWith("TS"))
                return n.Count(ch => ch == 'X') < 2 ? "CHS" : "RHS";
            if (n.StartsWith("PIPE") || n.StartsWith("OC"))
                return "CHS";
            if (n.StartsWith("MC") || n.StartsWith("C") || n.StartsWith("CE") || n.StartsWith("CPS") || n.StartsWith("UPN")) return "C";
            if (n.StartsWith("L")) return "L";
            if (n.StartsWith("WT") || n.StartsWith("MT") || n.StartsWith("ST")) return "T";
            if (n.StartsWith("W") || n.StartsWith("HP") || n.StartsWith("S") || n.StartsWith("M")
                || n.StartsWith("IPR") || n.StartsWith("IR") || n.StartsWith("IPE") || n.StartsWith("HE")) return "I";
            return "other";
        }
        // El nombre del tipo manda; si no dice nada, el de la familia.
        var ty = fi?.Symbol?.Name ?? "";
        var fa = fi?.Symbol?.FamilyName ?? "";
        var dto = new SteelDto { Name = ty };
        dto.Shape = Shape(ty);
        // The family name is used only when the type name gives no known shape.
        if (dto.Shape == "other") dto.Shape = Shape(fa);
        dto.Source = "nombre";
        try
        {
            var ss = fi!.Symbol!.GetStructuralSection();
            // Reads a double property of the section by name through reflection, converted to cm.
            // It returns 0 when the property is missing or not a double, so it works with any
            // section subclass.
            double G(string prop) { return ss.GetType().GetProperty(prop) is { } p && p.GetValue(ss) is double dv ? dv * FT : 0; }
            if (ss != null)
            {
                // Round sections have no height, so their diameter is used as the depth.
                dto.D = G("Height"); if (dto.D == 0) dto.D = G("Diameter");
                dto.Bf = G("Width");
                dto.Tf = G("FlangeThickness");
                dto.Tw = G("WebThickness"); if (dto.Tw == 0) dto.Tw = G("WallNominalThickness");
                dto.Source = "sección de Revit";
                // Area goes from ft² to cm² with 929.0304, which is FT squared, rounded to two
                // decimals.
                try { var av = ss.GetType().GetProperty("SectionArea")?.GetValue(ss); if (av is double dav && dav > 0) dto.A = Math.Round(dav * 929.0304, 2); } catch { }
                // The class name of Revit's section overrides the shape taken from the name.
                var typ = ss.GetType().Name;
                // La clase de la sección de Revit corrige la forma deducida del nombre.
                if (typ.Contains("RectangularHollow") || typ.Contains("RectangleHSS")) dto.Shape = "RHS";
                else if (typ.Contains("Pipe") || typ.Contains("RoundHSS") || typ.Contains("Circular")) dto.Shape = "CHS";
                else if (typ.Contains("GeneralI") || typ.Contains("IWelded") || typ.Contains("IParallel") || typ.Contains("ISlope") || typ.Contains("IWide")) dto.Shape = "I";
                else if (typ.Contains("GeneralC") || typ.Contains("CParallel") || typ.Contains("CSlope")) dto.Shape = "C";
                else if (typ.Contains("GeneralL") || typ.Contains("LAngle")) dto.Shape = "L";
                else if (typ.Contains("GeneralT") || typ.Contains("Tee")) dto.Shape = "T";
            }
        }
        catch { }
        // If the depth or flange width is still missing, type parameters fill them. Only positive
        // values overwrite what the section gave.
        if (dto.D <= 0 || dto.Bf <= 0)
            try
            {
                if (fi!.Symbol!.get_BoundingBox(null) == null) _ = fi.get_BoundingBox(null);
                double dd = fi.Symbol.LookupParameter("d")?.AsDouble() ?? fi.Symbol.LookupParameter("Height")?.AsDouble() ?? 0;
                double bf = fi.Symbol.LookupParameter("bf")?.AsDouble() ?? fi.Symbol.LookupParameter("Width")?.AsDouble() ?? 0;
                if (dd > 0) dto.D = dd * FT; if (bf > 0) dto.Bf = bf * FT;
                double tf0 = fi.Symbol.LookupParameter("tf")?.AsDouble() ?? 0, tw0 = fi.Symbol.LookupParameter("tw")?.AsDouble() ?? 0;
                if (tf0 > 0) dto.Tf = tf0 * FT; if (tw0 > 0) dto.Tw = tw0 * FT;
                // The source changes only when a depth was found in the parameters.
                if (dd > 0) dto.Source = "parámetros del tipo";
            }
            catch { }
        return dto;
    }

    /// <summary>
    /// Returns an empty string when the parameter is missing, invalid or points to no element.
    /// </summary>
    private static string LevelName(Document doc, Element e, BuiltInParameter bip)
    {
        var id = e.get_Parameter(bip)?.AsElementId();
        return id != null && id != ElementId.InvalidElementId ? doc.GetElement(id)?.Name ?? "" : "";
    }

    public static double ConcreteFcPublic(Document doc, ElementId matId, List<string>? warn)
        => ConcreteFc(doc, matId, warn);

    /// <summary>
    /// Only a concrete structural asset with positive compression is used. The value goes from
    /// internal units to Pa, then divides by 98066.5 Pa per kg/cm² and is rounded. For example,
    /// 24.5 MPa gives 249.8, which rounds to 250.
    /// </summary>
    private static double ConcreteFc(Document doc, ElementId matId, List<string>? warn)
    {
        try
        {
            if (doc.GetElement(matId) is Material m && doc.GetElement(m.StructuralAssetId) is Autodesk.Revit.DB.PropertySetElement pse)
            {
                var sa = pse.GetStructuralAsset();
                if (sa.StructuralAssetClass == Autodesk.Revit.DB.StructuralAssetClass.Concrete && sa.ConcreteCompression > 0)
                    return Math.Round(UnitUtils.ConvertFromInternalUnits(sa.ConcreteCompression, UnitTypeId.Pascals) / 98066.5, 0);
            }
        }
        catch { }
        // Any other case, including an invalid material id, returns 250 and adds the warning only
        // when a list was given.
        warn?.Add("No se pudo leer f'c del material: se usa 250 kg/cm².");
        return 250;
    }

    /// <summary>Material estructural del elemento: instancia, tipo, capa estructural
    /// o, al final, el primer material de concreto de su geometría.</summary>
    public static ElementId MaterialOf(Document doc, Element e)
    {
        // An id counts only if it is valid and resolves to a Material.
        bool Ok(ElementId? id) => id != null && id != ElementId.InvalidElementId && doc.GetElement(id) is Material;
        // Sources are tried in order: instance structural material, instance material, type
        // material, a type parameter by its English or Spanish name, then compound layers. The
        // first one that passes wins.
        var mid = (e as FamilyInstance)?.StructuralMaterialId;
        if (Ok(mid)) return mid!;
        var pm = e.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId();
        if (Ok(pm)) return pm!;
        var et = doc.GetElement(e.GetTypeId());
        var pt = et?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId();
        if (Ok(pt)) return pt!;
        var pt2 = (et?.LookupParameter("Structural Material")?.AsElementId() ?? et?.LookupParameter("Material estructural")?.AsElementId());
        if (Ok(pt2)) return pt2!;
        if (et is Autodesk.Revit.DB.HostObjAttributes ha)
        {
            var cs = ha.GetCompoundStructure();
            if (cs != null)
            {
                // The layer marked as structural comes first, then the first layer whose function
                // is Structure.
                int idx = cs.StructuralMaterialIndex;
                if (idx >= 0 && idx < cs.LayerCount && Ok(cs.GetMaterialId(idx))) return cs.GetMaterialId(idx)!;
                foreach (var l in cs.GetLayers())
                    if (l.Function == MaterialFunctionAssignment.Structure && Ok(l.MaterialId))
                        return l.MaterialId!;
            }
        }
        try
        {
            // Last resort: the first material of the element whose class contains "oncret",
            // case-insensitive, which covers "Concrete" and "Concreto".
            foreach (var mid2 in e.GetMaterialIds(false))
                if (doc.GetElement(mid2) is Material mx && (mx.MaterialClass ?? "").IndexOf("oncret", StringComparison.OrdinalIgnoreCase) >= 0)
                    return mid2;
        }
        catch { }
        return ElementId.InvalidElementId;
    }

    /// <summary>Barras del elemento colocadas por Seldezo (comentario que empieza con «Seldezo»).</summary>
    public static List<Rebar> SeldezoRebars(Element host)
    {
        // Returns an empty list when the element cannot host rebar. The comment prefix is compared
        // ignoring case.
        var list = new List<Rebar>();
        var rh = RebarHostData.GetRebarHostData(host);
        if (rh == null) return list;
        foreach (var rb in rh.GetRebarsInHost())
            if ((rb.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "").StartsWith("Seldezo", StringComparison.OrdinalIgnoreCase))
                list.Add(rb);
        return list;
    }

    // ----- geometría -----

    private static IEnumerable<Solid> Solids(Element e)
    {
        // Fine detail without references. An element with no geometry yields nothing.
        var geo = e.get_Geometry(new Autodesk.Revit.DB.Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
        if (geo == null) yield break;
        foreach (var s in Walk(geo)) yield return s;
    }

    /// <summary>
    /// Goes down into geometry instances recursively and returns only solids with volume above
    /// 1e-9, so empty solids never reach the volume and box calculations.
    /// </summary>
    private static IEnumerable<Solid> Walk(GeometryElement ge)
    {
        foreach (GeometryObject go in ge)
        {
            if (go is Solid s && s.Volume > 1e-9) yield return s;
            else if (go is GeometryInstance gi)
                foreach (var sub in Walk(gi.GetInstanceGeometry())) yield return sub;
        }
    }
}
