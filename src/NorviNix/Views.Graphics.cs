using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace NorviNix;

public static partial class Views
{
    // Tipo de vista de detalle: alzado, corte o planta.
    enum Look { Elev, Cut, Plan }

    // Campos de un listado: su definición, los campos que admite y el alta de uno con cabecera.
    class ScheduleHelper
    {
        public ScheduleDefinition def;
        public IList<SchedulableField> fields;
        public ScheduleField Field(BuiltInParameter bip, string head, bool totaled = false) => AddField(bip, head, totaled, sh: this);
    }

    // Parámetros por referencia: origen del marco, conteo de llaves, caras extremas y destino de cotas de ejes.
    struct FrameOrigin { public double x0, y0; }
    struct KeyCount { public Dictionary<string, int> count; }
    struct ExtremeFaces { public XYZ axis; public double dlo, dhi; public PlanarFace lo, hi; }
    struct GridDimTarget { public Ctx cx; public Document doc; public View v; }

    private const int FoundCat = (int)BuiltInCategory.OST_StructuralFoundation;
    // Clase de las zapatas cuya clave va en la Marca del ejemplar y no en la marca de tipo.
    private const string MixedClass = "Mixta";

    // Categorías que cada plantilla muestra: zapatas y varillas sólo si se piden.
    private static void EnableCats(View v, HashSet<int> cats)
    {
        // Only foundations and rebar are switched: hidden when absent from cats, shown when
        // present. Other categories are left as they are.
        foreach (int c in new[] { FoundCat, (int)BuiltInCategory.OST_Rebar })
            try { var id = new ElementId((BuiltInCategory)c); if (v.CanCategoryBeHidden(id)) v.SetCategoryHidden(id, !cats.Contains(c)); } catch { }
    }

