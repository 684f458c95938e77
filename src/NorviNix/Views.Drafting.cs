/*
 * Builds Revit drafting views and plan annotation for masonry structures. Each view builder first
 * calls Replace with the name it later gives the new view, takes the first drafting view type, and
 * places text through Note and line work as detail curves. The helpers share the Ctx: its
 * document, Head and Mark text types, sheet size, plan views and result counters. ConfView draws
 * confined-element sections and an optional reinforcement table, and NotesView stacks numbered
 * notes above a laps table. FoundationPlan crops a callout around footings and adds grids,
 * dimensions and tags, while PlanBeamMarks rewrites beam mark text in every matching plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace NorviNix
{
    public static partial class Views
    {
        // ---------- DETALLE TÍPICO : secciones de elementos confinados + tabla de refuerzo ----------
        static View ConfView(Ctx cx, ViewRequest rq)
        {
            // Returns null before touching the document when there are no sections, so callers
            // must accept a null view.
            if (rq.Conf == null || rq.Conf.Count == 0) return null;
            Document doc = cx.Doc;
            Replace(doc, "Seldezo Detalle típico de mampostería");
            // The first drafting view type found is used; if there is none, the method returns
            // null, after Replace has already run.
            var ft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            // Local helper that turns sheet millimetres into model feet through MM at z = 0;
            // NotesView's own P does no scaling.
            XYZ P(double xx, double yy) => new XYZ(xx * MM, yy * MM, 0);
            if (ft == null) return null;

            ViewDrafting v = ViewDrafting.Create(doc, ft.Id);
            // Revit throws when the name is already taken; the error is swallowed and the view
            // keeps its default name.
            try { v.Name = "Seldezo Detalle típico de mampostería"; } catch { }
            string tit = string.IsNullOrWhiteSpace(rq.ConfTitle) ? "DETALLE TÍPICO DE CASTILLOS Y DALAS" : rq.ConfTitle;
            // At scale 1 the sheet-millimetre coordinates are drawn as they are, and the 1:5
            // reduction is built into the section geometry below.
            v.Scale = 1;
            Title(v, tit);
            GraphicsStyle gConc = SeldezoLine(doc, "Seldezo tabla", 2, new Color(0, 0, 0)), gHoop = SeldezoLine(doc, "Seldezo estribo", 1, new Color(0, 0, 0));
            var solid = SolidRegion(doc);

            // layout en hoja en mm; P convierte a pies
            double x0 = 0, gap = 26, y;
            // The title sits 28 mm above the section tops and the subtitle 16 mm above; the
            // subtitle language follows Rot.
            Note(cx, v, P(0, 28), tit, HorizontalTextAlignment.Left, VerticalTextAlignment.Middle, cx.Head);
            Note(cx, v, P(0, 16), Rot == "aci" ? "SECTIONS SCALE 1:5 · CLEAR COVER 2 cm"
                                 : Rot == "br"  ? "SEÇÕES ESC. 1:5 · COBRIMENTO 2 cm"
                                 : "SECCIONES ESC. 1:5 · RECUBRIMIENTO 2 cm", HorizontalTextAlignment.Left,
                 VerticalTextAlignment.Middle, cx.Mark);

            foreach (var sc in rq.Conf)
            {
                // B and H in cm become sheet mm at 1:5 by doubling: B = 15 gives w = 30 mm.
                double w = sc.B * 2, hh = sc.H * 2;                 // escala 1:5 de la hoja
                double cov = 4d;                                    // recubrimiento 2 cm a escala hoja
                Rect(x0, -hh, x0 + w, 0, gConc);
                Rect(x0 + cov, -hh + cov, x0 + w - cov, -cov, gHoop);
                // The bar dot is drawn at twice Db but never under 1.2 mm: Db = 0.95 gives 1.9 mm.
                double dh = Math.Max(1.2, sc.Db * 2);
                // hr is the offset from the outer face to a bar centre: cover, a further 0.6 mm,
                // then the dot radius; with dh = 1.9 this is 5.55 mm.
                double hr = cov + 0.6 + dh / 2;
                // colocación de barras en el perímetro del estribo
                var pos = new List<(double x, double y)>
                {
                    (x0 + hr, -hr), (x0 + w - hr, -hr), (x0 + w - hr, -hh + hr), (x0 + hr, -hh + hr),
                };
                // Bars beyond the four corners; N below 4 gives zero.
                int nInt = Math.Max(0, sc.N - 4);
                // distribución simétrica: n_sup = ceil((N-4)/2)+1
                int perSup = (nInt + 1) / 2 + 1;
                for (int k = 0; k < nInt; k++)
                {
                    // Even k goes on the first face and odd k on the opposite face; j counts 1, 2,
                    // … along each face.
                    int side = k % 2, j = k / 2 + 1;
                    // Intermediate bars run along the longer faces, left and right when H ≥ B
                    // (square sections included), otherwise top and bottom.
                    if (sc.H >= sc.B)
                        pos.Add(side == 0 ? (x0 + hr, -hr - (hh - 2 * hr) * j / perSup)
                                          : (x0 + w - hr, -hr - (hh - 2 * hr) * j / perSup));
                    else
                        pos.Add(side == 0 ? (x0 + hr + (w - 2 * hr) * j / perSup, -hr)
                                          : (x0 + hr + (w - 2 * hr) * j / perSup, -hh + hr));
                }
                // Without a solid fill type no bar dots are drawn, but outlines and text still
                // are; Take keeps all four corner dots even when N < 4.
                if (solid != ElementId.InvalidElementId)
                    foreach (var (ax, ay) in pos.Take(Math.Max(sc.N, 4)))
                        try
                        {
                            // dos arcos por separado: un CurveLoop con una sola curva no se cierra
                            var loop = new CurveLoop();
                            // Both half arcs share the centre and the radius dh/2 in feet, and
                            // their endpoints meet at 0 and π, so the loop closes.
                            loop.Append(Arc.Create(P(ax, ay), dh / 2 * MM, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
                            loop.Append(Arc.Create(P(ax, ay), dh / 2 * MM, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
                            // A failure is caught per bar, so one bad dot does not stop the rest.
                            FilledRegion.Create(doc, solid, v.Id, new List<CurveLoop> { loop });
                        }
                        catch { }
                // The name goes 9.5 mm above the section top, the B value 3 mm above it, and the H
                // value 2 mm to the left, centred on the height.
                Note(cx, v, P(x0 + w / 2, 9.5), sc.Name, HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, cx.Head);
                // The "0.#" format prints 15 as "15" and 12.5 as "12.5".
                Note(cx, v, P(x0 + w / 2, 3), $"{sc.B:0.#}", HorizontalTextAlignment.Center, VerticalTextAlignment.Bottom, cx.Mark);
                Note(cx, v, P(x0 - 2, -hh / 2), $"{sc.H:0.#}", HorizontalTextAlignment.Right, VerticalTextAlignment.Middle, cx.Mark);
                var desc = new List<string> { sc.Long, sc.Tie };
                if (!string.IsNullOrWhiteSpace(sc.End)) desc.Add(sc.End);
                // Description lines start 5 mm below the section and step down 5 mm each; End is
                // added only when it has text.
                y = -hh - 5;
                foreach (var ln in desc)
                {
                    Note(cx, v, P(x0 + w / 2, y), ln, HorizontalTextAlignment.Center, VerticalTextAlignment.Top, cx.Mark);
                    y -= 5;
                }
                // Each slot is at least 34 mm wide, plus the 26 mm gap: w = 30 gives an advance of
                // 60 mm.
                x0 += Math.Max(w, 34) + gap;
            }

            // ---------- tabla (cm) ----------
            double ty = -Math.Max(40, rq.Conf.Max(c => c.H) * 2 + 22);

            // Local function closing over doc and v; its parameters shadow the outer x0. Each side
            // is drawn on its own, so one failed line leaves the other three, and a null style
            // keeps the default.
            void Rect(double x0, double y0, double x1, double y1, GraphicsStyle gs)
            {
                var p = new[] { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
                for (int i = 0; i < 4; i++)
                    try
                    {
                        // (i + 1) % 4 joins the last corner back to the first.
                        var ln = doc.Create.NewDetailCurve(v, Line.CreateBound(p[i], p[(i + 1) % 4]));
                        if (gs != null) ln.LineStyle = gs;
                    }
                    catch { }
            }
            // More than one row is required, so a table with only its header row is not drawn.
            if (rq.ConfTable != null && rq.ConfTable.Count > 1)
            {
                var rows = rq.ConfTable.Select(r => r.ToArray()).ToList();
                // Column count comes from the first row, and width in mm is the longest cell
                // length × 1.9 + 6, at least 16; a 10-character column gets 25 mm. Null or missing
                // cells count as empty.
                var tw = Enumerable.Range(0, rows[0].Length)
                    .Select(c => Math.Max(16, rows.Max(r => c < r.Length ? (r[c] ?? "").Length : 0) * 1.9 + 6)).ToArray();
                // ty is converted to feet here, while the column widths stay in mm.
                DraftTable(cx, v, 0, ty * MM, rows, tw, 7.5);
            }
            return v;
        }

        // ---------- NOTAS GENERALES : hoja aparte con las notas de texto + tabla de traslapes ----------
        static View NotesView(Ctx cx, ViewRequest rq)
        {
            // A view is made when either notes or laps are present.
            if ((rq.Notes == null || rq.Notes.Count == 0) && (rq.Laps == null || rq.Laps.Count == 0)) return null;
            Document doc = cx.Doc;
            Replace(doc, "Seldezo Notas generales");
            var ft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
            // Coordinates are already in feet, so every offset below multiplies by MM explicitly.
            XYZ P(double xx, double yy) => new XYZ(xx, yy, 0);   // en pies
            if (ft == null) return null;

            ViewDrafting v = ViewDrafting.Create(doc, ft.Id);
            try { v.Name = "Seldezo Notas generales"; } catch { }
            v.Scale = 1; Title(v, T("notes"));
            // gap is the minimum vertical step per note, and line is the laps table row height.
            const double gap = 6 * MM, line = 7.5 * MM;
            double y0 = 0, x0 = 0;
            Note(cx, v, P(x0, y0), T("notes"), HorizontalTextAlignment.Left, VerticalTextAlignment.Top, cx.Head);
            y0 -= 9 * MM;
            // cada nota en su tipo con word-wrap — sin solapes, altura medida con la geometría real
            int num = 1;
            foreach (var s in rq.Notes ?? new List<string>())
            {
                // Notes wrap at 240 mm of width and are numbered 1, 2, … in list order.
                var tn = TextNote.Create(doc, v.Id, P(x0, y0), 240 * MM, $"{num++}.  {s}",
                         new TextNoteOptions(cx.Mark) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Top });
                // Regenerating after each note gives a bounding box that reflects the wrapped
                // height, so the next note starts below it.
                doc.Regenerate();
                var box = tn.get_BoundingBox(v);
                // Without a box the step falls back to gap; otherwise it is the measured height
                // plus 1.6 mm, but never less than gap.
                double h = box != null ? (box.Max.Y - box.Min.Y) : gap;
                y0 -= Math.Max(gap, h + 1.6 * MM);
            }

            // ---------- Tabla de traslapes y ganchos ----------
            if (rq.Laps != null && rq.Laps.Count > 0)
            {
                y0 -= gap;
                Note(cx, v, P(x0, y0), "TRASLAPES, GANCHOS Y DOBLECES (cm)", HorizontalTextAlignment.Left, VerticalTextAlignment.Top, cx.Mark);
                y0 -= 7 * MM;
                var hd = new[] { "VARILLA", "Ø (mm)", "TRASLAPE", "GANCHO 90°", "GANCHO 135°", "Ø DOBLEZ" };
                // Widths in mm match the six headers; cells past the sixth are ignored, and short
                // rows leave blank cells.
                var cw = new[] { 26.0, 24, 30, 32, 34, 28 };
                double tw = cw.Sum() * MM, th = line;
                // ty keeps the table top, because y0 moves down row by row and the rule lines are
                // drawn from ty afterwards.
                double ty = y0;
                var rows = new List<string[]> { hd };
                rows.AddRange(rq.Laps.Select(r => r.ToArray()));
                for (int r = 0; r < rows.Count; r++)
                {
                    double x = x0;
                    for (int c = 0; c < cw.Length && c < rows[r].Length; c++)
                    {
                        Note(cx, v, P(x + cw[c] * MM / 2, y0 - th / 2), rows[r][c], HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, cx.Mark);
                        x += cw[c] * MM;
                    }
                    y0 -= th;
                }
                var gl = SeldezoLine(doc, "Seldezo tabla", 2, new Color(0, 0, 0));
                // rows.Count + 1 horizontal rules are drawn, and only the top, the rule under the
                // header and the bottom get the heavy style; 3 data rows give 5 rules, with 0, 1
                // and 4 styled.
                for (int ln = 0; ln <= rows.Count; ln++)
                {
                    double yy = ty - ln * th;
                    try
                    {
                        var c = doc.Create.NewDetailCurve(v, Line.CreateBound(P(x0, yy), P(x0 + tw, yy)));
                        if (gl != null && (ln <= 1 || ln == rows.Count)) c.LineStyle = gl;
                    }
                    catch { }
                }
                double xl = x0;
                // The appended 0 adds a seventh vertical line, the right edge, for six columns.
                foreach (double w in cw.Concat(new[] { 0.0 }))
                {
                    try { doc.Create.NewDetailCurve(v, Line.CreateBound(P(xl, ty), P(xl, ty - rows.Count * th))); }
                    catch { }
                    xl += w * MM;
                }
            }
            return v;
        }

        // ---------- PLANTA : cimentación ----------
        static View FoundationPlan(Ctx cx, List<ViewItem> feet)
        {
            Document doc = cx.Doc;
            // Elements for every footing uid are gathered, and uids that no longer resolve are
            // dropped.
            var els = feet.SelectMany(f => f.Uids).Select(u => doc.GetElement(u)).Where(e => e != null).ToList();
            if (els.Count == 0) return null;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, topZ = double.MinValue;
            foreach (var e in els)
            {
                var b = e.get_BoundingBox(null); if (b == null) continue;
                minX = Math.Min(minX, b.Min.X); minY = Math.Min(minY, b.Min.Y);
                maxX = Math.Max(maxX, b.Max.X); maxY = Math.Max(maxY, b.Max.Y); topZ = Math.Max(topZ, b.Max.Z);
            }
            // The base plan is taken 0.1 ft above the highest footing top; without one, no view is
            // made.
            ViewPlan basePlan = PlanAt(doc, topZ + 0.1); if (basePlan == null) return null;
            double gridPad = 250 / FT;               // 2.5 m
            // The crop reaches 1.8 ft beyond the grid extension on every side.
            double clipPad = gridPad + 1.8;
            // The scale is fitted to the padded footprint within 98% of the sheet width and 90% of
            // its height.
            int sc = FitScale(50, (maxX - minX) + 2 * clipPad, (maxY - minY) + 2 * clipPad, cx.SheetW * 0.98, cx.SheetH * 0.90);
            var plan = Callout(cx, basePlan, "Seldezo Planta de cimentación",
                new XYZ(minX - clipPad, minY - clipPad, topZ), new XYZ(maxX + clipPad, maxY + clipPad, topZ), sc);
            Title(plan, T("foundPlan"));
            FoundGraphics(doc, plan, false);
            UseTemplate(cx, plan, TplFound);

            // refuerzo y etiquetas de columna ocultos en esta vista
            foreach (var c in new[] { "OST_Rebar", "OST_RebarTags", "OST_StructuralColumnTags" })
                try
                {
                    // Category names are parsed at run time; names missing from the enum and any
                    // failure are skipped per category.
                    if (Enum.TryParse<BuiltInCategory>(c, out var bic))
                    {
                        var cid = new ElementId(bic);
                        if (plan.CanCategoryBeHidden(cid)) plan.SetCategoryHidden(cid, true);
                    }
                }
                catch { }

            // Footing extents are also measured in the view frame, because GridDims and
            // OverallGridDims take view-frame ranges, while ExtendGrids and ContraWidths take the
            // model box.
            var fr = new Frame(plan);
            // rangos del cuerpo de la cimentación en el marco de la vista
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            foreach (var e in els)
            {
                var (u0, u1, v0, v1) = Box(fr, e);
                x0 = Math.Min(x0, u0); x1 = Math.Max(x1, u1);
                y0 = Math.Min(y0, v0); y1 = Math.Max(y1, v1);
            }
            // los grids se extienden para cruzar toda la planta de cimentación
            ExtendGrids(cx, plan, minX, minY, maxX, maxY, gridPad);
            GridDims(cx, plan, fr, (x0, x1, y0, y1));
            OverallGridDims(cx, plan, fr, (x0, x1, y0, y1));
            // s is the frame factor K, used below to place each tag 13·s right of the footing's
            // right edge and 2·s below its lower edge.
            double s = fr.K;
            // acotado del contrapunteo
            ContraWidths(cx, plan, topZ, minX, minY, maxX, maxY);
            // etiquetas de zapata
            foreach (var foot in feet)
                foreach (var uid in foot.Uids)
                {
                    // A tag is attempted for each uid of each footing, skipping uids that no
                    // longer resolve.
                    var e = doc.GetElement(uid); if (e == null) continue;
                    var (_, u1, v0, _) = Box(fr, e);
                    TagOrNote(cx, plan, e, "Seldezo Etiqueta Zapata", fr.W(u1 + 13 * s, v0 - 2 * s), foot.Tag, cx.Head);
                }
            return plan;
        }

        // ---------- MARCAS de vigas en planta ----------
        static void PlanBeamMarks(Ctx cx, List<MarkItem> marks)
        {
            Document doc = cx.Doc;
            var typeId = MarkNoteType(doc);
            // Without a mark note type the method returns before anything is deleted.
            if (typeId == ElementId.InvalidElementId) return;
            // Every text note of the mark type, in any view, goes to SafeDelete first, so a rerun
            // replaces the old marks rather than adding to them.
            SafeDelete(doc, new FilteredElementCollector(doc).OfClass(typeof(TextNote))
                .Where(t => t.GetTypeId() == typeId).Select(t => t.Id).ToList());
            int n = 0;
            foreach (var m in marks)
            {
                // Only elements with a curve location get a mark.
                var crv = (doc.GetElement(m.Uid)?.Location as LocationCurve)?.Curve;
                if (crv == null) continue;
                var a0 = crv.GetEndPoint(0); var a1 = crv.GetEndPoint(1);
                var d0 = new XYZ(a1.X - a0.X, a1.Y - a0.Y, 0);
                // Beams shorter than 0.3 ft in plan, vertical ones included, are skipped, so
                // Normalize never gets a zero vector.
                if (d0.GetLength() < 0.3) continue;
                d0 = d0.Normalize();
                double rot = Math.Atan2(d0.Y, d0.X);
                // The direction is flipped so the rotation lies in (−π/2, π/2] and text reads left
                // to right or upward: a west-pointing beam (π) becomes 0, and a straight-down one
                // (−π/2) becomes π/2.
                if (rot > Math.PI / 2 + 1e-6 || rot <= -Math.PI / 2 + 1e-6) { rot += rot > 0 ? -Math.PI : Math.PI; d0 = d0.Negate(); }
                // perp is the left normal of the possibly flipped direction, so the mark sits on
                // the same side of the beam as the top of its text.
                var perp = new XYZ(-d0.Y, d0.X, 0);
                var mid = new XYZ((a0.X + a1.X) / 2, (a0.Y + a1.Y) / 2, Math.Max(a0.Z, a1.Z));
                var views = new List<View>();
                // Candidates are the plan just above the beam, plus plan views whose level is
                // within 1.5 ft of it and whose frame contains the beam midpoint.
                var pb = PlanAt(doc, mid.Z + 0.05);
                if (pb != null) views.Add(pb);
                foreach (var vp in cx.PlanViews)
                    if (vp.GenLevel != null && Math.Abs(vp.GenLevel.Elevation - mid.Z) <= 1.5)
                    {
                        var fr = new Frame(vp);
                        var u0 = fr.L(mid);
                        if (u0.X > fr.X0 && u0.X < fr.X1 && u0.Y > fr.Y0 && u0.Y < fr.Y1) views.Add(vp);
                    }
                // Distinct keeps a view found both ways from getting two marks.
                foreach (var v in views.Distinct())
                {
                    double mm = v.Scale * MM;                            // 1 mm de hoja en pies
                    // Half the beam width, converted like gridPad, plus 1.2 mm of sheet at that
                    // view's scale.
                    double off = m.W / FT / 2 + 1.2 * mm;                // borde ~1,2 mm a sentido del texto
                    try
                    {
                        var tm = new TextNoteOptions(typeId)
                        {
                            HorizontalAlignment = HorizontalTextAlignment.Center,
                            VerticalAlignment = VerticalTextAlignment.Bottom, Rotation = rot,
                        };
                        // Only created notes are counted; a failure adds a warning naming the mark
                        // and view, and the loop goes on.
                        if (TextNote.Create(doc, v.Id, mid + perp * off, m.Text, tm) != null) n++;
                    }
                    catch (Exception ex) { cx.Res.Warnings.Add($"Marca {m.Text} en {v.Name}: {ex.Message}"); }
                }
            }
            cx.Res.Tags += n;
        }
    }
}
