/*
 * Builds a structural general plan in a Revit document and annotates it with grid dimensions,
 * element marks, eccentricity dimensions and slab labels. GeneralPlan finds the level nearest the
 * requested elevation and creates the plan. It then sets the view range, scale and crop, applies
 * graphics, and assigns an editable view template through UseTemplate. That template is reused by
 * name or, if missing, created from the view itself with only TplControls left controlled. The
 * mark notes and the eccentricity dimensions share one list of elements, one per row, and
 * SlabLabelAt picks each slab label point from the grid bays. Problems go to cx.Res.Warnings, and
 * many Revit calls are wrapped so that one failure does not abort the whole view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace NorviNix
{
    public static partial class Views
    {
        // --- Plantillas de vista editables --------------------------------------
        // Parámetros que sigue controlando cada plantilla creada; el resto queda
        // sin controlar para que se pueda ajustar por vista.
        private static readonly BuiltInParameter[] TplControls = new BuiltInParameter[] {
            BuiltInParameter.VIEW_DISCIPLINE,
            BuiltInParameter.VIEW_DETAIL_LEVEL,
            BuiltInParameter.VIEW_PHASE_FILTER,
            BuiltInParameter.VIS_GRAPHICS_MODEL,
            BuiltInParameter.VIS_GRAPHICS_ANNOTATION,
            BuiltInParameter.VIS_GRAPHICS_IMPORT,
            BuiltInParameter.VIS_GRAPHICS_FILTERS,
            BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_MODEL,
            BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_SHADOWS,
            BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_SKETCHY_LINES,
        };

        private static Ctx LastCtx;

        // Nombres de las plantillas y leyendas.
        private const string TplPlan = "Seldezo · Planta general";
        private const string TplSec = "Seldezo · Corte general";
        private const string TplFound = "Seldezo · Planta de cimentación";
        private const string TplFoundType = "Seldezo · Cimentación por tipo";
        private const string TplRebar = "Seldezo · Armado";
        private const string LegendFound = "Seldezo · Leyenda de cimentación";
        // Paleta por tipo para la cimentación.
        private static readonly Color[] FoundPalette = { new Color(230, 126, 34), new Color(52, 152, 219), new Color(46, 204, 113),
            new Color(155, 89, 182), new Color(241, 196, 15), new Color(231, 76, 60), new Color(26, 188, 156), new Color(149, 165, 166) };
        private const double FT = 30.48, MM = 1.0 / 304.8;   // cm, mm → pies
        private static readonly int[] Scales = { 20, 25, 30, 40, 50, 75, 100, 150, 200, 250, 300 };
        private static string Rot;
        private static ElementId _solid;
        private static List<(XYZ, XYZ, XYZ, double)> framing;
        private static Document framingDoc;
        private static readonly string[] KeyOrder = { "notes", "plan", "gsec", "fplan", "foot", "col", "beam", "slab", "conf", "steel" };

        // Busca la plantilla por nombre; si no existe la crea desde la vista
        // configurada y deja controlados solo los parámetros de TplControls.
        private static View EnsureTemplate(Ctx cx, View configured, string name)
        {
            // Only templates are searched, so an ordinary view with the same name is ignored; if
            // several templates share the name, the first one the collector returns is used.
            View t = new FilteredElementCollector(cx.Doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(x => x.IsTemplate && x.Name == name);
            if (t != null) return t;
            try
            {
                // The new template copies the settings the configured view has at this moment,
                // which is why GeneralPlan calls UseTemplate only after its graphics calls.
                t = configured.CreateViewTemplate();
                // If renaming throws, the template keeps the name Revit gave it, and later lookups
                // by this name will not match it.
                try { t.Name = name; } catch { }
                // Built-in parameter ids carry the enum value, so casting each BuiltInParameter to
                // long lets it be compared directly with ElementId.Value.
                var keep = new HashSet<long>(TplControls.Select(b => (long)b));
                // Every template parameter that is not listed in TplControls becomes
                // non-controlled and can then be changed per view.
                List<ElementId> drop = t.GetTemplateParameterIds().Where(id => !keep.Contains(id.Value)).ToList();
                t.SetNonControlledTemplateParameterIds(drop);
                cx.Res.Warnings.Add($"Se creó la plantilla de vista «{name}»: ajústala en Revit y las próximas vistas la seguirán.");
                return t;
            }
            catch (Exception ex) { cx.Res.Warnings.Add($"Plantilla «{name}»: {ex.Message}"); return null; }
        }

        private static void UseTemplate(Ctx cx, View v, string name)
        {
            // The view being templated also serves as the source when the template has to be
            // created.
            View t = EnsureTemplate(cx, v, name);
            if (t != null)
                try { v.ViewTemplateId = t.Id; }
                catch (Exception ex) { cx.Res.Warnings.Add($"{v.Name}: no se pudo asignar la plantilla ({ex.Message})."); }
        }

        // --- Categorías ocultas/visibles por vista -------------------------------
        private static void Hide(View v, params BuiltInCategory[] cats)
        {
            foreach (var c in cats)
            {
                // Checking CanCategoryBeHidden first skips categories this view cannot hide, and
                // any other error for a category is ignored so the loop goes on.
                try { ElementId id = new ElementId(c); if (v.CanCategoryBeHidden(id)) v.SetCategoryHidden(id, true); }
                catch { }
            }
        }

        private static void Show(View v, params BuiltInCategory[] cats)
        {
            foreach (var c in cats)
            {
                // A category is only unhidden when it is currently hidden, so categories that are
                // already visible are not written to.
                try { ElementId id = new ElementId(c); if (v.CanCategoryBeHidden(id) && v.GetCategoryHidden(id)) v.SetCategoryHidden(id, false); }
                catch { }
            }
        }

        // Nivel del modelo más cercano a una cota.
        private static Level LevelAt(Document doc, double z)
        {
            // Picks the level with the smallest absolute elevation difference; ties keep collector
            // order, and the result is null when the model has no levels.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation - z)).FirstOrDefault();
        }

        // Planta estructural general: recorte ajustado al enrejado con margen,
        // escala que cabe en la hoja, cotas de ejes, marcas, excentricidades y
        // etiquetas de losa.
        private static List<View> GeneralPlan(Ctx cx, ViewItem it)
        {
            Document doc = cx.Doc;
            var out_ = new List<View>();
            // Without both corner arrays there is nothing to frame, so an empty list is returned.
            if (it.O == null || it.E == null) return out_;
            // FT is 30.48 centimetres per foot, so an O[2] of 300 gives a z of about 9.84 feet.
            double z = it.O[2] / FT;                       // cota del plano
            Level lv = LevelAt(doc, z);
            // The nearest level must lie within 1 foot of the plane; otherwise no view is created.
            if (lv == null || Math.Abs(lv.Elevation - z) > 1.0)
            { cx.Res.Warnings.Add($"Planta {it.Tag}: no hay un nivel de Revit a esa altura."); return out_; }
            // Structural plan types sort first, and a floor plan type is used only when no
            // structural plan type exists.
            ViewFamilyType pt = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .OrderBy(t => t.ViewFamily == ViewFamily.StructuralPlan ? 0 : 1)
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.StructuralPlan || t.ViewFamily == ViewFamily.FloorPlan);
            if (pt == null) { cx.Res.Warnings.Add("El modelo no tiene tipo de vista de planta."); return out_; }
            string vname = $"Seldezo Planta estructural {it.Tag}";
            Replace(doc, vname);
            ViewPlan v = ViewPlan.Create(doc, pt.Id, lv.Id);
            // A failed rename is ignored and the view keeps Revit's default name.
            try { v.Name = vname; } catch { }
            Title(v, (it.Title ?? vname).ToUpperInvariant());

            // Profundidad máxima del armazón estructural bajo el plano: el rango
            // inferior baja hasta cubrirla.
            double depth = 0;
            // Only structural framing elements that have a bounding box count toward the depth.
            foreach (var uid in it.Uids)
            {
                Element ed = doc.GetElement(uid);
                BoundingBoxXYZ bd = ed?.get_BoundingBox(null);
                if (bd == null || ed.Category?.Id.Value != (long)BuiltInCategory.OST_StructuralFraming) continue;   // Armazón estructural
                depth = Math.Max(depth, z - bd.Min.Z);
            }
            // The depth gets 0.5 feet of slack and is at least 3 feet. For example, framing
            // reaching 2.2 feet below gives 3.0, and framing reaching 4 feet below gives 4.5.
            depth = Math.Max(depth + 0.5, 3.0);

            // Rango de vista: corte a +3.9, tope a +4.0 y fondo a −depth.
            try
            {
                // All four planes are measured from the same level. The bottom clip and the
                // underlay bottom share one offset, so the view depth ends exactly at the bottom
                // clip.
                PlanViewRange pvr = v.GetViewRange();
                pvr.SetLevelId(PlanViewPlane.TopClipPlane, lv.Id);
                pvr.SetOffset(PlanViewPlane.TopClipPlane, 4.0);
                pvr.SetLevelId(PlanViewPlane.CutPlane, lv.Id);
                pvr.SetOffset(PlanViewPlane.CutPlane, 3.9);
                pvr.SetLevelId(PlanViewPlane.BottomClipPlane, lv.Id);
                pvr.SetOffset(PlanViewPlane.BottomClipPlane, -depth);
                pvr.SetLevelId(PlanViewPlane.UnderlayBottom, lv.Id);
                pvr.SetOffset(PlanViewPlane.UnderlayBottom, -depth);
                // The range is applied as a whole, so a failure leaves Revit's default range and
                // only adds a warning.
                v.SetViewRange(pvr);
            }
            catch (Exception e) { cx.Res.Warnings.Add($"{vname}: rango de vista ({e.Message})."); }

            // The X and Y values of both corners are converted from centimetres to feet.
            double fx = it.O[0] / FT, fy = it.O[1] / FT, ex = it.E[0] / FT, ey = it.E[1] / FT;
            double xmin = fx, ymin = fy, xmax = ex, ymax = ey;
            double margin = 8.202099737532809;
            ExtendGrids(cx, v, fx, fy, ex, ey, margin);
            // The crop reaches margin plus 1.6 feet beyond the grid corners on every side; the
            // same margin is passed to ExtendGrids just above.
            xmin = fx - margin - 1.6; xmax = ex + margin + 1.6;
            ymin = fy - margin - 1.6; ymax = ey + margin + 1.6;
            double pad = 0.5;
            // Escala que cabe en la hoja con aire alrededor.
            int scale = FitScale(50,
                xmax - xmin + 2 * pad + 4, ymax - ymin + 2 * pad + 4,
                cx.SheetW * 0.95, cx.SheetH * 0.92);
            // The scale is set before the crop and before the Frame is built, so every later
            // offset multiplied by k uses this final scale.
            v.Scale = scale;
            try                                                          // la Z del recorte se conserva
            {
                // Only X and Y of the crop box change, and the crop stays active but hidden;
                // annotation crop is switched off through TrySet with 0.
                BoundingBoxXYZ cbx = v.CropBox;
                cbx.Min = new XYZ(xmin - pad, ymin - pad, cbx.Min.Z);
                cbx.Max = new XYZ(xmax + pad, ymax + pad, cbx.Max.Z);
                v.CropBox = cbx; v.CropBoxActive = true; v.CropBoxVisible = false;
                TrySet(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 0);
            }
            catch { }

            // Graphics are applied before UseTemplate so that a newly created template inherits
            // them.
            GeneralGraphics(doc, v, false);
            GeneralPlanGraphics(doc, v);
            UseTemplate(cx, v, TplPlan);

            // Cotas entre ejes y total del enrejado.
            doc.Regenerate();
            // The Regenerate call above makes the new scale and crop take effect before the Frame
            // is built from the view.
            Frame f = new Frame(v);                                      // escala final
            double k = f.K;
            (double x0, double x1, double y0, double y1) box = (
                f.L(new XYZ(fx, fy, z)).X, f.L(new XYZ(ex, ey, z)).X,
                f.L(new XYZ(fx, fy, z)).Y, f.L(new XYZ(ex, ey, z)).Y);
            // The box is normalised so that x0 ≤ x1 and y0 ≤ y1 whatever the order of the two
            // corners.
            box = (Math.Min(box.x0, box.x1), Math.Max(box.x0, box.x1),
                   Math.Min(box.y0, box.y1), Math.Max(box.y0, box.y1));
            GridDims(cx, v, f, box);
            OverallGridDims(cx, v, f, box);

            // Marca de un elemento visible por fila.
            List<Element> cols = (from uid in it.Uids select doc.GetElement(uid)).Where(Visible)
                .GroupBy(Row)
                .Select(g => g.OrderByDescending(c => c.get_BoundingBox(null)?.Max.X ?? 0).First())
                .ToList();
            // cols holds the visible elements grouped by Row, keeping from each group the element
            // whose bounding box reaches furthest in X; a missing box counts as 0.
            foreach (Element e in cols)
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                // The mark comes from Params.Marca first and falls back to ALL_MODEL_MARK;
                // elements with both blank get no note.
                string text = Params.Get(e, Params.Marca)?.AsString();
                if (string.IsNullOrWhiteSpace(text)) text = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                if (string.IsNullOrWhiteSpace(text)) continue;
                // The note sits 0.6·k to the right of and above the top-right corner of the
                // element's bounding box.
                Note(cx, v, new XYZ(b.Max.X + 0.6 * k, b.Max.Y + 0.6 * k, z), text, HorizontalTextAlignment.Left, VerticalTextAlignment.Middle, cx.Mark);   // Note ya lo cuenta
            }
            // Cotas de excentricidad de esos mismos elementos respecto a su eje.
            try { EccentricDims(cx, v, f, cols.ToList(), z); }
            catch (Exception err) { cx.Res.Warnings.Add($"{vname}: cotas de excentricidad ({err.Message})."); }

            // Etiqueta de losa en un punto interior del enrejado.
            foreach (MarkItem t in it.Labels ?? new List<MarkItem>())
            {
                // Elements that are missing or have no bounding box are skipped, which also
                // guarantees SlabLabelAt a non-null box.
                Element e = doc.GetElement(t.Uid);
                if (e?.get_BoundingBox(null) == null) continue;
                TagOrNote(cx, v, e, "Seldezo Etiqueta Losa", SlabLabelAt(doc, e, z), t.Text, cx.Mark);
            }
            // The view is recorded in the context's plan and general lists as well as returned to
            // the caller.
            cx.PlanViews.Add(v); cx.General.Add(v); out_.Add(v);
            return out_;
        }

        // Punto para la etiqueta de la losa: centro de un vano del enrejado que
        // cae dentro de la losa; si no hay enrejado suficiente, el centro de la caja.
        private static XYZ SlabLabelAt(Document doc, Element e, double z)
        {
            // The caller has already checked that this box is not null.
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            // The centre of the slab's box at the plan height is the fallback whenever no bay can
            // be used.
            XYZ fb = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, z);
            var gx = new List<double>(); var gy = new List<double>();
            foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
            {
                if (!(g.Curve is Line l)) continue;
                XYZ dir = l.Direction;
                // Grids running almost along Y (|dir.Y| > 0.99) give X positions, and grids
                // running almost along X give Y positions; diagonal and curved grids are ignored.
                if (Math.Abs(dir.Y) > 0.99) gx.Add(l.Origin.X);
                else if (Math.Abs(dir.X) > 0.99) gy.Add(l.Origin.Y);
            }
            // Only grids within 8.31 feet of the slab's box are kept, sorted so that neighbouring
            // entries bound a bay.
            gx = gx.Where(x => x >= bb.Min.X - 8.31 && x <= bb.Max.X + 8.31).OrderBy(x => x).ToList();
            gy = gy.Where(y => y >= bb.Min.Y - 8.31 && y <= bb.Max.Y + 8.31).OrderBy(y => y).ToList();
            // A bay needs two grids in each direction; with fewer, the box centre is returned.
            if (gx.Count < 2 || gy.Count < 2) return fb;
            // The first top face of the slab that resolves to a Face is the one used for the
            // inside test.
            Face top = HostObjectUtils.GetTopFaces(e as HostObject).Select(r => e.GetGeometryObjectFromReference(r) as Face).FirstOrDefault(f => f != null);
            var cand = new List<XYZ>();
            // One candidate per bay, at the midpoint between consecutive grids. For example, gx
            // {0, 20, 40} and gy {0, 30} give (10, 15) and (30, 15).
            for (int i = 0; i + 1 < gx.Count; i++)
                for (int j = 0; j + 1 < gy.Count; j++)
                    cand.Add(new XYZ((gx[i] + gx[i + 1]) / 2, (gy[j] + gy[j + 1]) / 2, z));
            // Collects the top faces of other floors whose bounding boxes overlap this slab's box;
            // floors whose faces cannot be read are skipped.
            var others = new List<(Face F, BoundingBoxXYZ BB)>();
            foreach (Floor fl in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
            {
                if (fl.Id == e.Id) continue;
                BoundingBoxXYZ o = fl.get_BoundingBox(null);
                if (o == null || o.Max.X < bb.Min.X || o.Min.X > bb.Max.X || o.Max.Y < bb.Min.Y || o.Min.Y > bb.Max.Y) continue;
                try
                {
                    Face of = HostObjectUtils.GetTopFaces(fl).Select(r => fl.GetGeometryObjectFromReference(r) as Face).FirstOrDefault(f => f != null);
                    if (of != null) others.Add((of, o));
                }
                catch { }
            }
            // 1) vano dentro de la losa y solapado por otra losa (mayor vano primero);
            // 2) vano dentro de la losa;
            // 3) el vano más céntrico.
            foreach (XYZ c in cand.OrderBy(c => -(gx.Where(x => x > c.X).DefaultIfEmpty(bb.Max.X).Min() - gx.Where(x => x < c.X).DefaultIfEmpty(bb.Min.X).Max())
                                               * (gy.Where(y => y > c.Y).DefaultIfEmpty(bb.Max.Y).Min() - gy.Where(y => y < c.Y).DefaultIfEmpty(bb.Min.Y).Max())))
                if (InLosa(c, top) && Solapada(c, others)) return c;
            // Bays are ranked by area, largest first, using the nearest grid on each side or the
            // box edge if there is none. For example, the candidate (10, 15) above spans 20 × 30 =
            // 600.
            foreach (XYZ c in cand.OrderBy(c => -(gx.Where(x => x > c.X).DefaultIfEmpty(bb.Max.X).Min() - gx.Where(x => x < c.X).DefaultIfEmpty(bb.Min.X).Max())
                                               * (gy.Where(y => y > c.Y).DefaultIfEmpty(bb.Max.Y).Min() - gy.Where(y => y < c.Y).DefaultIfEmpty(bb.Min.Y).Max())))
                if (InLosa(c, top)) return c;
            // When no candidate lies inside the slab, the one closest to the mean grid position is
            // chosen by squared distance.
            double cxm = gx.Average(x => x), cym = gy.Average(y => y);
            return cand.OrderBy(c => (cxm - c.X) * (cxm - c.X) + (cym - c.Y) * (cym - c.Y)).FirstOrDefault() ?? fb; // más céntrico
        }

        // Excentricidad en planta: para cada elemento y cada dirección, cota entre
        // sus caras y el eje más próximo cuando ese eje atraviesa el elemento sin
        // pasar por su centro.
        private static void EccentricDims(Ctx cx, View v, Frame f, List<Element> cols, double z)
        {
            Document doc = cx.Doc;
            double k = f.K;
            // Only straight grids take part, because the offset test below uses a line's origin
            // and direction.
            var glines = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => g.Curve is Line).ToList();
            foreach (Element e in cols)
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // The element's centre is taken from its bounding box at the plan height.
                XYZ p = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, z);
                foreach (bool conX in new[] { true, false })     // dirección de medición
                {
                    XYZ du = conX ? f.T.BasisX : f.T.BasisY;
                    // The half-size along the measuring axis, taken from the model bounding box,
                    // limits how far the grid may be from the centre.
                    double half = conX ? (bb.Max.X - bb.Min.X) / 2 : (bb.Max.Y - bb.Min.Y) / 2;
                    // Eje perpendicular a `du` más próximo al centro del elemento.
                    Grid best = null;
                    double dist = double.MaxValue;
                    foreach (Grid g in glines)
                    {
                        Line l = (Line)g.Curve;
                        XYZ dir = new XYZ(l.Direction.X, l.Direction.Y, 0).Normalize();
                        // Only grids whose flattened direction is within a dot product of 0.05 of
                        // perpendicular to du are considered.
                        if (Math.Abs(dir.DotProduct(du)) > 0.05) continue;
                        // The signed offset of the element's centre from the grid along du is
                        // computed, and the grid with the smallest absolute offset wins.
                        double proj = (p - new XYZ(l.Origin.X, l.Origin.Y, z)).DotProduct(du);
                        if (Math.Abs(proj) < Math.Abs(dist)) { dist = proj; best = g; }
                    }
                    // An offset under 0.033 feet counts as centred, and one beyond half + 0.5
                    // means the grid misses the element. With half = 0.75, an offset of 0.3 is
                    // dimensioned and one of 1.4 is skipped.
                    if (best == null || Math.Abs(dist) < 0.033 || Math.Abs(dist) > half + 0.5) continue;   // centrado o fuera del elemento
                    var refs = SizeRefs(e, du, f);
                    if (refs == null) continue;
                    var box = Box(f, e);
                    // The dimension line runs 4·k below the element box (X) or to its left (Y) and
                    // extends 3·k past each end.
                    Line line = conX
                        ? Line.CreateBound(f.W(box.X0 - 3 * k, box.Y0 - 4 * k), f.W(box.X1 + 3 * k, box.Y0 - 4 * k))
                        : Line.CreateBound(f.W(box.X0 - 4 * k, box.Y0 - 3 * k), f.W(box.X0 - 4 * k, box.Y1 + 3 * k));
                    try
                    {
                        // The order face, grid, face produces two segments: the distance from each
                        // face to the grid.
                        var ra = new ReferenceArray();
                        ra.Append(refs.Value.Item1);
                        ra.Append(new Reference(best));
                        ra.Append(refs.Value.Item2);
                        // The context's dimension type is used when one is set, and Revit's
                        // default otherwise.
                        Dimension dim = cx.Dim != null ? doc.Create.NewDimension(v, line, ra, cx.Dim) : doc.Create.NewDimension(v, line, ra);
                        if (dim != null)
                        {
                            // Only dimensions that were actually created are counted; failures are
                            // swallowed silently.
                            cx.Res.Dims++;
                            SpreadText(doc, dim, k);
                        }
                    }
                    catch { }
                }
            }
        }

        // Aparta los textos de los tramos demasiado cortos, hacia fuera a cada lado
        // del centro de la cota.
        private static void SpreadText(Document doc, Dimension d, double k)
        {
            try
            {
                // A single-segment dimension has no neighbouring text to clash with.
                if (d.NumberOfSegments < 2) return;
                // Regenerating first keeps the segment values and text positions current before
                // they are read.
                doc.Regenerate();
                if (!(d.Curve is Line ln)) return;
                XYZ w = ln.Direction;
                var segs = d.Segments.Cast<DimensionSegment>().ToList();
                // c0 is the mean of the segment origins and decides which way each text is pushed.
                XYZ c0 = segs.Aggregate(XYZ.Zero, (a, sg) => a + sg.Origin) / segs.Count;
                foreach (var sg in segs)
                {
                    // The space needed is estimated from the text length: a two-character value
                    // needs 2·1.9·k + 1.5·k = 5.3·k.
                    double need = (sg.ValueString ?? "").Length * 1.9 * k + 1.5 * k;
                    // A missing value counts as 0, and texts that cannot be moved are left alone.
                    if ((sg.Value ?? 0) >= need || !sg.IsTextPositionAdjustable()) continue;
                    double side = (sg.Origin - c0).DotProduct(w) >= 0 ? 1 : -1;
                    // The text moves along the line, away from c0, by half the segment plus half
                    // the needed width plus 0.8·k, which clears it past the segment's end.
                    sg.TextPosition = sg.TextPosition + w * side * ((sg.Value ?? 0) / 2 + need / 2 + 0.8 * k);
                }
            }
            catch { }
        }

        // Ajusta en la vista la extensión vertical de los ejes entre zLo y zHi.
        private static void GridsUp(Ctx cx, View v, double zLo, double zHi)
        {
            Document doc = cx.Doc;
            // Regenerating first makes the view-specific grid extents current before they are
            // read.
            doc.Regenerate();
            foreach (Grid g in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                try
                {
                    // Only the view-specific extent is read and changed; grids without a straight
                    // curve in this view are skipped.
                    Line view_line = g.GetCurvesInView(DatumExtentType.ViewSpecific, v).OfType<Line>().FirstOrDefault();
                    if (view_line == null) continue;
                    XYZ p0 = view_line.GetEndPoint(0), p1 = view_line.GetEndPoint(1);
                    if (Math.Abs(p0.Z - p1.Z) < 0.01) continue;          // horizontal: no se toca
                    // The endpoint that is already lower goes to zLo and the higher one to zHi,
                    // keeping the line's direction while X and Y stay unchanged.
                    bool lowTop = p1.Z > p0.Z;
                    g.SetCurveInView(DatumExtentType.ViewSpecific, v,
                        Line.CreateBound(new XYZ(p0.X, p0.Y, lowTop ? zLo : zHi), new XYZ(p1.X, p1.Y, lowTop ? zHi : zLo)));
                }
                catch { }
            }
        }
    }
}