    // Filtro de lo no estructural (puertas, ventanas, muebles…), con nombre estable.
    private static ElementId NonStructuralFilter(Document doc)
    {
        const string name = "Seldezo · No estructural";
        // An existing filter is reused by name, so its categories are not refreshed.
        var old = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).FirstOrDefault(x => x.Name == name);
        if (old != null) return old.Id;
        var cats = new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Furniture, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Railings, BuiltInCategory.OST_Ceilings }.Select(c => new ElementId(c)).ToList();
        // A filter made only of categories, with no rules, matches every element of them.
        return ParameterFilterElement.Create(doc, name, cats).Id;
    }

    // Vistas generales: sin acero ni lo no estructural; en los cortes, sin las marcas de otras vistas.
    private static void GeneralGraphics(Document doc, View v, bool section)
    {
        try { v.DetailLevel = ViewDetailLevel.Medium; } catch { }
        Hide(v, BuiltInCategory.OST_Rebar, BuiltInCategory.OST_RebarTags, BuiltInCategory.OST_AreaRein, BuiltInCategory.OST_PathRein);
        if (section) Hide(v, BuiltInCategory.OST_Viewers);
        try { var nf = NonStructuralFilter(doc); v.AddFilter(nf); v.SetFilterVisibility(nf, false); } catch { }
    }

    // Planta general: disciplina estructural (trabes bajo la losa a trazos) y sin cimentación.
    private static void GeneralPlanGraphics(Document doc, View v)
    {
        try { v.Discipline = ViewDiscipline.Structural; } catch { }
        Hide(v, BuiltInCategory.OST_StructuralFoundation);
    }

    // Cimentación: como las generales y cada tipo de zapata con su color de la leyenda.
    private static void FoundGraphics(Document doc, View v, bool section)
    {
        GeneralGraphics(doc, v, section);
        try { v.Discipline = ViewDiscipline.Structural; } catch { }
        int i = 0;
        foreach (var (_, id) in FoundTypeFilters(doc))
        {
            // Colours cycle, so the ninth foundation type reuses the first colour.
            var c = FoundPalette[i++ % FoundPalette.Length];
            try
            {
                v.AddFilter(id);
                v.SetFilterOverrides(id, new OverrideGraphicSettings().SetSurfaceForegroundPatternId(Solid(doc)).SetSurfaceForegroundPatternColor(c)
                    .SetCutForegroundPatternId(Solid(doc)).SetCutForegroundPatternColor(c));
            }
            catch { }
        }
    }

    // Vistas de detalle: nivel fino, líneas ocultas, sin las varillas de otras piezas (tag o webs); halftone: concreto a medio tono.
    private static void Style(Document doc, View v, string tag, Look look, bool halftone, IList<string> webs = null)
    {
        try { v.DetailLevel = ViewDetailLevel.Fine; v.DisplayStyle = DisplayStyle.HLR; } catch { }
        if (look == Look.Cut) Hide(v, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels);
        if (tag != null)
            try { var id = webs != null ? OthersFilter(doc, webs) : OthersFilter(doc, tag); v.AddFilter(id); v.SetFilterVisibility(id, false); }
            catch { }
        if (halftone)
            foreach (var c in new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors })
                try { v.SetCategoryOverrides(new ElementId(c), new OverrideGraphicSettings().SetHalftone(true)); } catch { }
    }

    // Recorte activo y oculto, sin recorte de anotaciones.
    private static void Tidy(View v)
    {
        try { v.CropBoxActive = true; v.CropBoxVisible = false; } catch { }
        TrySet(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 0);
    }

    // Alzado de columna: cotas de ancho y alto y rótulos de sus varillas.
    private static void ColumnElevation(Ctx cx, View v, Element host, List<Rebar> rbs)
    {
        DimSize(cx, v, host, horizontal: true, off: 8);
        DimSize(cx, v, host, horizontal: false, off: 8);
        Annotate(cx, v, rbs, Box(new Frame(v), host));
    }

    // Alzado de trabe: marcas de corte dibujadas en cada estación (las de Revit se ocultan), cotas y rótulos.
    private static void BeamElevation(Ctx cx, View v, ViewItem it, List<Element> els, List<Rebar> rbs, List<string> segs)
    {
        var f = new Frame(v);
        double k = f.K;
        var marks = new FilteredElementCollector(cx.Doc, v.Id).OfCategory(BuiltInCategory.OST_Viewers)
            .Where(x => segs.Contains(x.Name)).Select(x => x.Id).ToList();
        // Revit's own cut marks named in segs are hidden because hand-drawn ones replace them at
        // each station.
        if (marks.Count > 0) try { v.HideElements(marks); } catch { }
        var bs = els.Select(e => Box(f, e)).ToList();
        // Combined box of all elements. els must be non-empty, since Min and Max throw on an empty
        // list.
        var hb = (X0: bs.Min(b => b.X0), X1: bs.Max(b => b.X1), Y0: bs.Min(b => b.Y0), Y1: bs.Max(b => b.Y1));
        for (int i = 0; i < it.Stations.Count; i++)
        {
            double x = f.L(Pt(it.Stations[i])).X;
            CutMark(cx, v, f, x, hb.Y1 + k, hb.Y1 + 6 * k, Letter(it, i));
            CutMark(cx, v, f, x, hb.Y0 - k, hb.Y0 - 6 * k, Letter(it, i));
        }
        foreach (var e in els) DimSize(cx, v, e, horizontal: true, off: 12);
        // The height is dimensioned from the first element only. Every element gets its own width
        // at offset 12.
        DimSize(cx, v, els[0], horizontal: false, off: 8);
        Annotate(cx, v, rbs, hb);
    }

    // Zapata: planta con su parrilla y corte con plantilla, notas, cotas y rótulos.
    private static List<View> Foot(Ctx cx, ViewItem it)
    {
        Document doc = cx.Doc;
        var vs = new List<View>();
        var host = doc.GetElement(it.Uids.FirstOrDefault() ?? "");
        var bb = host?.get_BoundingBox(null);
        if (bb == null) return vs;
        // Rebar is taken from the first uid only, the same element used as host.
        var rbs = RebarsOf(doc, it.Uids.Take(1));
        double hz = bb.Max.Z - bb.Min.Z, m = 1.5;
        // The plan callout exists only when a plan view is found just above the footing top. The
        // section is always made.
        if (PlanAt(doc, bb.Max.Z + 0.1) is { } pp)
        {
            var vp = Callout(cx, pp, "Seldezo " + it.Tag + " Planta", new XYZ(bb.Min.X - m, bb.Min.Y - m, bb.Max.Z), new XYZ(bb.Max.X + m, bb.Max.Y + m, bb.Max.Z),
                FitScale(20, bb.Max.X - bb.Min.X + 2 * m, bb.Max.Y - bb.Min.Y + 2 * m, cx.SheetW * 0.45, cx.SheetH * 0.45));
            Title(vp, T("foot") + " " + it.Tag + " · " + T("plan"));
            Style(doc, vp, it.Tag, Look.Plan, false);
            ThinRange(vp, bb.Max.Z, hz + 0.3);
            DimSize(cx, vp, host, horizontal: true, off: 8);
            DimSize(cx, vp, host, horizontal: false, off: 8);
            Annotate(cx, vp, rbs, Box(new Frame(vp), host));
            vs.Add(vp);
        }
        // The cut direction comes from Ax when it has at least two components, otherwise from the
        // X axis.
        XYZ ax = it.Ax is { Length: >= 2 } ? new XYZ(it.Ax[0], it.Ax[1], 0).Normalize() : XYZ.BasisX;
        // Half-width is the footing box projected on the cut direction plus the margin. Example: a
        // 6×4 ft box cut along X gives 3 + 1.5 = 4.5 ft.
        double half = (Math.Abs(ax.X) * (bb.Max.X - bb.Min.X) + Math.Abs(ax.Y) * (bb.Max.Y - bb.Min.Y)) / 2 + m;
        var vc = Section(cx, "Seldezo " + it.Tag + " Corte", new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z), ax, XYZ.BasisZ,
            half, -1.0, hz + 2.5, 0.35, FitScale(20, 2 * half, hz + 3.5, cx.SheetW * 0.45, cx.SheetH * 0.45));
        Title(vc, T("foot") + " " + it.Tag + " · " + T("cut"));
        Style(doc, vc, it.Tag, Look.Cut, false);
        SectionStyle(cx, vc, host, it.Tag, it.Cover);
        FootingNotes(cx, vc, host, it.Fc);
        Annotate(cx, vc, rbs, Box(new Frame(vc), host), -1);
        vs.Add(vc);
        return vs;
    }

    // Cota a lo largo del tramo a–b, apartada al lado `side`, con el rótulo de la varilla encima.
    private static void DimAlong(Ctx cx, View v, Frame f, XYZ a, XYZ b, string text, int side)
    {
        double k = f.K;
        // n is the left normal of a→b, flipped when side is −1.
        XYZ u = (b - a).Normalize(), n = new XYZ(-u.Y, u.X, 0) * side;
        var inv = LineStyle(cx.Doc, "<Invisible", "Invisible");
        var ra = new ReferenceArray();
        foreach (XYZ p in new[] { a, b })
        {
            // Short invisible lines from 1·k to 4.5·k off the segment act as the dimension's
            // references. The dimension line sits between them at 3.5·k.
            XYZ p0 = p + n * k, p1 = p + n * 4.5 * k;
            var dc = DLine(cx, v, f.W(p0.X, p0.Y), f.W(p1.X, p1.Y), inv);
            // If either reference line cannot be drawn, no dimension is made.
            if (dc == null) return;
            ra.Append(dc.GeometryCurve.Reference);
        }
        XYZ d0 = a + n * 3.5 * k, d1 = b + n * 3.5 * k;
        try
        {
            var ln = Line.CreateBound(f.W(d0.X, d0.Y), f.W(d1.X, d1.Y));
            var dim = cx.Dim != null ? cx.Doc.Create.NewDimension(v, ln, ra, cx.Dim) : cx.Doc.Create.NewDimension(v, ln, ra);
            if (dim == null) return;
            cx.Res.Dims++;
            if (!string.IsNullOrEmpty(text)) dim.Above = text;
        }
        catch (Exception e) { cx.Res.Warnings.Add($"Cota en {v.Name}: {e.Message}"); }
    }

    // Texto de tramo «arriba|abajo» (o en dos líneas): la primera parte va sobre la cota, la segunda debajo.
    private static (string, string) SplitAboveBelow(string s)
    {
        int i = s.IndexOfAny(new[] { '|', '\n' });
        // The split happens at the first '|' or newline. Example: "2#4|@20" gives ("2#4", "@20").
        // With no separator the second part is empty.
        return i < 0 ? (s.Trim(), "") : (s[..i].Trim(), s[(i + 1)..].Trim());
    }

    private static double Dist(XYZ a, XYZ b) => a.DistanceTo(b);

    // Centro de la caja del elemento, en cm (como los puntos del manifiesto).
    private static double[] Center(Element e)
    {
        var b = e.get_BoundingBox(null);
        // Feet times FT gives cm. Example: a centre at 3.0 ft gives 91.44.
        return new[] { (b.Min.X + b.Max.X) / 2 * FT, (b.Min.Y + b.Max.Y) / 2 * FT, (b.Min.Z + b.Max.Z) / 2 * FT };
    }

    /// <summary>
    /// Here "visible" only means the element has a bounding box.
    /// </summary>
    private static bool Visible(Element e) => e?.get_BoundingBox(null) != null;

    // Fila de un elemento: su marca y la Y de su centro redondeada al pie.
    private static string Row(Element e)
    {
        var b = e.get_BoundingBox(null);
        // Math.Round rounds half to even, so Y = 12.5 gives 12. Same-mark elements whose centres
        // round to the same foot share one row.
        return Params.S(e, Params.Marca) + "|" + Math.Round((b.Min.Y + b.Max.Y) / 2);
    }

    // ¿Cae el punto, proyectado, dentro de la cara superior de la losa?
    private static bool InLosa(XYZ c, Face top) => top?.Project(c) != null;

    private static bool Solapada(XYZ c, List<(Face F, BoundingBoxXYZ BB)> others) =>
        others.Any(o => c.X >= o.BB.Min.X && c.X <= o.BB.Max.X && c.Y >= o.BB.Min.Y && c.Y <= o.BB.Max.Y && InLosa(c, o.F));

    // Número provisional (NODTMP + serie + clase de hoja) mientras se arma el juego; Number pone el definitivo.
    private static string SheetNoRule(Ctx cx, int series, string key, string tag) => $"NODTMP{series}-{key.Split(':')[0]}-000";

    // Título de la hoja cuando el juego no trae uno.
    private static string Label(string key, ViewItem it) => key.Split(':')[0] switch
    {
        "notes" => T("notes"),
        "plan" => it.Title ?? T("plan") + " " + it.Tag,
        "gsec" => T("gsecs"),
        "fplan" => T("foundPlan"),
        "foot" => T("found"),
        "col" => T("cols"),
        "beam" => T("beams") + (string.IsNullOrEmpty(it.Level) ? "" : " " + it.Level),
        "slab" => it.Title ?? T("slab") + " " + it.Tag,
        "conf" => "DETALLE TÍPICO DE MAMPOSTERÍA",
        _ => it.Title ?? key,
    };

    // Ajustes a mano, lo último: escala, título en hoja y posición (mm desde la esquina inferior izquierda) en la hoja.
    private static void ApplyOverrides(Ctx cx, List<PlanOverride> list)
    {
        Document doc = cx.Doc;
        foreach (var o in list ?? new List<PlanOverride>())
        {
            var v = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => !x.IsTemplate && x.Name == o.View);
            if (v == null) { cx.Res.Warnings.Add($"Ajuste a mano: no existe la vista «{o.View}»."); continue; }
            // Scale is applied only when positive. A title is applied only when not blank.
            if (o.Scale > 0) v.Scale = o.Scale;
            if (!string.IsNullOrWhiteSpace(o.Title)) Title(v, o.Title);
            // A position needs at least two values. Otherwise only scale and title apply.
            if (o.At is not { Length: >= 2 }) continue;
            foreach (var vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Where(p => p.ViewId == v.Id))
            {
                var ol = ((ViewSheet)doc.GetElement(vp.SheetId)).Outline;
                // Offsets are in mm from the sheet outline's lower-left corner. Example: At =
                // {420, 297} gives 1.378 and 0.974 ft. Every viewport of the view, on any sheet,
                // is moved.
                vp.SetBoxCenter(new XYZ(ol.Min.U + o.At[0] * MM, ol.Min.V + o.At[1] * MM, 0));
            }
        }
    }

    // PNG de la hoja en la carpeta de la vista previa; devuelve el nombre que sirve /prev/.
    private static string SheetPreview(Document doc, ViewSheet sheet, string key, string prefix, Ctx cx)
    {
        var eo = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews, ZoomType = ZoomFitType.FitToPage, PixelSize = 2400,
            HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
            FilePath = prefix, FitDirection = FitDirectionType.Horizontal
        };
        eo.SetViewsAndSheets(new List<ElementId> { sheet.Id });
        doc.ExportImage(eo);
        // Revit añade al nombre el tipo y el número de la hoja: se deja con la llave de la hoja
        string made = Directory.GetFiles(Path.GetDirectoryName(prefix), Path.GetFileName(prefix) + "*").FirstOrDefault()
                      ?? throw new InvalidOperationException("Revit no exportó la imagen de " + sheet.SheetNumber + ".");
        // Each run of non-word characters becomes '-'. Example: key "beam:N2" gives
        // prefix-beam-N2.png.
        string png = prefix + "-" + Regex.Replace(key, @"[^\w]+", "-") + ".png";
        // Overwrites an earlier preview with the same key.
        File.Move(made, png, true);
        return Path.GetFileName(png);
    }
}
