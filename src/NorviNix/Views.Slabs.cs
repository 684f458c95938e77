using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix
{
    /// <summary>
    /// Creación de vistas de armado: plano de forjado con varillas dibujadas, cotas encadenadas
    /// y cuadro de cimentaciones como tabla de dibujo.
    /// </summary>
    public static partial class Views
    {
        /// <summary>
        /// Cota encadenada sobre trazos ya dibujados, a la altura y del marco f.
        /// above[i] (opcional): texto del tramo i, repartido entre Above y Below por SplitAboveBelow.
        /// </summary>
        static Dimension Chain(Ctx cx, View v, Frame f, System.Collections.Generic.List<(double S, DetailCurve D)> refs, double y, System.Collections.Generic.IList<string> above = null)
        {
            // Dimension references with no curve are dropped, and the rest are taken in order
            // along the frame.
            var ds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(refs, r => r.D != null), r => r.S));
            var uniq = new System.Collections.Generic.List<(double S, DetailCurve D)>();
            foreach (var r in ds)
                if (uniq.Count == 0 || r.S - uniq[uniq.Count - 1].S > 5 * MM) uniq.Add(r);
            // Fewer than two distinct references cannot make a dimension.
            if (uniq.Count < 2) return null;
            var arr = new ReferenceArray();
            foreach (var u in uniq) arr.Append(u.D.GeometryCurve.Reference);
            // Línea de cota prolongada 1 ud más allá de los trazos extremos.
            try
            {
                var line = Line.CreateBound(f.W(uniq[0].S - 1, y), f.W(uniq[uniq.Count - 1].S + 1, y));
                var dim = cx.Dim != null ? cx.Doc.Create.NewDimension(v, line, arr, cx.Dim)
                                         : cx.Doc.Create.NewDimension(v, line, arr);
                if (dim == null) return null;
                cx.Res.Dims++;
                if (above != null)
                {
                    // Text goes by segment index; extra entries in above are ignored, and segments
                    // beyond its end stay without text.
                    if (dim.NumberOfSegments > 1)
                    {
                        int i = 0;
                        foreach (DimensionSegment sg in dim.Segments)
                        {
                            if (i < above.Count && !string.IsNullOrEmpty(above[i]))
                            {
                                var (m, b) = SplitAboveBelow(above[i]);
                                sg.Above = m; if (b != "") sg.Below = b;
                            }
                            i++;
                        }
                    }
                    else if (above.Count > 0 && !string.IsNullOrEmpty(above[0]))
                    {
                        var (m, b) = SplitAboveBelow(above[0]);
                        dim.Above = m; if (b != "") dim.Below = b;
                    }
                }
                return dim;
            }
            catch (Exception e) { cx.Res.Warnings.Add($"Cota en {v.Name}: {e.Message}"); return null; }
        }

        /// <summary>Plano de armado de forjado: callout en planta del elemento con las varillas dibujadas
        /// (rep/bot/bas), sus cotas y los huecos.</summary>
        static System.Collections.Generic.List<View> Slab(Ctx cx, ViewItem it)
        {
            Document doc = cx.Doc;
            var outViews = new System.Collections.Generic.List<View>();
            var el = doc.GetElement(it.Uids.FirstOrDefault() ?? "");
            // With no element, or no bounding box, no view is made.
            if (el == null) return outViews;
            BoundingBoxXYZ bb = el.get_BoundingBox(null);
            if (bb == null) return outViews;
            ViewPlan plan = PlanAt(doc, bb.Max.Z);
            if (plan == null) { cx.Res.Warnings.Add($"{it.Tag}: no hay vista de planta del nivel."); return outViews; }

            double margin = 3.5;
            double w = bb.Max.X - bb.Min.X + 2 * margin, h = bb.Max.Y - bb.Min.Y + 2 * margin;
            // Scale search starts at 1:50 and fits the padded box into 98% by 95% of the sheet.
            int scale = FitScale(50, w, h, cx.SheetW * 0.98, cx.SheetH * 0.95);
            var call = Callout(cx, plan, $"Seldezo {it.Tag} Planta",
                               new XYZ(bb.Min.X - margin, bb.Min.Y - margin, bb.Max.Z),
                               new XYZ(bb.Max.X + margin, bb.Max.Y + margin, bb.Max.Z), scale);
            Title(call, (it.Title ?? (T("slab") + " " + it.Tag)).ToUpperInvariant());
            Style(doc, call, null, Look.Plan, false);
            // Se ocultan las categorías de armadura de modelo: el plano muestra solo el acero dibujado.
            foreach (string c in new string[] {"OST_AreaRein", "OST_PathRein", "OST_Rebar", "OST_AreaReinBoundary", "OST_PathReinBoundary", "OST_AreaReinSpanSymbol", "OST_PathReinSpanSymbol", "OST_AreaReinTags", "OST_PathReinTags", "OST_RebarTags", "OST_FabricAreas", "OST_FabricReinforcement" }) // acero de modelo: el plano lo da el dibujo
                try { if (Enum.TryParse<BuiltInCategory>(c, out var bc)) { var bid = new ElementId(bc); if (call.CanCategoryBeHidden(bid)) call.SetCategoryHidden(bid, true); } } catch { }
            outViews.Add(call);
            cx.PlanViews.Add(call);

            var f = new Frame(call);
            // Offsets below are multiples of f.K.
            double s = f.K;
            var hb = Box(f, el); // caja del elemento en coordenadas de la vista
            GridDims(cx, call, f, hb); // ejes + sus cotas
            // Estilos de línea: varilla continua, varilla inferior discontinua e invisible para las referencias de cota.
            GraphicsStyle REP = SeldezoLine(doc, "Seldezo varilla", 5, new Color(0, 0, 0), null);
            GraphicsStyle BOT = SeldezoLine(doc, "Seldezo varilla L.I.", 5, new Color(0, 0, 0), "Dash");
            GraphicsStyle INV = LineStyle(doc, new[] { "<Invisible", "Invisible" });
            var used = new System.Collections.Generic.List<(double q, double m, double y)>();

            foreach (SlabRep rp in it.Reps ?? new System.Collections.Generic.List<SlabRep>())
            {
                // A bar needs at least two points to be drawn.
                if (rp.Pts == null || rp.Pts.Count < 2) continue;
                var pv = rp.Pts.Select(p => Pt(p)).ToList(); // puntos a unidades internas
                GraphicsStyle Gs = rp.Kind == "bot" ? BOT : REP;
                for (int k = 0; k + 1 < pv.Count; k++) DLine(cx, call, f.W(pv[k].X, pv[k].Y), f.W(pv[k + 1].X, pv[k + 1].Y), Gs); // REP: sólido · BOT: DASH
                // mayor tramo recto del camino: ahí cuelga la etiqueta y se miden los anclajes
                int sI = 0; double maxL = 0;
                // On a tie the earlier segment is kept.
                for (int k = 0; k + 1 < pv.Count; k++) { double L = pv[k].DistanceTo(pv[k + 1]); if (L > maxL) { maxL = L; sI = k; } }
                XYZ pa = pv[sI], pb = pv[sI + 1];
                string eq = Shop(rp.Label);
                if (rp.Kind == "bas" && rp.Axis != null && rp.Axis.Count == 2)
                {
                    // cota del gancho: perpendicular al tramo, marca en cada pata y en la esquina de la zanca
                    XYZ m0 = Pt(rp.Axis[0]), m1 = Pt(rp.Axis[1]); // dos puntos del bastón a unidades internas
                    XYZ u = (pb - pa).Normalize();
                    XYZ normal = new XYZ(-u.Y, u.X, 0); // normal al tramo
                    XYZ v0 = m1 - m0;
                    // The cross product of the segment direction and the axis direction is near
                    // zero when they are parallel, and then there is no corner point.
                    double cr2 = u.X * v0.Y - u.Y * v0.X;
                    XYZ cp = null;
                    if (Math.Abs(cr2) > 1e-6)
                    {
                        // Distance along u from pa to where the axis line crosses the segment
                        // line. With pa=(0,0), u=(1,0) and an axis from (3,-1) to (3,1): cr2=2,
                        // t=3, cp=(3,0).
                        double t = ((m0.X - pa.X) * v0.Y - (m0.Y - pa.Y) * v0.X) / cr2;
                        cp = pa + u * t;
                    }
                    var refs = new System.Collections.Generic.List<(double S, DetailCurve D)>();
                    double off = 4 * s;
                    // Edge bars get no mark at the corner.
                    foreach (XYZ p in new System.Collections.Generic.List<XYZ> { pa, pb }.Concat(cp != null && !rp.Edge ? new[] { cp } : new XYZ[] { }))
                    {
                        // trazo invisible normal al tramo como referencia de cota
                        XYZ one = p + normal * (1.0 * s), two = p + normal * (off + 1.5 * s);
                        // S = posición del punto a lo largo del tramo
                        refs.Add(((p - pa).DotProduct(u), DLine(cx, call, f.W(one.X, one.Y), f.W(two.X, two.Y), INV)));
                    }
                    var srt = refs.Where(r => r.D != null).OrderBy(r => r.S).ToList();
                    if (srt.Count >= 2) try
                    {
                        var rr = new ReferenceArray(); foreach (var r in srt) rr.Append(r.D.GeometryCurve.Reference);
                        XYZ d0 = pa + normal * off, d1 = pb + normal * off;
                        // The dimension line sits off=4·K from the segment, inside the reference
                        // strokes, which run from 1·K to off+1.5·K.
                        if ((cx.Dim != null ? doc.Create.NewDimension(call, Line.CreateBound(f.W(d0.X, d0.Y), f.W(d1.X, d1.Y)), rr, cx.Dim)
                                            : doc.Create.NewDimension(call, Line.CreateBound(f.W(d0.X, d0.Y), f.W(d1.X, d1.Y)), rr)) != null) cx.Res.Dims++;
                    }
                    catch { }
                    DimAlong(cx, call, f, pa, pb, eq, -1);
                }
                else
                    DimAlong(cx, call, f, pa, pb, eq, rp.Kind == "bot" ? +1 : -1); // empuje por tipo
            }
            // huecos: aspa de esquina a esquina y nota centrada
            foreach (var hp in it.Holes ?? new System.Collections.Generic.List<System.Collections.Generic.List<double[]>>())
            {
                // The cross spans the opening's bounding rectangle, so at least three points are
                // required.
                if (hp.Count < 3) continue;
                var pts = hp.Select(p => Pt(p)).ToList();
                double x1 = pts.Min(p => p.X), x2 = pts.Max(p => p.X);
                double y1 = pts.Min(p => p.Y), y2 = pts.Max(p => p.Y);
                DLine(cx, call, f.W(x1, y1), f.W(x2, y2), null);
                DLine(cx, call, f.W(x1, y2), f.W(x2, y1), null);
                Note(cx, call, f.W((x1 + x2) / 2, (y1 + y2) / 2), T("hole"), HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, cx.Mark);
            }
            return outViews;
        }

        /// <summary>GraphicsStyle propio del pack; ajusta grosor/color y, si se pide, patrón. null si la API se queda corta.</summary>
        static GraphicsStyle SeldezoLine(Document doc, string name, int weight, Color c, string pattern = null)
        {
            try
            {
                Category p = doc.Settings.Categories[BuiltInCategory.OST_Lines];
                // The subcategory is found by name or created; weight, color and pattern are
                // reapplied on every call.
                Category sc = p.SubCategories.Cast<Category>().FirstOrDefault(x => x.Name == name) ?? doc.Settings.Categories.NewSubcategory(p, name);
                sc.SetLineWeight(weight, GraphicsStyleType.Projection);
                sc.LineColor = c;
                if (pattern != null)
                {
                    // Prefers an exact name, then a name containing the pattern. If neither
                    // exists, the first pattern found is used.
                    var lp = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                        .OrderBy(x => x.Name.Equals(pattern, StringComparison.OrdinalIgnoreCase) ? 0 :
                                      x.Name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2).FirstOrDefault();
                    if (lp != null) sc.SetLinePatternId(lp.Id, GraphicsStyleType.Projection);
                }
                return sc.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { return null; } // no tumba el lote
            }

        /// <summary>
        /// Cota encadenada de los ejes visibles en la vista que caen cerca (±2 ud) de la caja hb.
        /// </summary>
        static void GridDims(Ctx cx, View v, Frame f, (double minx, double maxx, double miny, double maxy) hb)
        {
            Document doc = cx.Doc; double s = f.K; var e = new GridDimTarget { cx = cx, doc = doc, v = v };
            var vx = new System.Collections.Generic.List<(double X, Grid G)>();
            var vy = new System.Collections.Generic.List<(double Y, Grid G)>();
            foreach (Grid g in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                if (!(g.Curve is Line l)) continue;
                XYZ a = f.L(l.GetEndPoint(0)), d = (f.L(l.GetEndPoint(1)) - a).Normalize();
                // A direction with |X| < 0.1 means a vertical grid, measured by its X. Only grids
                // within 2 units of the box are kept.
                if (Math.Abs(d.X) < 0.1) { if (a.X > hb.minx - 2 && a.X < hb.maxx + 2) vx.Add((a.X, g)); }
                else if (Math.Abs(d.Y) < 0.1 && a.Y > hb.miny - 2 && a.Y < hb.maxy + 2) vy.Add((a.Y, g));
            }
            // ejes verticales acotados por encima de la caja, horizontales a su izquierda
            if (vx.Count >= 2) { double yd = hb.maxy + 9 * s; GridDim(vx.OrderBy(q => q.X).Select(q => q.G), Line.CreateBound(f.W(hb.minx - 1, yd), f.W(hb.maxx + 1, yd)), ref e); }
            if (vy.Count >= 2) { double xd = hb.minx - 9 * s; GridDim(vy.OrderBy(q => q.Y).Select(q => q.G), Line.CreateBound(f.W(xd, hb.miny - 1), f.W(xd, hb.maxy + 1)), ref e); }
        }

        /// <summary>Tabla de dibujo: rejilla de detail_lines + TextNote por celda (no hay
        /// herramienta CreateTable en la API). Devuelve la y bajo la tabla.</summary>
        static double DraftTable(Ctx cx, View v, double x, double y, System.Collections.Generic.List<string[]> rows, double[] cw, double rhMm = 7.5)
        {
            XYZ P(double xx, double yy) => new XYZ(xx, yy, 0);
            Document doc = cx.Doc;
            // Column widths and row height are in millimetres and are converted with MM.
            double W = cw.Sum() * MM, rh = rhMm * MM;
            double y0 = y;
            for (int r = 0; r < rows.Count; r++)
            {
                double t = x;
                // Cells beyond cw are not drawn; a short row leaves its last cells blank.
                for (int c = 0; c < cw.Length && c < rows[r].Length; c++)
                {
                    if (!string.IsNullOrEmpty(rows[r][c])) Note(cx, v, P(t + cw[c] * MM / 2, y - rh / 2), rows[r][c], HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, cx.Mark);
                    t += cw[c] * MM;
                }
                y -= rh;
            }
            var line = SeldezoLine(doc, "Seldezo tabla", 2, new Color(0, 0, 0), null);
            for (int i = 0; i <= rows.Count; i++) // horizontales: trazo propio arriba, bajo la cabecera y al pie
            {
                double yy = y0 - i * rh;
                // rows.Count+1 lines are drawn; only the top one, the one under the header and the
                // bottom one get the table style.
                try { var dc = doc.Create.NewDetailCurve(v, Line.CreateBound(P(x, yy), P(x + W, yy))); if (line != null && (i <= 1 || i == rows.Count)) dc.LineStyle = line; } catch { }
            }
            double xx = x;
            // The extra 0 width adds the closing line at the right edge: cw.Length+1 verticals.
            foreach (double wcol in cw.Concat(new double[1])) // verticales
            {
                try { doc.Create.NewDetailCurve(v, Line.CreateBound(P(xx, y0), P(xx, y0 - rows.Count * rh))); } catch { }
                xx += wcol * MM;
            }
            return y; // base de la tabla
        }

        /// <summary>Vista de dibujo con el cuadro de cimentaciones como tabla de TextNotes;
        /// origen en la esquina superior izquierda.</summary>
        static View FootTableView(Ctx cx, ViewRequest rq)
        {
            // The table needs a header row plus at least one data row.
            if (rq.FootTable == null || rq.FootTable.Count < 2) return null;
            Document doc = cx.Doc;
            // la vista anterior del mismo nombre se reemplaza
            Replace(doc, "Seldezo Cuadro de cimentaciones");
            var vt = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                   .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            if (vt == null) return null;
            var dv = ViewDrafting.Create(doc, vt.Id);
            try { dv.Name = "Seldezo Cuadro de cimentaciones"; } catch { }
            // At scale 1 the millimetre sizes of the table are its printed sizes.
            dv.Scale = 1;
            Title(dv, string.IsNullOrWhiteSpace(rq.FootTitle) ? "CUADRO DE CIMENTACIONES" : rq.FootTitle);
            var rows = rq.FootTable.Select(r => r.ToArray()).ToList();
            // Width in millimetres is max(16, longest text × 1.9 + 6): 10 characters give 25 mm,
            // and 3 characters give 16. The column count comes from the first row.
            double[] cw = Enumerable.Range(0, rows[0].Length).Select(c => Math.Max(16, rows.Max(r => c < r.Length ? (r[c] ?? "").Length : 0) * 1.9 + 6)).ToArray();
            DraftTable(cx, dv, 0, 0, rows, cw);
            return dv;
        }
    }
}
