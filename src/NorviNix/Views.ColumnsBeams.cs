/*
 * Builds the column and beam views for one manifest item and draws dimensions and cut marks on
 * them. Column and Beam each create an elevation section and one or more cross sections, title and
 * style them, then call drawing helpers, and return the views in creation order. ContraWidths
 * dimensions every straight framing member across its midpoint, using SizeRefs to find two
 * opposite faces either from family references or by scanning solid geometry. ChainV chains a
 * vertical dimension over detail lines and can write per-segment text. PlanAt, SolidRegion and
 * LineStyle look up a host plan, a filled-region type and line styles, while dimension counts and
 * warnings accumulate on cx.Res.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace NorviNix;

// Produce los planos a partir del manifiesto que emite seldezo-sheets.cjs.
// No decide nada: recibe planos con su figura ya calculada y solo edita modelo.
public static partial class Views
{
    // ---- cotas ----

    static void ContraWidths(Ctx cx, View v, double zt, double x0, double y0, double x1, double y1)
    {
        Document doc = cx.Doc;
        // Only framing instances whose location is a straight line at least 3.280839895013123 long
        // are kept, so curved members and short pieces get no width dimension.
        var ws = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().ToList()
            .Where(w => w.Location is LocationCurve lc && lc.Curve is Line ln &&
                ln.Length >= 3.280839895013123);
        var f = new Frame(v);
        foreach (var w in ws)
        {
            Line ln = (Line)((LocationCurve)w.Location).Curve;
            // The direction is flattened to plan, so a vertical member has no horizontal length
            // and is skipped by the next check.
            var d = new XYZ(ln.Direction.X, ln.Direction.Y, 0);
            if (d.GetLength() < 1e-6) continue;
            d = d.Normalize();
            // n is d turned 90° counterclockwise in plan, so it runs across the member; for
            // d=(1,0,0), n=(0,1,0).
            var n = new XYZ(-d.Y, d.X, 0);
            var refs = SizeRefs(w, n, f);
            if (refs == null) continue;
            // The dimension line sits over the plan midpoint at height zt and runs 2 to each side
            // along n, 4 long in all.
            var c = ln.Evaluate(0.5, true);
            var p = new XYZ(c.X, c.Y, zt);
            const double half = 2.0;
            // A failure on one member is swallowed so the remaining members are still dimensioned.
            try
            {
                var ra = new ReferenceArray();
                ra.Append(refs.Value.Item1); ra.Append(refs.Value.Item2);
                var l = Line.CreateBound(p - n * half, p + n * half);
                // Uses cx.Dim when it is set, otherwise the default type, and counts only a
                // non-null result.
                var dim = cx.Dim != null ? doc.Create.NewDimension(v, l, ra, cx.Dim)
                                         : doc.Create.NewDimension(v, l, ra);
                if (dim != null) cx.Res.Dims++;
            }
            catch { }
        }
    }

    // Las dos caras de un elemento perpendiculares a `axis`: si la instancia tiene referencias
    // de borde, se usan; si no, se escoge por geometría la cara plana.
    static (Reference, Reference)? SizeRefs(Element e, XYZ axis, Frame f)
    {
        // The family path takes the first transform basis within about 18° of axis (|dot| ≥ 0.95)
        // whose low and high reference lists both have an entry; otherwise it falls through to
        // geometry.
        if (e is FamilyInstance fi)
        {
            Transform t0 = fi.GetTransform();
            foreach (var (u, lo, hi) in new[] {
                (t0.BasisX, FamilyInstanceReferenceType.Left, FamilyInstanceReferenceType.Right),
                (t0.BasisY, FamilyInstanceReferenceType.Front, FamilyInstanceReferenceType.Back),
                (t0.BasisZ, FamilyInstanceReferenceType.Bottom, FamilyInstanceReferenceType.Top) })
                if (Math.Abs(u.DotProduct(axis)) >= 0.95)
                {
                    Reference a = fi.GetReferences(lo).FirstOrDefault();
                    Reference b = fi.GetReferences(hi).FirstOrDefault();
                    if (a != null && b != null) return (a, b);
                }
        }
        // ComputeReferences makes the faces carry references that a dimension can use.
        var opt = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
        PlanarFace loFace = null, hiFace = null;
        // dlo and dhi hold the smallest and largest position along axis among planar faces whose
        // normal is parallel or antiparallel to axis (|dot| > 0.999).
        double dlo = double.MaxValue, dhi = double.MinValue;
        void Scan(GeometryElement ge, Transform tr)
        {
            foreach (GeometryObject g in ge)
            {
                if (g is Solid so && so.Faces.Size > 0)
                    foreach (Face o in so.Faces)
                    {
                        if (o is not PlanarFace pf || pf.Reference == null) continue;
                        if (Math.Abs(tr.OfVector(pf.FaceNormal).DotProduct(axis)) <= 0.999) continue;
                        // k is the face origin projected on axis after the accumulated transform;
                        // faces at k=0.1 and k=1.1 become lo and hi, 1.0 apart.
                        double k = tr.OfPoint(pf.Origin).DotProduct(axis);
                        if (k < dlo) { dlo = k; loFace = pf; }
                        if (k > dhi) { dhi = k; hiFace = pf; }
                    }
                // Nested instances are scanned with the composed transform, so their faces are
                // measured in the same coordinates as the rest.
                if (g is GeometryInstance gi) Scan(gi.GetSymbolGeometry(), tr.Multiply(gi.Transform));
            }
        }
        // A geometry error leaves no faces chosen, so the method returns null.
        try { Scan(e.get_Geometry(opt), Transform.Identity); } catch { }
        // The 0.01 gap also rejects the case where a single face was both lowest and highest.
        return (loFace != null && hiFace != null && dhi - dlo > 0.01)
            ? (loFace.Reference, hiFace.Reference) : null;
    }

    // ---- vistas del manifiesto ----

    // Pilar: alzado y corte de planta
    static List<View> Column(Ctx cx, ViewItem it)
    {
        Document doc = cx.Doc;
        var vs = new List<View>();
        XYZ c = Pt(it.O);
        XYZ ax = new XYZ(it.Ax[0], it.Ax[1], 0).Normalize();
        double w = it.B / FT, h = it.H / FT, L = it.L / FT;
        double hz = 1.2; // cara frontal respecto al eje del pilar
        var host = doc.GetElement(it.Uids.First());
        // armaduras del pilar
        var rbs = RebarsOf(doc, it.Uids.Take(1));
        // The elevation crop spans back to each side, from 1.2 below the base to 2.2 above length
        // L; for w=1 and L=10 this gives back=1.7 and a range of −1.2 to 12.2.
        double back = w / 2 + hz, lo = -1.2, hi = L + 2.2;
        // FitScale gets a starting value of 20, the crop size with margins, and 35% of the sheet
        // width by 92% of its height.
        int s = FitScale(20, 2 * back + 0.4, hi - lo, cx.SheetW * 0.35, cx.SheetH * 0.92);
        var vcol = Section(cx, "Seldezo " + it.Tag + " Alzado", c, ax, XYZ.BasisZ,
                          back, lo, hi, h / 2 + 0.3, s);
        Title(vcol, T("col") + " " + it.Tag + " · " + T("elev"));
        Style(doc, vcol, it.Tag, Look.Elev, false, null);
        ColumnElevation(cx, vcol, host, rbs);
        // Grids run from the bottom of the crop to 0.9 below its top.
        GridsUp(cx, vcol, c.Z + lo, c.Z + hi - 0.9);
        vs.Add(vcol);
        // planta de corte
        ViewPlan pp = PlanAt(doc, c.Z + L / 2);
        if (pp != null)
        {
            XYZ axv = XYZ.BasisZ.CrossProduct(ax);
            double m = 0.9;
            // p0 and p1 are opposite corners of a box centred on c, extending a margin of m=0.9
            // past half of w along ax and half of h along axv.
            XYZ p0 = c - ax * (w / 2 + m) - axv * (h / 2 + m);
            XYZ p1 = c + ax * (w / 2 + m) + axv * (h / 2 + m);
            var vcut = Callout(cx, pp, "Seldezo " + it.Tag + " Corte", p0, p1,
                                FitScale(10, w + 2 * m + 0.6, h + 2 * m, cx.SheetW * 0.30, cx.SheetH * 0.45));
            Title(vcut, T("col") + " (" + it.Tag + ")");
            Style(doc, vcut, it.Tag, Look.Cut, false, null);
            ThinRange(vcut, c.Z + L / 2, 0.35);
            SectionStyle(cx, vcut, host, it.Tag, it.Cover, false);
            vs.Add(vcut);
        }
        else cx.Res.Warnings.Add(it.Tag + ": no hay vista de planta del nivel para la sección.");
        return vs;
    }

    // cota vertical encadenada en x sobre las líneas de detalle dadas
    static Dimension ChainV(Ctx cx, View v, Frame f, List<(double p, DetailCurve e)> refs, double x, IList<string> above = null)
    {
        // Null detail lines are dropped and the rest are sorted by position.
        var clean = refs.Where(r => r.e != null).OrderBy(r => r.p).ToList();
        var uniq = new List<(double p, DetailCurve e)>();
        // A position within 5*MM of the last kept one is dropped and the first is kept, so nearly
        // coincident lines do not produce tiny segments.
        foreach (var r in clean) if (uniq.Count == 0 || r.p - uniq[uniq.Count - 1].p > 5 * MM) uniq.Add(r);
        // A dimension needs at least two references, so fewer give null.
        if (uniq.Count < 2) return null;
        var ra = new ReferenceArray();
        foreach (var r in uniq) ra.Append(r.e.GeometryCurve.Reference);
        try
        {
            // The dimension line runs at x from 1 below the first kept position to 1 above the
            // last.
            Line l = Line.CreateBound(f.W(x, uniq[0].p - 1), f.W(x, uniq[uniq.Count - 1].p + 1));
            Dimension d = cx.Dim != null ? cx.Doc.Create.NewDimension(v, l, ra, cx.Dim)
                                        : cx.Doc.Create.NewDimension(v, l, ra);
            if (d == null) { return null; } cx.Res.Dims++;
            if (above != null)
            {
                // For several segments, above[i] goes to segment i; extra entries are ignored, and
                // missing or empty ones leave the segment as it is. The below text is set only
                // when the split yields a non-empty part.
                if (d.NumberOfSegments > 1)
                {
                    int si = 0;
                    foreach (DimensionSegment seg in d.Segments)
                    {
                        if (si < above.Count && !string.IsNullOrEmpty(above[si]))
                        {
                            (string ab1, string ab2) = SplitAboveBelow(above[si]);
                            seg.Above = ab1; if (ab2 != "") seg.Below = ab2;
                        }
                        si++;
                    }
                }
                else if (above.Count > 0 && !string.IsNullOrEmpty(above[0]))
                {
                    (string one, string two) = SplitAboveBelow(above[0]);
                    d.Above = one; if (two != "") d.Below = two;
                }
            }
            return d;
        }
        catch (Exception e) { cx.Res.Warnings.Add("Cota en " + v.Name + ": " + e.Message); return null; }
    }

    // ---- soporte ----

    // la más alta cuyo nivel quede a la altura del corte (o debajo). De las que están
    // a la misma cota gana la planta estructural.
    static ViewPlan PlanAt(Document doc, double z) =>
        (from ViewPlan pv in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan))
         where !pv.IsTemplate && pv.GenLevel != null && !pv.IsCallout()
            && !(pv.Name ?? "").StartsWith("Seldezo")
            && (pv.ViewType == ViewType.EngineeringPlan || pv.ViewType == ViewType.FloorPlan)
            && pv.GenLevel.Elevation <= z + 0.1
         orderby pv.GenLevel.Elevation descending,
                 pv.ViewType == ViewType.EngineeringPlan ? 0 : 1
         select pv).ToList().FirstOrDefault();

    /// <summary>
    /// A view counts as a callout when its parent-view-name parameter holds a non-empty string; a
    /// missing parameter means it is not one.
    /// </summary>
    static bool IsCallout(this View v)
    {
        string o = v.get_Parameter(BuiltInParameter.SECTION_PARENT_VIEW_NAME)?.AsString();
        return o != null && o.Length > 0;
    }

    // ---- viga: alzado + un corte por sección ----

    static List<View> Beam(Ctx cx, ViewItem it)
    {
        Document doc = cx.Doc;
        var vs = new List<View>();
        XYZ a = Pt(it.A), b = Pt(it.E);
        // Eje horizontal de la viga
        XYZ d = new XYZ(b.X - a.X, b.Y - a.Y, 0);
        // span is the plan length from a to b, and d is the unit horizontal direction along the
        // beam.
        double span = d.GetLength(); d = d.Normalize();
        double w = it.W / FT, dp = it.D / FT, hz = 1.0;
        var els = it.Uids.Select(u => doc.GetElement(u)).Where(x => x != null).ToList();
        var any = els.First();
        // armaduras del tramo
        var rbs = RebarsOf(doc, it.Uids);
        // The origin is the plan midpoint at the higher end's elevation; up, the height
        // difference, deepens the crop so a sloped beam still fits.
        XYZ o = new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, Math.Max(a.Z, b.Z));
        double up = Math.Abs(a.Z - b.Z);
        double back = span / 2 + hz, hi = 0.6, lo = -dp - up - 0.6;
        // This first set of extents is used only to choose the scale s.
        int s = FitScale(50, 2 * back + 1, hi - lo + 3.5,
                         cx.SheetW * .95, cx.SheetH * .45);
        double mm = s * MM;
        // The extents are then redone in multiples of s*MM, so margins keep a fixed size on paper;
        // for example, back adds 0.2*40 = 8 of those units beyond span/2 + 0.9.
        hi = 31 * mm; lo = -dp - up - 30 * mm; back = span / 2 + 0.9 + 0.2 * 40 * mm;
        var vel = Section(cx, "Seldezo " + it.Tag + " Alzado", o, d, XYZ.BasisZ,
                          back, lo, hi, w / 2 + 0.1, s);
        // Tags from the item win when present; otherwise the single item tag is used.
        var webs = new List<string>(); if (it.Tags == null || it.Tags.Count <= 0) webs = new List<string> { it.Tag }; else webs = it.Tags;
        Title(vel, (it.Title ?? T("beam") + " " + it.Tag).ToUpperInvariant());
        Style(doc, vel, it.Tag, Look.Elev, false, webs);
        Hide(vel, BuiltInCategory.OST_Levels);
        // nombres de los cortes
        var segs = new List<string>();
        // Cut names are built up front so that BeamElevation, which runs after all cuts exist,
        // receives them in station order.
        for (int i = 0; i < it.Stations.Count; i++) segs.Add("Seldezo " + it.Tag + " Corte " + Letter(it, i));
        vs.Add(vel);
        // nrm is the horizontal perpendicular to the beam; for d=(1,0,0) it is (0,1,0).
        XYZ nrm = XYZ.BasisZ.CrossProduct(d);
        var cuts = new List<View>();
        for (int i = 0; i < it.Stations.Count; i++)
        {
            XYZ p = Pt(it.Stations[i]);
            string L = Letter(it, i);
            // ventana de corte: algo sobre la cara superior y bajo la inferior de la viga,
            // con margen a los lados.
            double halfW = w / 2 + 0.45, y0 = -dp - 0.30, y1 = 0.35, depth = 0.04;
            int cs = FitScale(10, w + 1.6 + 0.6, dp + 1.6, cx.SheetW * 0.22, cx.SheetH * 0.45);
            var sc = Section(cx, segs[i], p, nrm, XYZ.BasisZ,
                             halfW, y0, y1, depth, cs);
            // mark is the span element whose centre lies nearest to the station.
            Element mark = els.OrderBy(x => Dist(p, Pt(Center(x)))).First();
            // Tag precedence: a non-empty CutTags[i], then the element's Marca value, then the
            // item tag.
            string tag = it.CutTags != null && i < it.CutTags.Count && !string.IsNullOrEmpty(it.CutTags[i]) ? it.CutTags[i] : Params.Get(mark, Params.Marca)?.AsString() ?? it.Tag;
            Title(sc, tag + " · " + T("cut") + " " + L + "-" + L + "'");
            Style(doc, sc, it.Tag, Look.Cut, false, webs);
            SectionStyle(cx, sc, mark, T("cut") + " " + L + "-" + L + "'", it.Cover, true);
            cuts.Add(sc);
        }
        // alzado completo de la viga
        BeamElevation(cx, vel, it, els, rbs, segs);
        vs.AddRange(cuts);
        return vs;
    }

    // Letra-imagen de la figura i: la que venga en it.Letters o, si no, la i-ésima (A, B, C…)
    static string Letter(ViewItem it, int i) =>
        it.Letters != null && i < it.Letters.Count && !string.IsNullOrEmpty(it.Letters[i])
            ? it.Letters[i] : ((char)('A' + i)).ToString();

    // Marca de corte: trazo grueso, flecha rellena y letra.
    static void CutMark(Ctx cx, View v, Frame f, double x, double ya, double yb, string letter)
    {
        // Every offset in the mark is a multiple of f.K.
        double k = f.K;
        var wide = LineStyle(cx.Doc, "Wide Lines", "Líneas anchas", "Ancha");
        DLine(cx, v, f.W(x, ya), f.W(x, yb), wide);
        // A horizontal tail runs from x to x+6k at yb. The arrowhead is a triangle from 6k to a
        // tip at 8.5k, 2.2k tall.
        DLine(cx, v, f.W(x, yb), f.W(x + 6 * k, yb), null);
        // Filled-region errors are swallowed so the letter is still placed.
        try
        {
            ElementId fr = SolidRegion(cx.Doc);
            if (fr != ElementId.InvalidElementId)
            {
                var loop = new CurveLoop();
                var tri = new[] { f.W(x + 6 * k, yb + 1.1 * k), f.W(x + 8.5 * k, yb),
                                  f.W(x + 6 * k, yb - 1.1 * k) };
                for (int i = 0; i < 3; i++) loop.Append(Line.CreateBound(tri[i], tri[(i + 1) % 3]));
                FilledRegion.Create(cx.Doc, fr, v.Id, new List<CurveLoop> { loop });
            }
        }
        catch { }
        // The letter is centred 1.2k to the left of the stroke and sits on yb.
        Note(cx, v, f.W(x - 1.2 * k, yb), letter, HorizontalTextAlignment.Center,
             VerticalTextAlignment.Bottom, cx.Mark);
    }

    // Tipo de relleno sólido
    static ElementId SolidRegion(Document doc)
    {
        var types = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
            .Cast<FilledRegionType>().ToList();
        // An existing "Seldezo Sólido" type is reused, so repeated calls create it only once.
        var mine = types.FirstOrDefault(x => x.Name == "Seldezo Sólido");
        if (mine != null) return mine.Id;
        // The first filled-region type in the document is duplicated. With no types at all the id
        // is invalid and CutMark draws no arrowhead.
        var b = types.FirstOrDefault();
        if (b == null) return ElementId.InvalidElementId;
        mine = (FilledRegionType)b.Duplicate("Seldezo Sólido");
        // Only a valid id from Solid becomes the black foreground pattern; the background pattern
        // is always cleared.
        ElementId solid = Solid(doc);
        if (solid != ElementId.InvalidElementId)
        { mine.ForegroundPatternId = solid; mine.ForegroundPatternColor = new Autodesk.Revit.DB.Color(0, 0, 0); }
        mine.BackgroundPatternId = ElementId.InvalidElementId;
        return mine.Id;
    }

    // Subcategorías de estilo de línea del documento (las del dibujo normalizado)
    static GraphicsStyle LineStyle(Document doc, params string[] names)
    {
        var lines = doc.Settings.Categories[BuiltInCategory.OST_Lines];
        // Names are tried in order, and the first name that a subcategory contains
        // (case-insensitive) wins, so earlier names take priority.
        foreach (string n in names)
            foreach (Category sub in lines.SubCategories)
                if (sub.Name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                    return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
        return null; // sin coincidencia: queda el estilo por defecto
    }

    /// <summary>
    /// Creates a detail line and applies gs only when it is non-null. Any failure returns null,
    /// which ChainV drops.
    /// </summary>
    static DetailCurve DLine(Ctx cx, View v, XYZ p, XYZ q, GraphicsStyle gs)
    {
        try
        {
        DetailCurve dc = cx.Doc.Create.NewDetailCurve(v, Line.CreateBound(p, q));
        if (gs != null) dc.LineStyle = gs;
        return dc;
        } catch { return null; }
    }
}
