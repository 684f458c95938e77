/*
 * Adds grids, dimensions, a general section and rendered sheet previews to a Revit model through a
 * shared Ctx, which supplies the document, the optional dimension type and the result record that
 * collects warnings and the dimension count. GeneralSection cuts a vertical section along an
 * item's A–E line, carries grids up through it, and places grid dimensions, level dimensions and
 * elevation notes in it. It then adds the section to cx.General, the list that HideDetailMarks
 * later scans for plans. Preview runs the whole Run pipeline inside a transaction group, renders
 * each sheet from LastCtx.Made to PNG files, then rolls every model change back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix;

public static partial class Views
{
    /// <summary>Extends grid lines beyond [x0..x1, y0..y1] by ext.</summary>
    private static void ExtendGrids(Ctx cx, View v, double x0, double y0, double x1, double y1, double ext)
    {
        Document d = cx.Doc;
        // Regenerates first so the grid curves read below reflect changes made earlier in the same
        // transaction.
        d.Regenerate();
        foreach (Grid g in new FilteredElementCollector(d).OfClass(typeof(Grid)).Cast<Grid>())
        {
            if (g.Curve is not Line l) continue;
            var dir = l.Direction;
            // Direction is a unit vector, so only grids within about 8° of an axis pass; a
            // diagonal grid at 45° has both components near 0.71 and is skipped.
            bool vert = Math.Abs(dir.Y) > 0.99, hor = Math.Abs(dir.X) > 0.99;
            if (!vert && !hor) continue;
            // c is the grid's fixed coordinate: X for a vertical grid, Y for a horizontal one.
            double c = vert ? l.Origin.X : l.Origin.Y;
            // Grids more than 1 unit outside the box are left alone; with x0=0 and x1=50, a
            // vertical grid at X=50.8 is extended but one at X=51.5 is not.
            if (vert ? c < x0 - 1 || c > x1 + 1 : c < y0 - 1 || c > y1 + 1) continue;
            try
            {
                // Prefers the grid's current view-specific curve so the new line keeps its Z;
                // falls back to the model curve.
                var cv = g.GetCurvesInView(DatumExtentType.ViewSpecific, v).OfType<Line>().FirstOrDefault()
                         ?? (Curve)l;
                double z = cv.GetEndPoint(0).Z;
                var p0 = cv.GetEndPoint(0); var p1 = cv.GetEndPoint(1);
                // bigEnd keeps the grid's original direction so its ends stay on the same sides.
                // Vertical example with y0=0, y1=40, ext=5: lo=-5 and hi=45; if p1.Y>p0.Y,
                // a=(c,-5,z) and b=(c,45,z).
                bool bigEnd = vert ? p1.Y > p0.Y : p1.X > p0.X;
                double lo = (vert ? y0 : x0) - ext, hi = (vert ? y1 : x1) + ext;
                XYZ a = vert ? new XYZ(c, bigEnd ? lo : hi, z) : new XYZ(bigEnd ? lo : hi, c, z);
                XYZ b = vert ? new XYZ(c, bigEnd ? hi : lo, z) : new XYZ(bigEnd ? hi : lo, c, z);
                g.SetCurveInView(DatumExtentType.ViewSpecific, v, Line.CreateBound(a, b));
            }
            catch (Exception e)
            {
                // A failing grid only adds a warning; the loop goes on with the other grids.
                cx.Res.Warnings.Add($"{v.Name}: eje {g.Name} ({e.Message}).");
            }
        }
    }

    /// <summary>Overall dimension between the two outer grids of each family
    /// with three or more grids in the box: vertical grids are dimensioned
    /// above the box, horizontal grids to its left.</summary>
    private static void OverallGridDims(Ctx cx, View v, Frame f, (double x0, double x1, double y0, double y1) hb)
    {
        Document doc = cx.Doc;
        // Dimensions only the first and last grid of an already sorted list, using cx.Dim when
        // set. Exceptions are swallowed, so a failed dimension simply isn't counted.
        void Two(List<Grid> gs, Line ln)
        {
            if (gs.Count < 3) return;
            var refs = new ReferenceArray();
            refs.Append(new Reference(gs[0]));
            refs.Append(new Reference(gs[^1]));
            try
            {
                if ((cx.Dim is not null
                        ? doc.Create.NewDimension(v, ln, refs, cx.Dim)
                        : doc.Create.NewDimension(v, ln, refs)) is not null) cx.Res.Dims++;
            }
            catch
            {
            }
        }
        double k = f.K;
        var gx = new List<(double p, Grid g)>();
        var gy = new List<(double p, Grid g)>();
        foreach (Grid g in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
        {
            if (g.Curve is not Line l) continue;
            // f.L maps model points into the view frame. A grid whose direction has |X|<0.1 runs
            // vertically in the view and is sorted by X. It is kept only within 2 units of the
            // box.
            XYZ a = f.L(l.GetEndPoint(0)), dirv = (f.L(l.GetEndPoint(1)) - a).Normalize();
            if (Math.Abs(dirv.X) < 0.1 && a.X > hb.x0 - 2 && a.X < hb.x1 + 2)
                gx.Add((a.X, g));
            else if (Math.Abs(dirv.Y) < 0.1 && a.Y > hb.y0 - 2 && a.Y < hb.y1 + 2)
                gy.Add((a.Y, g));
        }
        if (gx.Count >= 3)
        {
            // The dimension line sits 16·k above the box top and extends 1 unit past each side so
            // both outer grids are covered.
            double yd = hb.y1 + 16 * k;
            Two(gx.OrderBy(q => q.p).Select(q => q.g).ToList(),
                Line.CreateBound(f.W(hb.x0 - 1, yd), f.W(hb.x1 + 1, yd)));
        }
        if (gy.Count >= 3)
        {
            double xd = hb.x0 - 16 * k;
            Two(gy.OrderBy(q => q.p).Select(q => q.g).ToList(),
                Line.CreateBound(f.W(xd, hb.y0 - 1), f.W(xd, hb.y1 + 1)));
        }
    }

    /// <summary>General section along the line A–E of the item: a vertical cut
    /// across the building with its scale fitted to the sheet, grids carried up,
    /// grid and level dimensions, and elevation marks where marked elements
    /// cross the cut. Returns the sections created.</summary>
    private static List<View> GeneralSection(Ctx cx, ViewItem it)
    {
        Document doc = cx.Doc;
        var result = new List<View>();
        // Both points are required, and a line shorter than 1 unit yields no section.
        if (it.A is null || it.E is null) return result;
        XYZ A = Pt(it.A), E = Pt(it.E);
        XYZ d0 = new(E.X - A.X, E.Y - A.Y, 0);
        double len = d0.GetLength();
        if (len < 1) return result;
        d0 = d0.Normalize();
        // Item values below the minimums (100 and 30) are raised to them before dividing by FT.
        double cutM = Math.Max(it.D, 100), hM = Math.Max(it.W, 30);
        double cutFt = cutM / FT, hFt = hM / FT;
        XYZ origin = new((A.X + E.X) / 2, (A.Y + E.Y) / 2, A.Z);
        var nm = "Seldezo Corte general " + it.Tag;
        Replace(doc, nm);
        int scale = FitScale(50, len + 3, cutFt + 3 + 7.2, cx.SheetW * 0.95, cx.SheetH * 0.45);
        XYZ U = XYZ.BasisZ;
        ViewSection? v = null;
        // both directions: keep the first whose right direction runs along
        // the line, otherwise the second one.
        foreach (XYZ dir in new[] { d0, d0.Negate() })
        {
            var tr = Transform.Identity;
            tr.Origin = origin;
            tr.BasisX = dir;
            tr.BasisY = U;
            // BasisZ = dir × Z gives the view direction. The box spans len/2 either side of the
            // midpoint along the line, from 0.5 below to cutFt+220/FT above in height, and from
            // -hFt to 0.05 in depth.
            tr.BasisZ = dir.CrossProduct(U);
            var b = new BoundingBoxXYZ
            {
                Transform = tr,
                Min = new XYZ(-len / 2, -0.5, -hFt),
                Max = new XYZ(len / 2, cutFt + 220 / FT, 0.05)
            };
            v = ViewSection.CreateSection(doc, cx.Sec.Id, b);
            // The first pass (dir = d0) is kept only if the view's right direction follows d0;
            // otherwise it is deleted and the negated direction is kept unconditionally, so v is
            // never null after the loop.
            if (v.RightDirection.DotProduct(d0) > 0 || dir != d0) break;
            doc.Delete(v.Id);
        }
        // A rename that throws leaves the view with its default name.
        try { v!.Name = nm; } catch { }
        v!.Scale = scale;
        Title(v, (it.Title ?? nm).ToUpperInvariant());
        v.CropBoxActive = true;
        v.CropBoxVisible = false;
        TrySet(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 0);
        GeneralGraphics(doc, v, true);
        UseTemplate(cx, v, TplSec);
        // Regenerates so the Frame reads the view's geometry after scale, crop and template were
        // applied.
        doc.Regenerate();
        var f = new Frame(v);
        double k = f.K;

        // grids crossing the section line, by their position along the view
        var heads = new List<(double x, Grid g)>();
        foreach (Grid g in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
        {
            if (g.Curve is not Line l) continue;
            XYZ du = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
            du = new XYZ(du.X, du.Y, 0).Normalize();
            // |cos| > 0.2 means the grid is more than about 11.5° off perpendicular to the section
            // line, so only grids nearly crossing it are kept.
            if (Math.Abs(du.DotProduct(d0)) > 0.2) continue; // parallel to the section plane: edge
            XYZ P = l.GetEndPoint(0), nrm = new XYZ(-d0.Y, d0.X, 0);
            double den = du.DotProduct(nrm);
            if (Math.Abs(den) < 1e-6) continue;
            // Solves (P + du·t − origin)·nrm = 0, the point where the grid meets the section
            // plane; P 3 units in front of the plane with du·nrm = −1 gives t = 3.
            double t = (origin - P).DotProduct(nrm) / den; // intersection along the grid
            XYZ x = P + du * t;
            XYZ vp = f.L(new XYZ(x.X, x.Y, origin.Z));
            // Only crossings inside the crop's horizontal range get a grid dimension.
            if (vp.X > f.X0 && vp.X < f.X1) heads.Add((vp.X, g));
        }
        heads = heads.OrderBy(h => h.x).ToList();
        double ztop = origin.Z + cutFt;
        // grids run from just below the cut to above the highest level under its top
        double zbot = origin.Z - 0.3;
        // Takes the highest level at or below ztop+0.1; with no such level DefaultIfEmpty yields
        // null and ztop is used.
        double zlev = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .Where(l0 => l0.Elevation <= ztop + 0.1).DefaultIfEmpty()
            .Max(l0 => l0?.Elevation ?? ztop);
        GridsUp(cx, v, zbot, zlev + 150 / FT + 2.5 * k);
        // The grid dimension runs 6·k below the crop bottom, from 1 unit before the first crossing
        // to 1 unit after the last.
        double y1 = f.Y0 - 6 * k; // grid-tag row
        if (heads.Count >= 2)
        {
            var e = new GridDimTarget { cx = cx, doc = doc, v = v };
            GridDim(heads.Select(h => h.g), Line.CreateBound(f.W(heads[0].x - 1, y1), f.W(heads[^1].x + 1, y1)), ref e);
        }
        var lv = new FilteredElementCollector(doc, v.Id).OfClass(typeof(Level)).Cast<Level>()
            .Where(InViewRange).OrderBy(l0 => l0.Elevation).ToList();
        if (lv.Count >= 2)
        {
            // Level dimensions go 10·k left of the first grid, or of the crop's left edge when no
            // grid crosses.
            double xt = (heads.Count > 0 ? heads[0].x : f.X0) - 10 * k;
            LevelDims(lv, xt);
            if (lv.Count >= 3) LevelDims(new[] { lv[0], lv[^1] }, xt - 8 * k); // extremos del cuerpo
        }

        // elevation marks where marked elements cross the section line
        XYZ right = new(-d0.Y, d0.X, 0);
        foreach (var mr in cx.Marks ?? new List<MarkItem>())
        {
            Element de = doc.GetElement(mr.Uid);
            if (de?.Location is not LocationCurve lc || lc.Curve is null) continue;
            XYZ a = lc.Curve.GetEndPoint(0), e = lc.Curve.GetEndPoint(1);
            // r1 and r2 are the endpoints' signed distances from the section plane.
            double r1 = (a - origin).DotProduct(right), r2 = (e - origin).DotProduct(right);
            var bb = de.get_BoundingBox(null);
            if (bb is null) continue;
            XYZ? hit = null;
            // With both ends within 0.6 units of the plane, the element's midpoint is used;
            // opposite signs mean it crosses, and r1=2, r2=-1 gives tt=2/3, two-thirds of the way
            // from a to e.
            if (Math.Abs(r1) < 0.6 && Math.Abs(r2) < 0.6) hit = (a + e) / 2; // proyecta sobre el corte
            else if (r1 * r2 < 0)
            {
                double tt = r1 / (r1 - r2);
                hit = a + (e - a) * tt;
            }
            if (hit is null) continue;
            // The note is placed at the element's bounding-box bottom, 1.2·k below it in the view.
            XYZ qv = f.L(new XYZ(hit.X, hit.Y, bb.Min.Z));
            if (qv.X < f.X0 || qv.X > f.X1) continue;
            string txt = mr.Text.Split(' ')[0]; // sólo +X.XX
            Note(cx, v, f.W(qv.X, qv.Y - 1.2 * k), txt,
                HorizontalTextAlignment.Center, VerticalTextAlignment.Top, cx.Mark);
        }
        // Registering the view in cx.General lets later steps find it among the general views.
        cx.General.Add(v);
        result.Add(v);
        return result;

        // niveles cuya cota cae dentro del alto del corte
        bool InViewRange(Level l) => f.L(new XYZ(origin.X, origin.Y, l.Elevation)).Y is var y && y >= f.Y0 && y <= f.Y1;
        // cota vertical encadenada entre niveles, en la x dada de la vista
        void LevelDims(IList<Level> ls, double x)
        {
            var ra = new ReferenceArray();
            foreach (var l in ls) ra.Append(new Reference(l));
            // The chain runs 1 unit beyond the lowest and highest level so their references are
            // reached; levels must be sorted by elevation.
            double ya = f.L(new XYZ(origin.X, origin.Y, ls[0].Elevation)).Y, yb = f.L(new XYZ(origin.X, origin.Y, ls[^1].Elevation)).Y;
            var ln = Line.CreateBound(f.W(x, ya - 1), f.W(x, yb + 1));
            try { if ((cx.Dim is not null ? doc.Create.NewDimension(v, ln, ra, cx.Dim) : doc.Create.NewDimension(v, ln, ra)) is not null) cx.Res.Dims++; }
            catch { }
        }
    }
    public static string PreviewDir =>
        Path.Combine(Path.GetTempPath(), "seldezo-prev");

    public static PreviewResult Preview(UIApplication app, ViewRequest rq)
    {
        var start = DateTime.Now;
        Document doc = app.ActiveUIDocument?.Document
                       ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.");
        var res = new PreviewResult();
        string dir = PreviewDir;
        try
        {
            // Old PNGs are cleared; failures to create the folder or delete a file are ignored.
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(dir, "*.png"))
                try { File.Delete(f); } catch { }
        }
        catch { }
        // The time tag plus the two-digit sheet index names each image, e.g. 143005-01.
        string tag = DateTime.Now.ToString("HHmmss");

        // everything is built inside a transaction group that is rolled back
        using var tg = new TransactionGroup(doc, "Seldezo · vista previa");
        {
            tg.Start();
            try
            {
                // Forces sheet creation so LastCtx.Made has sheets to render.
                rq.Sheets = true;
                var rs = Run(app, rq);       // builds views and sheets as usual
                res.Warnings.AddRange(rs.Warnings);
                res.Errors.AddRange(rs.Errors);
                res.Tags = rs.Tags;
                res.Dims = rs.Dims;
                if (LastCtx?.Made is { } made)
                {
                    int i = 0;
                    foreach (var (code, vs) in made)
                    {
                        i++;
                        try
                        {
                            // Images are produced while the sheets still exist, before the
                            // RollBack in finally; a failing sheet only adds a warning.
                            res.Sheets.Add(SheetPreview(doc, vs, code,
                                Path.Combine(dir, $"{tag}-{i:00}"), LastCtx));
                        }
                        catch (Exception e) { res.Warnings.Add("Vista previa de " + vs.SheetNumber + ": " + e.Message); }
                    }
                }
            }
            catch (Exception e)
            {
                res.Errors.Add(e.Message);
            }
            finally
            {
                tg.RollBack(); // always leaves the model as it was
            }
        }

        // Seconds are rounded to one decimal; Ok depends only on errors, so warnings still count
        // as success.
        res.Seconds = Math.Round((DateTime.Now - start).TotalSeconds, 1);
        res.Ok = res.Errors.Count == 0;
        return res;
    }

    /// <summary>Hides the section marks on the general plans, except those
    /// of the general sections.</summary>
    private static void HideDetailMarks(Ctx cx)
    {
        Document d = cx.Doc;
        d.Regenerate();
        foreach (ViewPlan vp in cx.General.OfType<ViewPlan>())
        {
            // Collects the section marks on each general plan except those whose name starts with
            // the prefix GeneralSection uses; a null name counts as empty and is hidden.
            var ids = new FilteredElementCollector(d, vp.Id)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .WhereElementIsNotElementType()
                .Where(x => !(x.Name ?? "").StartsWith("Seldezo Corte general"))
                .Select(x => x.Id).ToList();
            if (ids.Count == 0) continue;
            // A plan that refuses the hide gets a warning and the loop continues.
            try { vp.HideElements(ids); }
            catch (Exception e) { cx.Res.Warnings.Add(vp.Name + ": marcas de corte (" + e.Message + ")."); }
        }
    }
}
