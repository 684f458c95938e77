/*
 * Static helpers for a Revit add-in that work on model data rather than shape: they read and write
 * parameter values as display text, filter elements into id lists, batch-edit parameters, export
 * sheets to PDF and DWG, join intersecting elements by a category ranking, color elements per view
 * with a drafting-view legend, and switch rebar visibility. Param and Text are the shared base.
 * Select, Match, SetParams, ColorBy and FileName all read values through them, and SetText is the
 * writer that SetParams uses. Each public method that changes the document opens and commits its
 * own Transaction. ColorLegend runs inside the one ColorBy opens.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace NorviNix;

/// <summary>
/// ✦ Herramientas · las que no son geometría. Selección avanzada, parámetros,
/// planos→PDF y colorear por parámetro.
/// </summary>
public static class Tools
{
    /// <summary>Orden de unión · aberturas y femeninos primero para que los muros los respeten.</summary>
    public static readonly BuiltInCategory[] JoinOrder =
    {
        BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_CurtainWallPanels,
        BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns,
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_DuctCurves,
        BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_ConduitCurves, BuiltInCategory.OST_CableTray,
    };

    /// <summary>Paleta tipo Smart Color Coding · tonos tomados del estilo Seldezo.</summary>
    public static readonly Color[] Palette =
    {
        new(0x5B, 0x9B, 0xD5), new(0xA9, 0xD1, 0x8E), new(0xF4, 0xB1, 0x84), new(0xC0, 0x9A, 0xD6),
        new(0xE6, 0xBE, 0x8C), new(0xB4, 0xC7, 0xE7), new(0xF7, 0xCB, 0xAC), new(0xC5, 0x5A, 0x11),
        new(0xFF, 0xE6, 0x99), new(0x9D, 0xC3, 0xE6), new(0xC5, 0xE0, 0xB4), new(0xFF, 0x9D, 0x3D),
    };

    /// <summary>Categorías del acero y demás concreto reforzado.</summary>
    public static readonly BuiltInCategory[] RebarCats =
    {
        BuiltInCategory.OST_Rebar, BuiltInCategory.OST_Rebar_Tags, BuiltInCategory.OST_RebarDistribution,
        BuiltInCategory.OST_RebarSchedule,
        BuiltInCategory.OST_RebarCurves, BuiltInCategory.OST_RebarInSystemCurves,
        BuiltInCategory.OST_FabricSheets, BuiltInCategory.OST_FabricAreas,
        BuiltInCategory.OST_FabricWireSchedule,
        BuiltInCategory.OST_PathRein, BuiltInCategory.OST_AreaRein,
    };

    /// <summary>Busca un parámetro de ejemplar y, si no, el de su tipo.</summary>
    public static Parameter? Param(Element? e, string name)
    {
        // A null element or an empty name gives null before any lookup is made.
        if (e == null || string.IsNullOrEmpty(name)) return null;
        // The instance parameter wins. The element's type is consulted only when the element
        // itself has no parameter by that name.
        var p = e.LookupParameter(name);
        if (p != null) return p;
        var type = e.Document.GetElement(e.GetTypeId());
        // The ?. covers an element whose type id does not resolve to an element.
        return type?.LookupParameter(name);
    }

    /// <summary>Lo que muestra Revit del parámetro, con unidades de proyecto.</summary>
    public static string Text(Parameter? p)
    {
        // Null or valueless parameters give an empty string, never null, so callers can compare
        // and group results without null checks.
        if (p == null || !p.HasValue) return "";
        switch (p.StorageType)
        {
            case StorageType.String: return p.AsString() ?? "";
            // ElementId values resolve to the referenced element's name, such as a level name. An
            // invalid or unresolved id falls back to the formatted value string, then to "".
            case StorageType.ElementId:
                var id = p.AsElementId();
                var el = id != ElementId.InvalidElementId ? p.Element.Document.GetElement(id) : null;
                return el?.Name ?? p.AsValueString() ?? "";
            // Numbers use Revit's formatted value first. Only if that is null is the raw integer
            // used, or the raw double in internal units written with invariant culture.
            default: return p.AsValueString() ?? (p.StorageType == StorageType.Integer
                ? p.AsInteger().ToString()
                : p.AsDouble().ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Número de un parámetro · respeta unidades de pie y milímetros.</summary>
    private static double? Number(Parameter? p)
    {
        if (p == null || !p.HasValue) return null;
        // Integers are returned unchanged, so yes/no parameters compare as 0 or 1.
        if (p.StorageType == StorageType.Integer) return p.AsInteger();
        if (p.StorageType == StorageType.Double)
        {
            // Doubles are converted from internal units to the parameter's own unit. For example,
            // a stored length of 1 ft compares as 304.8 when the unit is millimeters. If the unit
            // lookup or conversion throws, the raw internal value is used.
            try { return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId()); }
            catch { return p.AsDouble(); }
        }
        // String and ElementId values fall back to the first number in their display text, with a
        // comma accepted as the decimal mark. "Nivel 2,5" gives 2.5, and text without digits gives
        // null.
        var m = Regex.Match(Text(p), @"-?\d+(?:[.,]\d+)?");
        return m.Success ? double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Pone un valor · texto, número (con unidades) o entero/sí-no.</summary>
    public static bool SetText(Parameter? p, string v)
    {
        // Null or read-only parameters report false without any write being attempted.
        if (p == null || p.IsReadOnly) return false;
        // Any exception thrown by Revit during the write is reported as false instead of
        // propagating.
        try
        {
            switch (p.StorageType)
            {
                // A null value is stored as an empty string.
                case StorageType.String: return p.Set(v ?? "");
                case StorageType.Integer:
                    // Integer parameters accept digits, or the words sí/si/yes (stored as 1) and
                    // no (stored as 0), compared ignoring case. Any other text gives false.
                    if (int.TryParse(v, out var i)) return p.Set(i);
                    if (v != null && (v.Equals("sí", StringComparison.OrdinalIgnoreCase)
                        || v.Equals("si", StringComparison.OrdinalIgnoreCase)
                        || v.Equals("yes", StringComparison.OrdinalIgnoreCase))) return p.Set(1);
                    if (v != null && v.Equals("no", StringComparison.OrdinalIgnoreCase)) return p.Set(0);
                    return false;
                case StorageType.Double:
                    // Doubles are first tried as text with units through SetValueString, for
                    // example "3000 mm". If that fails, a bare number with a dot or comma is read
                    // in the parameter's display unit and converted to internal units, so "2,5" is
                    // stored as 2.5 of that unit.
                    return p.SetValueString(v ?? "")
                        || (double.TryParse((v ?? "").Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var d) && p.Set(UnitUtils.ConvertToInternalUnits(d, p.GetUnitTypeId())));
                default: return false;
            }
        }
        catch { return false; }
    }

    // ── Selección avanzada ──

    public class SelectQuery
    {
        /// <summary>
        /// Categories are matched by display name, ignoring case. An empty list means every model
        /// category.
        /// </summary>
        public List<string> Categories { get; set; } = new();
        /// <summary>
        /// The level name must match exactly, ignoring case. A null or blank value means no level
        /// filter.
        /// </summary>
        public string? Level { get; set; }
        public string? TypeContains { get; set; }
        public bool ActiveViewOnly { get; set; } = true;
        public string? Param { get; set; }
        /// <summary>
        /// Op takes one of the operators Match understands. Unknown text falls back to equality.
        /// </summary>
        public string Op { get; set; } = "=";
        public string Value { get; set; } = "";
    }

    /// <summary>Elementos que cumplen el filtro · devuelve ids.</summary>
    public static List<ElementId> Select(Document doc, View? view, SelectQuery q)
    {
        // With a null view the whole document is searched, even when ActiveViewOnly is true.
        var col = q.ActiveViewOnly && view != null
            ? new FilteredElementCollector(doc, view.Id)
            : new FilteredElementCollector(doc);
        // A null category list is treated as empty.
        var want = new HashSet<string>(q.Categories ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var ids = new List<ElementId>();

        // Element types are excluded, so only placed instances are returned.
        foreach (var e in col.WhereElementIsNotElementType())
        {
            var cat = e.Category;
            if (cat == null) continue;
            // With no categories given, only model categories pass. With categories given, any
            // category type passes if its name is in the list.
            if (cat.CategoryType != CategoryType.Model && want.Count == 0) continue;
            if (want.Count > 0 && !want.Contains(cat.Name)) continue;

            if (!string.IsNullOrWhiteSpace(q.Level))
            {
                // The level name is taken from the first non-empty source: the element's LevelId,
                // then the family level, then the level parameter, then a wall's base constraint.
                var lvl = doc.GetElement(e.LevelId)?.Name ?? Text(e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)) ?? "";
                if (string.IsNullOrEmpty(lvl)) lvl = Text(e.get_Parameter(BuiltInParameter.LEVEL_PARAM));
                if (string.IsNullOrEmpty(lvl)) lvl = Text(e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT));
                // When a level is requested, elements whose level can't be resolved never match.
                if (!string.Equals(lvl, q.Level, StringComparison.OrdinalIgnoreCase)) continue;
            }
            if (!string.IsNullOrWhiteSpace(q.TypeContains))
            {
                var type = doc.GetElement(e.GetTypeId()) as ElementType;
                // The searched text is "FamilyName TypeName", so the substring can match either
                // part. Elements without a resolvable type use their own name.
                var txt = (type?.FamilyName ?? "") + " " + (type?.Name ?? e.Name);
                if (txt.IndexOf(q.TypeContains, StringComparison.OrdinalIgnoreCase) < 0) continue;
            }
            if (!string.IsNullOrWhiteSpace(q.Param))
            {
                // The lookup goes through Param, so type parameters can satisfy the filter too.
                if (!Match(Param(e, q.Param), q.Op, q.Value)) continue;
            }
            ids.Add(e.Id);
        }
        return ids;
    }

    /// <summary>El parámetro cumple la comparación.</summary>
    public static bool Match(Parameter? p, string op, string v)
    {
        // Every comparison except the numeric ones works on the display text from Text. A missing
        // parameter therefore counts as "".
        var text = Text(p);
        v ??= "";
        // A null operator means "=". Lower-casing lets "Contiene" and "contiene" behave the same.
        switch ((op ?? "=").ToLowerInvariant())
        {
            // The empty and filled tests ignore v completely.
            case "vacío": case "vacio": return string.IsNullOrWhiteSpace(text);
            case "lleno": return !string.IsNullOrWhiteSpace(text);
            // Inequality compares text ignoring case. An element without the parameter gives ""
            // and so matches "!= x" for any non-empty x.
            case "!=": case "<>": case "≠": return !string.Equals(text, v, StringComparison.OrdinalIgnoreCase);
            case "contiene": return text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0;
            case "empieza": return text.StartsWith(v, StringComparison.OrdinalIgnoreCase);
            case ">": case "<": case ">=": case "<=":
                // Numeric comparisons need both sides to be numbers. The parameter comes from
                // Number, and v is parsed with a dot or comma as the decimal mark. Either side
                // failing gives false.
                var n = Number(p);
                if (n == null || !double.TryParse(v.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var m)) return false;
                return op == ">" ? n > m : op == "<" ? n < m : op == ">=" ? n >= m : n <= m;
            default:
                // Equality first compares text. If that fails it compares numbers within 1e-6. For
                // example, display text "3000 mm" against "3000" fails as text but matches through
                // Number when the unit is millimeters.
                if (string.Equals(text, v, StringComparison.OrdinalIgnoreCase)) return true;
                var num = Number(p);
                return num != null && double.TryParse(v.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var w) && Math.Abs(num.Value - w) < 1e-6;
        }
    }

    /// <summary>Parámetros que existen · para marcar o ver columnas.</summary>
    public static List<string> ParamNames(Document doc, IEnumerable<ElementId> ids, bool writableOnly)
    {
        // Names that differ only in case are merged, and the list comes back in alphabetical
        // order.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        // Una casa trae miles de ejemplares y tocarlos todos se queda colgado del bridge.
        // Una muestra pequeña da la lista entera de parámetros en milisegundos.

        foreach (var id in ids.Take(200))
        {
            // Ids that no longer resolve are skipped.
            var e = doc.GetElement(id);
            if (e == null) continue;
            // With writableOnly, read-only instance parameters are left out.
            foreach (Parameter p in e.Parameters)
                if (!writableOnly || !p.IsReadOnly) set.Add(p.Definition.Name);
            // Type parameters are added only when writableOnly is false. This matches SetParams,
            // which writes only through the element's own LookupParameter.
            if (!writableOnly)
            {
                var type = doc.GetElement(e.GetTypeId());
                if (type != null) foreach (Parameter p in type.Parameters) set.Add(p.Definition.Name);
            }
        }
        return set.ToList();
    }

    // ── Editar parámetros en lote ──

    public class ParamJob
    {
        public string? Param { get; set; }
        /// <summary>
        /// Mode is compared exactly, so a mode in a different case falls to the plain "valor"
        /// behavior.
        /// </summary>
        public string Mode { get; set; } = "valor";   // valor · copiar · prefijo · reemplazar · numerar
        public string Value { get; set; } = "";
        public string? From { get; set; }             // parámetro origen
        public string Value2 { get; set; } = "";      // sufijo
        public int Start { get; set; } = 1;
        public int Step { get; set; } = 1;
        /// <summary>
        /// Digits is the zero-padded width of the number. 0 behaves like 1.
        /// </summary>
        public int Digits { get; set; } = 0;
        public bool ByPosition { get; set; } = true;  // ordenar de izquierda a derecha
    }

    /// <summary>Pone valores en un parámetro de varios elementos.</summary>
    public static (int done, int skipped) SetParams(Document doc, IList<ElementId> ids, ParamJob j)
    {
        int done = 0, skipped = 0;
        // Ids that don't resolve are dropped here and are not counted as skipped. When numbering
        // by position, element centers are rounded to 0.1 ft in Y, rows are taken from lowest Y
        // upward, and X orders each row. Elements without a bounding box sort as if at 0.
        var list = ids.Select(doc.GetElement).Where(e => e != null).ToList();

        // numerar sigue la posición · primero por fila (Y), luego por X
        if (j.Mode == "numerar" && j.ByPosition)
            list = list.OrderBy(e => { var bb = e.get_BoundingBox(null); return bb != null ? Math.Round((bb.Min.Y + bb.Max.Y) / 2, 1) : 0; })
                       .ThenBy(e => { var bb = e.get_BoundingBox(null); return bb != null ? (bb.Min.X + bb.Max.X) / 2 : 0; }).ToList();

        // The whole batch runs in one transaction. An element that fails is counted as skipped,
        // and the others are still committed.
        using (var trans = new Transaction(doc, "Seldezo · parámetros"))
        {
            trans.Start();
            // An element without a writable parameter uses no number. A value that is built but
            // then rejected by SetText still advances the counter.
            int n = j.Start;
            foreach (var e in list)
            {
                // Targets are looked up on the instance only, so a type-only parameter counts as
                // skipped.
                var p = e.LookupParameter(j.Param);
                if (p == null || p.IsReadOnly) { skipped++; continue; }
                string value;
                switch (j.Mode)
                {
                    case "copiar":
                        // The source parameter is read through Param, so it may come from the
                        // element's type. From is expected to be set in this mode.
                        value = Text(Param(e, j.From!));
                        break;
                    case "prefijo":
                        // prefijo wraps the current text, putting Value before it and Value2 after
                        // it.
                        value = (j.Value) + Text(p) + (j.Value2 ?? "");
                        break;
                    case "reemplazar":
                        // With an empty search text, reemplazar writes the current text back
                        // unchanged.
                        value = string.IsNullOrEmpty(j.Value) ? Text(p) : Text(p).Replace(j.Value, j.Value2 ?? "");
                        break;
                    case "numerar":
                        // With Value "P-", Start 1, Step 1, Digits 3 and Value2 "", successive
                        // elements get "P-001", "P-002", "P-003".
                        value = (j.Value) + n.ToString(new string('0', Math.Max(1, j.Digits))) + (j.Value2 ?? "");
                        n += j.Step;
                        break;
                    default:
                        // "valor" and any unknown mode write Value as it is.
                        value = j.Value;
                        break;
                }
                // Writing goes through SetText, so its parsing rules for integers, yes/no and
                // units apply to every mode.
                if (SetText(p, value)) done++; else skipped++;
            }
            trans.Commit();
        }
        return (done, skipped);
    }

    // ── Planos → PDF ──

    public class PrintJob
    {
        public List<string> Numbers { get; set; } = new();   // vacío = todos
        public bool Pdf { get; set; } = true;
        public bool Dwg { get; set; }
        /// <summary>
        /// The placeholders are resolved in FileName.
        /// </summary>
        public string Pattern { get; set; } = "{número} {nombre}";
        /// <summary>
        /// A null or blank folder selects a dated default folder under Documents.
        /// </summary>
        public string? Folder { get; set; }
        public bool CombinePdf { get; set; }
        public bool BlackLines { get; set; }   // todo a negro · planos que se guardan
    }

    /// <summary>Exporta los planos en PDF y, opcional, en DWG hoja por hoja.</summary>
    public static Dictionary<string, object?> Print(Document doc, PrintJob j)
    {
        // Sheet numbers are matched ignoring case. An empty list selects every sheet.
        var want = new HashSet<string>(j.Numbers ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        // Placeholder sheets are excluded. Ordering is ordinal, so "A-10" comes before "A-2".
        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder && (want.Count == 0 || want.Contains(s.SheetNumber)))
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();

        // The default folder includes the document title stripped of invalid file-name characters,
        // plus the time to the minute. Exports started within the same minute share one folder.
        var folder = !string.IsNullOrWhiteSpace(j.Folder) ? j.Folder!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Seldezo", "Impresión", string.Concat(doc.Title.Split(Path.GetInvalidFileNameChars())), DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        Directory.CreateDirectory(folder);

        var files = new List<string>();
        var errors = new List<string>();

        if (j.Pdf)
        {
            // The local factory builds fresh options for every export call, with only the file
            // name and the combine flag changing.
            PDFExportOptions PdfOpts(string fn, bool combine) => new()
            {
                FileName = fn, Combine = combine,
                PaperFormat = ExportPaperFormat.Default, ZoomType = ZoomType.Zoom, ZoomPercentage = 100,
                HideCropBoundaries = true, HideScopeBoxes = true, HideReferencePlane = true,
                HideUnreferencedViewTags = true,
                // negros puros, a 300 dpi
                ColorDepth = j.BlackLines ? ColorDepthType.BlackLine : ColorDepthType.Color,
                RasterQuality = RasterQualityType.High,
            };

            // One merged PDF is made only when CombinePdf is set and there are sheets. Otherwise
            // each sheet is exported on its own.
            if (j.CombinePdf && sheets.Count > 0)
            {
                // The merged file name is the document title plus " - planos", with invalid
                // characters removed.
                var combined = string.Concat((doc.Title + " - planos").Split(Path.GetInvalidFileNameChars()));
                try
                {
                    // A false return and an exception are both recorded as errors. Later exports
                    // still run.
                    if (doc.Export(folder, sheets.Select(s => s.Id).ToList(), PdfOpts(combined, true)))
                        files.Add(combined + ".pdf");
                    else errors.Add("PDF combinado: Revit no lo exportó.");
                }
                catch (Exception e) { errors.Add("PDF combinado: " + e.Message); }
            }
            else
            {
                foreach (var s in sheets)
                {
                    var fn = FileName(s, j.Pattern);
                    try
                    {
                        // Each sheet gets its own one-sheet export, with the name built by
                        // FileName from Pattern.
                        if (doc.Export(folder, new List<ElementId> { s.Id }, PdfOpts(fn, true)))
                            files.Add(fn + ".pdf");
                        else errors.Add(s.SheetNumber + " PDF: Revit no lo exportó.");
                    }
                    catch (Exception e) { errors.Add(s.SheetNumber + " PDF: " + e.Message); }
                }
            }
        }

        // DWG export runs per sheet, independently of the PDF settings.
        if (j.Dwg)
        {
            // ReferenceView no acepta una hoja a secas y el export falla sin decir nada.
            var dwgOpts = new DWGExportOptions { MergedViews = true };
            dwgOpts.FileVersion = ACADVersion.R2018;

            foreach (var s in sheets)
            {
                var fn = FileName(s, j.Pattern);
                try
                {
                    // The file name is passed without an extension, and ".dwg" is appended only to
                    // the reported name.
                    if (doc.Export(folder, fn, new List<ElementId> { s.Id }, dwgOpts))
                        files.Add(fn + ".dwg");
                    else errors.Add(s.SheetNumber + " DWG: Revit no lo exportó.");
                }
                catch (Exception e) { errors.Add(s.SheetNumber + " DWG: " + e.Message); }
            }
            // Every .pcp file in the output folder is removed, including any left by earlier
            // exports into the same folder. Failures during this cleanup are ignored.
            try { foreach (var f in Directory.GetFiles(folder, "*.pcp")) File.Delete(f); }
            catch { }
        }

        // "ok" is true only when no export reported an error. The names in "files" are relative to
        // "dir".
        return new Dictionary<string, object?>
        {
            ["ok"] = errors.Count == 0,
            ["dir"] = folder,
            ["files"] = files,
            ["errors"] = errors,
        };
    }

    public static string FileName(ViewSheet s, string pattern)
    {
        // {revisión} · Sheet Current Revision Number de Revit, el mismo dato de
        // la cajetilla.
        var doc = s.Document;
        string rev = "";
        // A failed revision lookup leaves {revisión} empty.
        try { rev = Text(s.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)); }
        catch { }

        // Accented and unaccented spellings of each placeholder are accepted, and a null pattern
        // means "{número} {nombre}". For example, sheet A-101 named "Planta baja" gives "A-101
        // Planta baja".
        var name = (pattern ?? "{número} {nombre}")
            .Replace("{número}", s.SheetNumber).Replace("{numero}", s.SheetNumber)
            .Replace("{nombre}", s.Name).Replace("{revisión}", rev)
            .Replace("{revision}", rev)
            .Replace("{fecha}", DateTime.Now.ToString("yyyy-MM-dd"))
            .Replace("{proyecto}", doc.ProjectInformation?.Name ?? doc.Title);
        // Invalid characters are removed, not replaced, so "A/101" becomes "A101".
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        name = name.Trim();
        // If nothing is left after trimming, the sheet number is used as the name.
        return string.IsNullOrEmpty(name) ? s.SheetNumber : name;
    }

    // ── Unir geometría ──

    public class JoinResult
    {
        /// <summary>
        /// Joined counts joins created here. Switched counts order changes made on joins that
        /// already existed.
        /// </summary>
        public int Joined { get; set; }
        public int Switched { get; set; }
        /// <summary>
        /// Pairs counts distinct intersecting pairs examined. Errors keeps at most ten messages.
        /// </summary>
        public int Pairs { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>Acepta errores de unión · sin esto Revit abre su cuadro de advertencias.</summary>
    private class QuietFailures : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            // Only warnings are deleted. Failures of higher severity still go through Revit's
            // normal handling.
            foreach (var f in fa.GetFailureMessages())
                if (f.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(f);
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Une los elementos de la vista · los que se cortan aceptan los cortados.</summary>
    public static JoinResult AutoJoin(Document doc, View? view, IList<BuiltInCategory>? order = null)
    {
        // A category's rank is its index in the order list. A lower index means the element cuts.
        order = order ?? JoinOrder;
        var res = new JoinResult();
        var all = new List<(Element e, int rank)>();
        for (int r = 0; r < order.Count; r++)
        {
            // With a null view, elements are gathered from the whole document.
            var col = (view != null ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc))
                      .OfCategory(order[r]).WhereElementIsNotElementType();
            foreach (var e in col) all.Add((e, r));
        }

        using (var t = new Transaction(doc, "Seldezo · unir geometría"))
        {
            t.Start();
            // Sin esto Revit abre su cuadro de "Quitar elementos" cuando dos
            // quedan colineales.
            var fho = t.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(new QuietFailures());
            t.SetFailureHandlingOptions(fho);
            // Each pair is keyed by its sorted ids, so it is handled once, whichever of its two
            // elements finds it first.
            var done = new HashSet<(long, long)>();
            var rank = new Dictionary<long, int>();
            // The rank map also serves as membership. Intersecting elements outside the collected
            // categories are skipped further down.
            foreach (var (e, r) in all) rank[e.Id.Value] = r;

            foreach (var (e, rankVal) in all)
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // Candidates pass a fast bounding-box test first, then an exact intersection with
                // e. The search covers the whole document, and the rank map limits it to the
                // collected set.
                var outline = new Outline(bb.Min, bb.Max);
                var near = new FilteredElementCollector(doc)
                    .WherePasses(new BoundingBoxIntersectsFilter(outline))
                    .WherePasses(new ElementIntersectsElementFilter(e)).ToElements();
                foreach (var other in near)
                {
                    if (other.Id == e.Id) continue;
                    if (!rank.TryGetValue(other.Id.Value, out var r2)) continue;
                    var key = e.Id.Value < other.Id.Value ? (e.Id.Value, other.Id.Value) : (other.Id.Value, e.Id.Value);
                    if (!done.Add(key)) continue;
                    res.Pairs++;
                    Element a, b;
                    // The element with the lower rank becomes a, the intended cutter. With equal
                    // ranks, e stays as a.
                    if (r2 >= rankVal) { a = e; b = other; } else { a = other; b = e; }
                    try
                    {
                        // A new join is created only when none exists. When the ranks differ and a
                        // is not already cutting, the order is switched. A pair that is newly
                        // joined and then switched counts only as Joined.
                        bool joined = JoinGeometryUtils.AreElementsJoined(doc, a, b);
                        if (!joined) { JoinGeometryUtils.JoinGeometry(doc, a, b); res.Joined++; }
                        // Pairs of equal rank keep whatever cut order Revit gives them.
                        if (rankVal != r2 && !JoinGeometryUtils.IsCuttingElementInJoin(doc, a, b))
                        {
                            JoinGeometryUtils.SwitchJoinOrder(doc, a, b);   // a corta a b
                            if (joined) res.Switched++;
                        }
                    }
                    catch (Exception ex) { if (res.Errors.Count < 10) res.Errors.Add($"{a.Id.Value}–{b.Id.Value}: {ex.Message}"); }
                }
            }
            t.Commit();
        }
        return res;
    }

    // ── Colorear por parámetro ──

    /// <summary>Pinta por parámetro con el patrón sólido nativo del proyecto.</summary>
    public static List<(string value, Color color, int count)> ColorBy(Document doc, View v, IList<string> categories,
        string param, bool legend = true)
    {
        // Categories are filtered as in Select: listed names match ignoring case, and an empty
        // list means model categories only.
        var cats = new HashSet<string>(categories ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        // Elements are grouped by display text read through Param. Elements without the parameter
        // form the "" group. Groups are sorted with Mexican Spanish rules, ignoring case.
        var groups = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType()
            .Where(e => e.Category != null && (cats.Count > 0 ? cats.Contains(e.Category.Name) : e.Category.CategoryType == CategoryType.Model))
            .ToList()
            .GroupBy(e => Text(Param(e, param))).OrderBy(g => g.Key, StringComparer.Create(CultureInfo.GetCultureInfo("es-MX"), true)).ToList();

        // The first solid fill pattern in the project is used. If there is none, only the line
        // color is overridden.
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        var solidId = solid?.Id ?? ElementId.InvalidElementId;

        var res = new List<(string value, Color color, int count)>();
        using (var t = new Transaction(doc, "Seldezo · colorear por " + param))
        {
            t.Start();
            int i = 0;
            foreach (var g in groups)
            {
                // The palette cycles, so the thirteenth group reuses the first color.
                var color = Palette[i++ % Palette.Length];

                var ogs = new OverrideGraphicSettings()
                    // la línea un tono más oscura que el relleno
                    .SetProjectionLineColor(new Color((byte)(color.Red * 0.6), (byte)(color.Green * 0.6), (byte)(color.Blue * 0.6)));
                if (solidId != ElementId.InvalidElementId)
                    ogs.SetSurfaceForegroundPatternId(solidId)
                       .SetSurfaceForegroundPatternColor(color)
                       .SetSurfaceForegroundPatternVisible(true)
                       .SetCutForegroundPatternId(solidId)
                       .SetCutForegroundPatternColor(color)
                       .SetCutForegroundPatternVisible(true);

                // The settings replace the element's whole override in this view. Failures on
                // single elements are ignored.
                foreach (var e in g)
                    try { v.SetElementOverrides(e.Id, ogs); } catch { }
                // The empty value is labeled "(vacío)". The count is the group size, including any
                // elements whose override failed.
                res.Add((string.IsNullOrEmpty(g.Key) ? "(vacío)" : g.Key, color, g.Count()));
            }
            // The legend is drawn inside the same transaction, so it is committed together with
            // the colors.
            if (legend && res.Count > 0) ColorLegend(doc, param, res);
            t.Commit();
        }
        return res;
    }

    /// <summary>Dibuja la leyenda en una vista de dibujo propia · no es una vista del plano.</summary>
    private static void ColorLegend(Document doc, string param, List<(string value, Color color, int count)> items)
    {
        // The view name is the parameter name with invalid file-name characters and {}[]:;
        // removed.
        var name = "Seldezo · Colores por " + string.Concat(param.Split(Path.GetInvalidFileNameChars().Concat("{}[]:;".ToCharArray()).ToArray()));

        // An earlier legend with the same name is deleted, so running again replaces it.
        foreach (var old in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<View>()
            .Where(x => x.Name == name).Select(x => x.Id).ToList())
            try { doc.Delete(old); } catch { }

        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
        // Without a drafting view type, no legend is drawn.
        if (vft == null) return;

        var view = ViewDrafting.Create(doc, vft.Id);
        // If the name can't be set, the view keeps the name Revit gave it.
        try { view.Name = name; } catch { }
        view.Scale = 50;

        var regions = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        // Any filled region type serves as the template for the per-color types. If none exists,
        // the new view stays empty.
        var solid = regions.FirstOrDefault();
        if (solid == null) return;
        var solidId = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                          .FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;
        // The first text note type in the project is used. If a note can't be created, that label
        // is skipped.
        var textType = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();

        // At 1:50, 1 mm on paper is 50 mm in the model, which is 50/304.8 ft.
        double k = view.Scale / 304.8;   // mm de papel → pies del modelo

        // P turns paper millimeters into model points in the view plane.
        XYZ P(double a, double b) => new(a * k, b * k, 0);

        double y = 0;
        foreach (var item in items)
        {
            // The type name is built from the zero-padded RGB values, so the same color reuses one
            // type across runs and parameters.
            var type = $"Seldezo color {item.color.Red:000}-{item.color.Green:000}-{item.color.Blue:000}";
            var rt = regions.FirstOrDefault(r => r.Name == type);
            if (rt == null)
            {
                rt = solid.Duplicate(type) as FilledRegionType;
                // The new type is added to the cached list, so a later item with the same color
                // finds it.
                regions.Add(rt!);
                try { rt!.ForegroundPatternId = solidId; rt.ForegroundPatternColor = item.color;
                      rt.BackgroundPatternId = ElementId.InvalidElementId; } catch { }
            }

            // Each swatch is a 12×4 mm rectangle. Rows step down 6 mm, leaving a 2 mm gap, and the
            // label sits at x = 15 mm, level with the swatch's middle.
            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(P(0, y), P(12, y)));
            loop.Append(Line.CreateBound(P(12, y), P(12, y + 4)));
            loop.Append(Line.CreateBound(P(12, y + 4), P(0, y + 4)));
            loop.Append(Line.CreateBound(P(0, y + 4), P(0, y)));
            try { FilledRegion.Create(doc, rt!.Id, view.Id, new List<CurveLoop> { loop }); } catch { }

            try
            {
                var opts = new TextNoteOptions(textType) { VerticalAlignment = VerticalTextAlignment.Middle };
                TextNote.Create(doc, view.Id, P(15, y + 2), $"{item.value}  ({item.count})", opts);
            }
            catch { }
            y -= 6;
        }
    }

    // ── Todo a negro / acero sólido ──

    /// <summary>La categoría de acero está visible en esta vista · <br/>
    /// Revit esconde las varillas en el 3D por defecto y por eso el botón nunca
    /// apareció hasta que se mira la visibilidad de categorías del proyecto.</summary>
    public static bool RebarVisible(Document doc, View v)
    {
        // A project without the rebar category reports false.
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_Rebar);
        if (cat == null) return false;
        // A category hidden in the view reports false. Errors from the check are ignored.
        try { if (v.GetCategoryHidden(cat.Id)) return false; } catch { }
        // While temporary hide/isolate is active, the rebar category must be reported visible
        // under it.
        try { if (v.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)
                  && !v.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, cat.Id)) return false; }
        catch { }
        return true;
    }

    /// <summary>Pone o el acero o el fondo gris, sin tocar lo demás.</summary>
    public static bool ToggleRebar(Document doc, View v)
    {
        // The target state is the opposite of what RebarVisible reports now.
        var wantOn = !RebarVisible(doc, v);
        // Categories that don't exist in the project are dropped.
        var cats = RebarCats.Select(b => Category.GetCategory(doc, b)).Where(c => c != null)
            .Select(c => c!.Id).ToList();
        // La plantilla de vista lleva Rebar escondido y no conviene tocarla ·
        // se apaga por visibilidad temporal que se limpia con Revit.
        bool tempHide = v.ViewTemplateId != ElementId.InvalidElementId
            && doc.GetElement(v.ViewTemplateId) is View tpl
            && (tpl.GetNonControlledTemplateParameterIds()?.Contains(
                new ElementId(BuiltInParameter.VIS_GRAPHICS_REBAR)) == false);

        // tempHide is true only when the view has a template whose non-controlled parameter list
        // lacks VIS_GRAPHICS_REBAR. A null list makes it false.
        using (var t = new Transaction(doc, wantOn ? "Seldezo · prender acero" : "Seldezo · apagar acero"))
        {
            t.Start();
            if (wantOn)
            {
                // Turning on unhides each hidden rebar category, then ends temporary hide/isolate
                // for the whole view, which also brings back anything else hidden that way.
                foreach (var id in cats)
                    try { if (v.CanCategoryBeHidden(id) && v.GetCategoryHidden(id)) v.SetCategoryHidden(id, false); }
                    catch { }
                try
                {
                    if (v.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        v.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }
                catch { }
            }
            else if (tempHide)
            {
                // Temporary hiding leaves the view's permanent category settings untouched.
                v.HideCategoriesTemporary(cats);
            }
            else
            {
                // Without a controlling template, the categories are hidden permanently in the
                // view.
                foreach (var id in cats)
                    try { if (v.CanCategoryBeHidden(id)) v.SetCategoryHidden(id, true); }
                    catch { }
            }
            t.Commit();
        }
        // The return value is the new state: true means rebar was turned on.
        return wantOn;
    }

    /// <summary>Una partida de acero en modo sólido · <see cref="Rebar.SetUnobscuredInView"/>.</summary>
    public static int RebarSolid(Document doc, View3D v, bool on)
    {
        // n counts only the elements whose call succeeded, across both loops.
        int n = 0;
        using (var t = new Transaction(doc, on ? "Seldezo · acero sólido" : "Seldezo · acero normal"))
        {
            t.Start();
            if (on)
                try { v.DetailLevel = ViewDetailLevel.Fine; } catch { }
            // Only rebar collected in this view is changed, and failures on single bars are
            // ignored.
            foreach (Rebar r in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Rebar)))
                try { r.SetUnobscuredInView(v, on); n++; } catch { }
            // La malla del acero NO es de la clase Rebar · el sólido la esconde
            // y no se aprecia.
            foreach (var ris in new FilteredElementCollector(doc, v.Id).OfClass(typeof(RebarInSystem)).Cast<RebarInSystem>())
                try { ris.SetUnobscuredInView(v, on); n++; } catch { }
            t.Commit();
        }
        return n;
    }

    /// <summary>¿Hay algún acero en sólido en esta vista?</summary>
    public static bool RebarIsSolid(Document doc, View3D v)
        => new FilteredElementCollector(doc, v.Id).OfClass(typeof(Rebar)).Cast<Rebar>()
            .Take(20).Any(r => { try { return r.IsUnobscuredInView(v); } catch { return false; } });

    /// <summary>Quita los colores que pone Seldezo · sin tocar los de la vista.</summary>
    public static int ResetColors(Document doc, View v)
    {
        int n = 0;
        using (var t = new Transaction(doc, "Seldezo · quitar colores"))
        {
            t.Start();
            // A blank settings object clears every element-level override on the element.
            var blank = new OverrideGraphicSettings();
            foreach (var id in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().ToElementIds())
            {
                try
                {
                    var cur = v.GetElementOverrides(id);
                    // Any element override with a surface pattern or a projection line color is
                    // wiped completely, whatever set it. View category and filter overrides are
                    // left alone, since only element overrides are replaced.
                    if (cur.SurfaceForegroundPatternId != ElementId.InvalidElementId || cur.ProjectionLineColor.IsValid)
                    { v.SetElementOverrides(id, blank); n++; }
                }
                catch { }
            }
            t.Commit();
        }
        // The count is the number of elements whose overrides were cleared.
        return n;
    }
}
