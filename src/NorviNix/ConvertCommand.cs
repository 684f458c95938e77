/*
 * Turns elements that Extract.Guess labels "columna" or "trabe" into structural columns and
 * structural framing. It works on the selection or, when nothing is selected, on every column,
 * generic model and mass instance. Execute confirms with the user, then opens one transaction and
 * converts each candidate inside its own subtransaction. Box measures an oriented extent from the
 * element's solids. MakeColumn or MakeBeam turn that extent into a placement, using a sized type
 * that TypeFor finds or duplicates from the base type FindSymbol picked. Mark and material are
 * copied before the original is deleted. The type cache is shared by all iterations and emptied
 * whenever a subtransaction rolls back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DB = Autodesk.Revit.DB;

namespace NorviNix;

/// <summary>
/// Converts elements in other categories that read as columns or beams into structural ones. It works on the selected elements or,
/// with nothing selected, on all architectural columns, generic models and masses. Each one is recreated from a loaded structural
/// family type at the same place and with the same section. It keeps its mark and material, and the original is deleted.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public class ConvertCommand : IExternalCommand
{
    /// <summary>
    /// Candidate width parameter names, tried in this order by Dim; the first one that is a
    /// writable double parameter on the type is used.
    /// </summary>
    static readonly string[] WNames = { "b", "B", "Width", "Ancho", "bw", "Base", "w", "Largeur", "Largura" };
    /// <summary>
    /// Candidate depth names, searched the same way; both lists must resolve for a type to qualify
    /// in FindSymbol.
    /// </summary>
    static readonly string[] HNames = { "h", "H", "Depth", "Height", "Peralte", "Altura", "d", "Profundidad", "Hauteur", "Altura da seção" };
    /// <summary>
    /// Revit lengths are in feet, and 1 cm is 1/30.48 ft. Dividing feet by CM gives centimetres,
    /// and multiplying centimetres by CM gives feet; for example, 30 * CM ≈ 0.984 ft.
    /// </summary>
    const double CM = 1.0 / 30.48;

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uidoc = data.Application.ActiveUIDocument;
        if (uidoc == null) return Result.Cancelled;
        var doc = uidoc.Document;
        // Selected ids that no longer resolve to an element are dropped.
        var sel = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
        // This fallback runs only when the selection is empty; element types are excluded so only
        // placed instances are considered.
        if (sel.Count == 0) sel = new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Columns, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Mass })).ToList();

        // Only these two labels are converted; the label string also picks MakeColumn or MakeBeam
        // later.
        var candidates = sel.Select(e => (e, guess: Extract.Guess(e))).Where(x => x.guess == "columna" || x.guess == "trabe").ToList();
        // Guess is evaluated again here only to count footings and slabs, which are reported but
        // never converted.
        int others = sel.Count(e => { var g = Extract.Guess(e); return g == "zapata" || g == "losa"; });
        if (candidates.Count == 0)
        {
            TaskDialog.Show("Plinto", $"No se encontraron elementos que parezcan columnas o trabes en otra categoría." +
                (others > 0 ? $"\n{others} parecen zapatas o losas: esas se cambian a mano (categoría de la familia)." : ""));
            return Result.Cancelled;
        }
        // Either base type may be null when no qualifying type is loaded; elements of that kind
        // are then skipped, not the whole run.
        var colBase = FindSymbol(doc, BuiltInCategory.OST_StructuralColumns);
        var beamBase = FindSymbol(doc, BuiltInCategory.OST_StructuralFraming);
        // Candidates hold only the two kinds, so every non-column is a beam.
        int columns = candidates.Count(x => x.guess == "columna"), beams = candidates.Count - columns;
        var needed = new List<string>();
        if (columns > 0 && colBase == null) needed.Add("columna estructural rectangular (parámetros de ancho y peralte, p. ej. b y h)");
        if (beams > 0 && beamBase == null) needed.Add("viga estructural rectangular (parámetros de ancho y peralte)");

        var dlg = new TaskDialog("Seldezo · convertir parecidos")
        {
            MainInstruction = $"Cambiar {columns} columna{(columns == 1 ? "" : "s")} y {beams} trabe{(beams == 1 ? "" : "s")} a estructurales",
            MainContent = "Se crea cada una en el mismo lugar, con su sección y su marca, de una familia estructural cargada, y se borra la original. Se deshace con un Ctrl+Z." +
                (needed.Count > 0 ? $"\n\nFalta cargar una familia de {string.Join(" y una de ", needed)}; esas no se cambian." : "") +
                (others > 0 ? $"\n\n{others} elemento(s) parecen zapatas o losas: esos se cambian a mano." : ""),
            CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel
        };
        // Nothing in the model has changed before this point, so cancelling leaves it untouched.
        if (dlg.Show() != TaskDialogResult.Ok) return Result.Cancelled;

        int done = 0;
        var skipped = new List<string>();
        using (var tx = new Transaction(doc, "Seldezo · convertir parecidos"))
        {
            tx.Start();
            // Keyed by family id and rounded section, so repeated sizes reuse one type within the
            // run.
            var cache = new Dictionary<string, DB.FamilySymbol>();
            foreach (var (e, kind) in candidates)
            {
                // cada elemento en su subtransacción: si un paso falla, no queda la copia a medias
                using var sub = new SubTransaction(doc);
                sub.Start();
                // On any exception, the catch rolls this subtransaction back and records the
                // element with the message. It also clears the cache, because any type duplicated
                // or resized inside the subtransaction is undone.
                try
                {
                    DB.Element made = kind == "columna" ? (colBase == null ? null : MakeColumn(doc, e, colBase, cache))
                                                        : (beamBase == null ? null : MakeBeam(doc, e, beamBase, cache));
                    // Both Make methods return null before creating anything, so there is nothing
                    // to keep when this continues.
                    if (made == null) { skipped.Add($"{e.Name} ({e.Id.Value})"); continue; }
                    // keep the mark
                    var mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                    // The mark is written only when the original has a non-empty one; the target
                    // parameter may also be absent.
                    if (!string.IsNullOrEmpty(mark)) made.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(mark);
                    // CopyMaterial swallows its own errors, so a material problem never skips the
                    // element.
                    CopyMaterial(e, made);
                    // The original is deleted only after its replacement exists and is filled in.
                    doc.Delete(e.Id);
                    sub.Commit();
                    done++;
                }
                catch (Exception ex) { sub.RollBack(); cache.Clear(); skipped.Add($"{e.Name} ({e.Id.Value}): {ex.Message}"); }
            }
            // All successful conversions are committed together, so a single undo reverts the
            // whole run.
            tx.Commit();
        }
        // Only the first 12 skipped entries are listed, while the count covers all of them.
        TaskDialog.Show("Plinto", $"{done} elemento{(done == 1 ? "" : "s")} convertido{(done == 1 ? "" : "s")} a estructural." +
            (skipped.Count > 0 ? $"\nNo se pudieron cambiar {skipped.Count}:\n{string.Join("\n", skipped.Take(12))}" : "") +
            "\nVuelve a enviarlos a Seldezo para armarlos.");
        return Result.Succeeded;
    }

    /// <summary>A loaded family type of this category with width and height parameters; prefers a "Seldezo" one, then a concrete one.</summary>
    static DB.FamilySymbol FindSymbol(Document doc, BuiltInCategory cat)
    {
        // A type qualifies only if both a width and a depth parameter resolve through Dim.
        var types = new FilteredElementCollector(doc).OfClass(typeof(DB.FamilySymbol)).OfCategory(cat).Cast<DB.FamilySymbol>()
            .Where(s => Dim(s, WNames) != null && Dim(s, HNames) != null).ToList();
        // Preference order: family name starting with "Seldezo", then concrete structural
        // material, then any qualifying type.
        return types.FirstOrDefault(s => s.FamilyName.StartsWith("Seldezo"))
            ?? types.FirstOrDefault(s => s.Family?.StructuralMaterialType == DB.Structure.StructuralMaterialType.Concrete)
            ?? types.FirstOrDefault();
    }

    /// <summary>
    /// Returns the first listed name that is a writable double parameter on the type, or null.
    /// </summary>
    static DB.Parameter Dim(DB.FamilySymbol s, string[] names)
    {
        foreach (var n in names) { var p = s.LookupParameter(n); if (p != null && p.StorageType == StorageType.Double && !p.IsReadOnly) return p; }
        return null;
    }

    /// <summary>The type of the base family with this section (1 cm granularity), duplicated on demand, width/height set and activated.</summary>
    static DB.FamilySymbol TypeFor(Document doc, DB.FamilySymbol baseSym, double bcm, double hcm, Dictionary<string, DB.FamilySymbol> cache)
    {
        // Rounds to whole centimetres; for example, 29.6 × 40.2 becomes 30 and 40, giving key
        // "familyId|30x40" and type name "30x40".
        int W = (int)Math.Round(bcm), H = (int)Math.Round(hcm);
        var key = $"{baseSym.Family.Id.Value}|{W}x{H}";
        if (cache.TryGetValue(key, out var cached)) return cached;
        string name = $"{W}x{H}";
        // An existing type with that name in the same family is reused before duplicating.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(DB.FamilySymbol)).Cast<DB.FamilySymbol>()
            .FirstOrDefault(s => s.Family.Id == baseSym.Family.Id && s.Name == name);
        var t = existing ?? (DB.FamilySymbol)baseSym.Duplicate(name);
        // Sizes are written even on an existing type, so a "30x40" type is reset to 30 × 40 cm.
        Dim(t, WNames)?.Set(W * CM);
        Dim(t, HNames)?.Set(H * CM);
        // Activation is done here so the type can be placed by the Make methods.
        if (!t.IsActive) t.Activate();
        cache[key] = t;
        return t;
    }

    /// <summary>Oriented box of a linear element: (origin, longitudinal X, transverse Y, length range, depth range, elevation range) in its own space.</summary>
    static (DB.XYZ origin, DB.XYZ X, DB.XYZ Y, double u0, double u1, double v0, double v1, (double, double) z) Box(DB.Element e)
    {
        // Non-family-instances use the identity transform, so their axes are the project X and Y.
        var tr = (e as DB.FamilyInstance)?.GetTransform() ?? DB.Transform.Identity;
        // The element's X axis is flattened to plan; a vertical axis has zero plan length and
        // falls back to project X.
        var X = new DB.XYZ(tr.BasisX.X, tr.BasisX.Y, 0);
        if (X.GetLength() < 1e-6) X = DB.XYZ.BasisX;
        X = X.Normalize();
        // Z × X gives the plan direction perpendicular to X, turned 90° counterclockwise.
        var Y = DB.XYZ.BasisZ.CrossProduct(X);
        // Extremes start inverted so the first point sets them; u0 > u1 afterwards means no point
        // was added.
        double u0 = double.MaxValue, u1 = double.MinValue, v0 = u0, v1 = u1, z0 = u0, z1 = u1;
        void Add(DB.XYZ p)
        {
            double u = p.DotProduct(X), v = p.DotProduct(Y);
            u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v); z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
        }
        void Walk(DB.GeometryElement ge)
        {
            foreach (var go in ge)
            {
                // Only solids with volume contribute, through their tessellated edge points;
                // nested instances are walked recursively.
                if (go is DB.Solid s && s.Volume > 1e-6)
                {
                    foreach (DB.Edge ed in s.Edges) foreach (DB.XYZ p in ed.Tessellate()) Add(p);
                }
                else if (go is DB.GeometryInstance gi) Walk(gi.GetInstanceGeometry());
            }
        }
        var opts = new DB.Options { DetailLevel = DB.ViewDetailLevel.Fine };
        var g = e.get_Geometry(opts);
        if (g != null) Walk(g);
        // With no usable solid, the two bounding-box corners are projected instead.
        if (u0 > u1) { var bb = e.get_BoundingBox(null); Add(bb.Min); Add(bb.Max); }
        // The origin is always zero, so X * u + Y * v rebuilds a plan point directly.
        return (DB.XYZ.Zero, X, Y, u0, u1, v0, v1, (z0, z1));
    }

    static DB.Level LevelAtOrBelow(Document doc, double z)
    {
        // Levels are sorted by elevation so LastOrDefault picks the highest one that qualifies.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(DB.Level)).Cast<DB.Level>().OrderBy(l => l.Elevation).ToList();
        // A 0.01 ft tolerance applies, so z = 9.995 with levels at 0 and 10 picks 10. When every
        // level is higher, the lowest is used.
        return levels.LastOrDefault(l => l.Elevation <= z + 0.01) ?? levels.FirstOrDefault();
    }

    /// <summary>
    /// Returns the first level within tol feet of z (0.1 ft ≈ 3 cm), in collector order.
    /// </summary>
    static DB.Level LevelNear(Document doc, double z, double tol = 0.1) =>
        new FilteredElementCollector(doc).OfClass(typeof(DB.Level)).Cast<DB.Level>().FirstOrDefault(l => Math.Abs(l.Elevation - z) < tol);

    static DB.Element MakeColumn(Document doc, DB.Element e, DB.FamilySymbol baseSym, Dictionary<string, DB.FamilySymbol> cache)
    {
        var b = Box(e);
        // Width is measured along the element's X axis and depth along its Y axis, both in
        // centimetres.
        double wcm = (b.u1 - b.u0) / CM, dcm = (b.v1 - b.v0) / CM;
        // Rejects sections under 5 cm on a side, or heights under 0.5 ft.
        if (wcm < 5 || dcm < 5 || b.z.Item2 - b.z.Item1 < 0.5) return null;
        var sym = TypeFor(doc, baseSym, wcm, dcm, cache);
        // Centre of the box in plan.
        var xy = b.X * ((b.u0 + b.u1) / 2) + b.Y * ((b.v0 + b.v1) / 2);
        var lvl = LevelAtOrBelow(doc, b.z.Item1);
        // placed on the level below its bottom; base offset and top level are then set to span the original's height
        var fi = doc.Create.NewFamilyInstance(new DB.XYZ(xy.X, xy.Y, lvl.Elevation), sym, lvl, DB.Structure.StructuralType.Column);
        fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(b.z.Item1 - lvl.Elevation);
        var top = LevelNear(doc, b.z.Item2, 0.1);
        // A top within 0.1 ft of a level attaches to it with zero offset. Otherwise the top is
        // held by an offset from the base level.
        if (top != null) { fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(top.Id); fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(0); }
        else { fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(lvl.Id); fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(b.z.Item2 - lvl.Elevation); }
        // The plan angle of the X axis; for X = (0, 1), ang = π/2, and the column is rotated about
        // a vertical line through its centre.
        double ang = Math.Atan2(b.X.Y, b.X.X);
        if (Math.Abs(ang) > 1e-4) DB.ElementTransformUtils.RotateElement(doc, fi.Id, DB.Line.CreateBound(new DB.XYZ(xy.X, xy.Y, 0), new DB.XYZ(xy.X, xy.Y, 1)), ang);
        return fi;
    }

    static DB.Element MakeBeam(Document doc, DB.Element e, DB.FamilySymbol baseSym, Dictionary<string, DB.FamilySymbol> cache)
    {
        // Elements without a bounding box are not converted.
        if (e.get_BoundingBox(null) == null) return null;
        var b = Box(e);
        // The longer plan extent is taken as the beam axis; for a 400 × 25 cm footprint, that is
        // X.
        bool alongX = (b.u1 - b.u0) >= (b.v1 - b.v0);
        var along = alongX ? b.X : b.Y;            // the beam's long axis, on the plan
        var transVec = alongX ? b.Y : b.X;
        double uA = alongX ? b.u0 : b.v0, uB = alongX ? b.u1 : b.v1;
        double vMin = alongX ? b.v0 : b.u0, vMax = alongX ? b.v1 : b.u1;          // transverse extent
        // Width is the transverse extent and depth is the full vertical extent.
        double wcm = (vMax - vMin) / CM, dcm = (b.z.Item2 - b.z.Item1) / CM;
        // Rejects sections under 5 cm, or lengths under 1 ft.
        if (wcm < 5 || dcm < 5 || uB - uA < 1) return null;
        var sym = TypeFor(doc, baseSym, wcm, dcm, cache);
        var mid = transVec * ((vMin + vMax) / 2);
        // The endpoints lie at the ends of the long extent, centred across the width.
        var p1 = along * uA + mid;
        var p2 = along * uB + mid;
        var lvl = LevelAtOrBelow(doc, b.z.Item2);
        // The line runs at the top elevation, hosted on the level at or below it.
        var line = DB.Line.CreateBound(new DB.XYZ(p1.X, p1.Y, b.z.Item2), new DB.XYZ(p2.X, p2.Y, b.z.Item2));
        return doc.Create.NewFamilyInstance(line, sym, lvl, DB.Structure.StructuralType.Beam);
    }

    /// <summary>Best-effort: copy the material from the original onto the new element, if the family has a material parameter.</summary>
    static void CopyMaterial(DB.Element from, DB.Element to)
    {
        try
        {
            DB.ElementId mid = DB.ElementId.InvalidElementId;
            // Takes the first material-typed ElementId parameter that holds a valid id.
            foreach (DB.Parameter p in from.Parameters)
                if (p.StorageType == StorageType.ElementId && p.Definition?.GetDataType() == DB.SpecTypeId.Reference.Material && p.AsElementId() != DB.ElementId.InvalidElementId) { mid = p.AsElementId(); break; }
            // Otherwise it falls back to the first non-paint material of the geometry.
            if (mid == DB.ElementId.InvalidElementId) mid = from.GetMaterialIds(false).FirstOrDefault() ?? DB.ElementId.InvalidElementId;
            if (mid == DB.ElementId.InvalidElementId) return;
            var mp = to.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            // The material is written only to a structural material parameter that exists and is
            // writable.
            if (mp != null && !mp.IsReadOnly) mp.Set(mid);
        }
        catch { }
    }
}
