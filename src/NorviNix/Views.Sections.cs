/*
 * Annotates detail views of a structural host element. SectionStyle places block notes, the mark,
 * two size dimensions and unhides the host's rebars, and SlabBreaks draws zigzag break symbols on
 * thin floors that reach the crop edge. FootingNotes adds a filled strip under a footing plus two
 * leader notes, using a region type that PlantillaType finds or creates. Annotate groups the
 * rebars visible in a view, picks one anchor point per group through Anchor, and stacks the label
 * heads in a spaced column beside the host. Each label first tries a Revit tag through TryTag and
 * falls back to a text note. Box supplies the clipped rectangle behind every placement, and all
 * offsets are multiples of f.K.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace NorviNix;

public static partial class Views
{
    /// <summary>
    /// Corte constructivo: notas del bloque, marca, cotas y refuerzo visible.
    /// Junto al recorte, las notas bajan por debajo de las quiebres de losa.
    /// </summary>
    private static void SectionStyle(Ctx cx, View v, Element host, string mark, double cover, bool besideCrop = false)
    {
        var f = new Frame(v);
        var hb = Box(f, host);
        double k = f.K;
        
        var blk = BlockLines(host, cover);

        // Notes start at the host's top edge. Beside the crop they move 3·k below the lowest
        // qualifying slab so they don't overlap the break symbols.
        double notesY = hb.Y1;
        if (besideCrop)
        {
            // SlabBreaks returns double.MaxValue when no slab qualifies or the collector fails, so
            // the test below then leaves notesY unchanged.
            double breakY = SlabBreaks(cx, v, f, hb);
            if (breakY < hb.Y1)
                notesY = breakY - 3 * k;
        }

        // Block lines joined with "\r" become separate lines of one note, placed 5·k to the right
        // of the host.
        if (blk.Count > 0)
            Note(cx, v, f.W(hb.X1 + 5 * k, notesY), string.Join("\r", blk),
                 HorizontalTextAlignment.Left, VerticalTextAlignment.Top);

        // The mark is centred horizontally and sits 4·k below the host's bottom edge.
        Note(cx, v, f.W((hb.X0 + hb.X1) / 2, hb.Y0 - 4 * k), mark,
             HorizontalTextAlignment.Center, VerticalTextAlignment.Top, cx.Mark);
             
        // The horizontal dimension goes above the host; the vertical one goes to its left, since
        // DimSize offsets vertical spans from b.X0.
        DimSize(cx, v, host, horizontal: true, off: 8, top: true);
        DimSize(cx, v, host, horizontal: false, off: 8);

        // Failures are swallowed per bar, so one bar that can't be unobscured doesn't stop the
        // rest.
        foreach (var rb in Extract.SeldezoRebars(host))
            { try { rb.SetUnobscuredInView(v, true); } catch { } }
    }

    private static double SlabBreaks(Ctx cx, View v, Frame f, (double X0, double X1, double Y0, double Y1) hb)
    {
        double k = f.K;
        double minY = double.MaxValue;
        List<Element> breakable;
        // Only floors visible in this view are considered. A failing collector means no breaks,
        // signalled by double.MaxValue.
        try { breakable = new FilteredElementCollector(cx.Doc, v.Id)
            .OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().ToList();
        } catch { return minY; }

        var line = SeldezoLine(cx.Doc, "Seldezo rotura", 1, new Color(0, 0, 0));

        foreach (var e in breakable)
        {
            (double X0, double X1, double Y0, double Y1) b;
            // A floor whose box can't be computed, for example one without a bounding box, is
            // skipped.
            try { b = Box(f, e); } catch { continue; }
            
            // Keeps only floors whose vertical range overlaps the host's, with a 0.01 tolerance.
            if (b.Y1 < hb.Y0 - 0.01 || b.Y0 > hb.Y1 + 0.01) continue;
            // Floors deeper than 3.0 in frame Y get no break symbol.
            if (b.Y1 - b.Y0 > 3.0) continue;

            // minY records the slab bottom even when neither side below reaches the crop edge.
            minY = Math.Min(minY, b.Y0);

            double cy = (b.Y0 + b.Y1) / 2;
            // The zigzag amplitude is capped at 2.2·k or 35% of the slab depth. With depth 1.0 and
            // k 0.5 that gives min(1.1, 0.35) = 0.35. The line also overshoots the slab by 2·k at
            // the top and bottom.
            double amp = Math.Min(2.2 * k, (b.Y1 - b.Y0) * 0.35);
            double over = 2 * k;

            foreach (int step in new[] { -1, 1 })
            {
                // La quiebre sólo se dibuja donde la losa llega al borde del recorte.
                if (step < 0 && b.X0 > f.X0 + 0.02) continue;
                if (step > 0 && b.X1 < f.X1 - 0.02) continue;

                // The break sits 0.6·k inside the crop edge on whichever side the slab reaches.
                double x = step < 0 ? f.X0 + 0.6 * k : f.X1 - 0.6 * k;
                (double, double)[] pts =
                {
                    (x, b.Y1 + over),   (x, cy + amp),
                    (x + 0.7 * amp, cy + 0.25 * amp), (x - 0.7 * amp, cy - 0.25 * amp),
                    (x, cy - amp),      (x, b.Y0 - over),
                };
                
                // Joins consecutive points: down from above the slab, a jog right then left
                // through the centre, and down past the bottom, giving five segments.
                for (int j = 0; j + 1 < pts.Length; j++)
                    DLine(cx, v, f.W(pts[j].Item1, pts[j].Item2), f.W(pts[j + 1].Item1, pts[j + 1].Item2), line);
            }
        }
        return minY;
    }

    /// <summary>Planta del fondo: plantilla (región rellena) y notas.</summary>
    private static void FootingNotes(Ctx cx, View v, Element host, double fc)
    {
        var doc = cx.Doc;
        var f = new Frame(v);
        var b = Box(f, host);
        double k = f.K;

        // Any failure while building the strip becomes a warning, and the fc note below is still
        // placed.
        try
        {
            var type = PlantillaType(doc);
            if (type != ElementId.InvalidElementId)
            {
                var pad = 5 / FT; // 5 cm
                var loop = new CurveLoop();
                // The rectangle overhangs the host by pad on both sides and hangs pad below the
                // host's bottom edge.
                var c = new[] {
                    f.W(b.X0 - pad, b.Y0), f.W(b.X1 + pad, b.Y0),
                    f.W(b.X1 + pad, b.Y0 - pad), f.W(b.X0 - pad, b.Y0 - pad)
                };
                // The modulo closes the loop from the fourth corner back to the first.
                for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
                FilledRegion.Create(doc, type, v.Id, new List<CurveLoop> { loop });
                var t = Note(cx, v, f.W(b.X0 + 10 * k, b.Y0 - pad - 24 * k), T("template"),
                             HorizontalTextAlignment.Left, VerticalTextAlignment.Middle);
                // Note can return null. The leader ends halfway down the strip.
                if (t != null) t.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R).End = f.W(b.X0 + 6 * k, b.Y0 - pad / 2);
            }
        }
        catch (Exception e) { cx.Res.Warnings.Add($"Plantilla en {v.Name}: {e.Message}"); }

        // fc is printed with no decimals, for example 250.4 becomes "f'c=250". The leader ends 3·k
        // inside the host's top-right corner.
        var tf = Note(cx, v, f.W(b.X1 + 10 * k, b.Y1 + 8 * k),
                      $"{T("foot")}\r(f'c={fc:0} kg/cm²)",
                      HorizontalTextAlignment.Left, VerticalTextAlignment.Middle);
        if (tf != null) { try { tf.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R).End = f.W(b.X1 - 3 * k, b.Y1 - 3 * k); } catch { } }
    }

    /// <summary>
    /// Returns the region type named "Seldezo Plantilla". If it is absent, the first existing
    /// filled region type is duplicated under that name. It returns InvalidElementId only when the
    /// document has no filled region types at all.
    /// </summary>
    private static ElementId PlantillaType(Document doc)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        var t = all.FirstOrDefault(x => x.Name == "Seldezo Plantilla");
        if (t != null) return t.Id;
        var basic = all.FirstOrDefault();
        if (basic == null) return ElementId.InvalidElementId;
        t = basic.Duplicate("Seldezo Plantilla") as FilledRegionType;
        // Looks for a non-solid drafting pattern. The ordering key is 0 for names containing
        // "Diagonal" and 1 otherwise, so those come first.
        var pattern = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .Where(p => p.GetFillPattern().Target == FillPatternTarget.Drafting && !p.GetFillPattern().IsSolidFill)
            .OrderBy(p => p.Name.IndexOf("Diagonal", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
            .FirstOrDefault();
        if (pattern != null)
        {
            t.ForegroundPatternId = pattern.Id;
            t.ForegroundPatternColor = new Color(110, 110, 110);
        }
        // Clears the background pattern so only the grey foreground hatch shows.
        t.BackgroundPatternId = ElementId.InvalidElementId;
        try { t.IsMasking = false; } catch { }
        return t.Id;
    }

    private static void Title(View v, string title)
    {
        TrySet(v, BuiltInParameter.VIEW_DESCRIPTION, title);
    }

    /// <summary>
    /// Hosts are looked up by unique id and missing ones are skipped, so the list can mix rebars
    /// from several hosts or be empty.
    /// </summary>
    private static List<Rebar> RebarsOf(Document doc, IEnumerable<string> uids)
    {
        var found = new List<Rebar>();
        foreach (var uid in uids)
        {
            var host = doc.GetElement(uid);
            if (host == null) continue;
            found.AddRange(Extract.SeldezoRebars(host));
        }
        return found;
    }

    /// <summary>
    /// Takes all eight corners of the model bounding box through f.L and keeps their X and Y
    /// extremes. The result is then clamped to the frame's X0..X1 and Y0..Y1 range.
    /// </summary>
    private static (double X0, double X1, double Y0, double Y1) Box(Frame f, Element e)
    {
        var bb = e.get_BoundingBox(null);
        double a0 = double.MaxValue, a1 = double.MinValue, b0 = a0, b1 = a1;
        foreach (double x in new[] { bb.Min.X, bb.Max.X })
            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                {
                    var p = f.L(new XYZ(x, y, z));
                    a0 = Math.Min(a0, p.X); a1 = Math.Max(a1, p.X);
                    b0 = Math.Min(b0, p.Y); b1 = Math.Max(b1, p.Y);
                }
        return (Math.Max(a0, f.X0), Math.Min(a1, f.X1), Math.Max(b0, f.Y0), Math.Min(b1, f.Y1));
    }

    /// <summary>
    /// Returns the sampled centreline point that lies furthest toward side (+1 right, −1 left)
    /// inside the frame, or null if no sample lies inside.
    /// </summary>
    private static XYZ Anchor(Frame f, Rebar rb, int side)
    {
        XYZ best = null;
        double bestScore = double.MinValue;
        double midY = (f.Y0 + f.Y1) / 2;
        const double tol = 0.01;

        // Probes the first, middle and last bar positions. The set removes duplicates, so a
        // single-position bar is probed only at 0.
        var probes = new SortedSet<int> { 0, Math.Max(0, rb.NumberOfBarPositions - 1), rb.NumberOfBarPositions / 2 };
        foreach (int p in probes)
        {
            if (!rb.DoesBarExistAtPosition(p)) continue;
            IList<Curve> cs;
            try { cs = rb.GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, p); }
            catch { continue; }
            foreach (var crv in cs)
            {
                var samples = new List<XYZ>();
                
                if (crv is Line ln)
                {
                    var A = f.L(ln.GetEndPoint(0));
                    var B = f.L(ln.GetEndPoint(1));
                    // In plan the whole straight segment counts: both ends and the midpoint.
                    if (f.Plan) 
                    {
                        samples.Add(A); samples.Add(B);
                        samples.Add((A + B) / 2); // Añadimos el punto medio exacto de la barra recta
                    }
                    else
                    {
                        double t0 = 0, t1 = 1;
                        double dz = B.Z - A.Z;
                        // A segment with constant depth is kept whole only if that depth lies
                        // inside Z0..Z1 within tol.
                        if (Math.Abs(dz) < 1e-9) { if (A.Z < f.Z0 - tol || A.Z > f.Z1 + tol) continue; }
                        else
                        {
                            // Clips the segment to the frame's Z0..Z1 depth. With A.Z=0, B.Z=10,
                            // Z0=2 and Z1=4, ta=0.2 and tb=0.4, so the samples fall at 20%, 30%
                            // and 40% along the bar.
                            double ta = (f.Z0 - A.Z) / dz, tb = (f.Z1 - A.Z) / dz;
                            t0 = Math.Max(0, Math.Min(ta, tb));
                            t1 = Math.Min(1, Math.Max(ta, tb));
                            if (t0 > t1) continue;
                        }
                        var pA = A + (B - A) * t0;
                        var pB = A + (B - A) * t1;
                        samples.Add(pA); samples.Add(pB);
                        samples.Add((pA + pB) / 2);
                    }
                }
                else
                {
                    // Other curves are sampled at 13 evenly spaced normalized parameters. In
                    // sections, only samples inside the depth band are kept.
                    int segs = 12;
                    for (int i = 0; i <= segs; i++)
                    {
                        var p3 = f.L(crv.Evaluate(i / (double)segs, true));
                        if (f.Plan || (p3.Z >= f.Z0 - tol && p3.Z <= f.Z1 + tol))
                            samples.Add(p3);
                    }
                }
                
                foreach (var q in samples)
                {
                    if (q.X < f.X0 || q.X > f.X1 || q.Y < f.Y0 || q.Y > f.Y1) continue;
                    // The main score is the position along X. The 0.02 weight on distance from
                    // mid-height only breaks near-ties in favour of central points.
                    double score = side * q.X - 0.02 * Math.Abs(q.Y - midY);
                    if (score > bestScore) { bestScore = score; best = q; }
                }
            }
        }
        return best; 
    }

    private static string Shop(string rot)
    {
        var r = rot.Trim();
        // Reformats only when Rot is "mx"; otherwise it returns the trimmed text.
        if (Rot != "mx") return r;
        var m = System.Text.RegularExpressions.Regex.Match(r, @"^#(\d+)\s*@\s*([\d.]+)\s*(.*)$");
        // "#4 @ 20 sup" becomes "1#4@20cm SUP".
        if (m.Success)
            return $"1#{m.Groups[1].Value}@{m.Groups[2].Value}cm" + (m.Groups[3].Value.Length > 0 ? " " + m.Groups[3].Value.ToUpperInvariant() : "");
        m = System.Text.RegularExpressions.Regex.Match(r, @"^(E|Gr|GR)#(\d+)\s*@\s*([\d.]+)$");
        // "Gr#3@15" becomes "GR#3@15cm".
        if (m.Success) return $"{m.Groups[1].Value.ToUpperInvariant()}#{m.Groups[2].Value}@{m.Groups[3].Value}cm";
        m = System.Text.RegularExpressions.Regex.Match(r, @"^E#(\d+)\+(\d+)Gr#(\d+)@([\d.]+)$");
        // "E#3+2Gr#3@15" becomes "E+2GR#3@15cm", but only when both bar numbers match.
        if (m.Success && m.Groups[1].Value == m.Groups[3].Value)
            return $"E+{m.Groups[2].Value}GR#{m.Groups[1].Value}@{m.Groups[4].Value}cm";
        return r;
    }

    private static string MarkOf(Rebar rb)
    {
        // A missing parameter gives "". With a "· " separator, the mark is whatever follows it,
        // for example "Seldezo · V1-L" gives "V1-L".
        var full = rb.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        int k = full.IndexOf("· ", StringComparison.Ordinal);
        return k < 0 ? full.Replace("Seldezo", "").Trim() : full.Substring(k + 2).Trim();
    }

    /// <summary>Etiqueta con leader a la barra representativa (la más extrema en X que cruce el corte).</summary>
    private static void Annotate(Ctx cx, View v, List<Rebar> all, (double X0, double X1, double Y0, double Y1) host, int side = 1)
    {
        var doc = cx.Doc;
        // Only rebars that the view collector returns are labelled, and they are unobscured before
        // the early return.
        var vis = new HashSet<ElementId>(new FilteredElementCollector(doc, v.Id).OfClass(typeof(Rebar)).ToElementIds());
        var rebars = all.Where(r => vis.Contains(r.Id)).ToList();
        foreach (var rb in rebars) { try { rb.SetUnobscuredInView(v, true); } catch { } }
        if (rebars.Count == 0) return;

        var f = new Frame(v);

        var groups = new Dictionary<string, (List<Rebar> bars, int count, string block, string rot)>();
        foreach (var rb in rebars)
        {
            var rot = Params.Get(rb, Params.Rotulo)?.AsString() ?? "";
            // Groups by mark and label together, so the same mark with different labels gets
            // separate labels.
            var key = $"{MarkOf(rb)}|{rot}";
            var block = doc.GetElement(rb.GetTypeId())?.Name ?? "";
            // The block name comes from the first bar in each group.
            if (!groups.TryGetValue(key, out var current)) current = (new List<Rebar>(), 0, block, rot);
            current.bars.Add(rb);
            current.count += rb.Quantity;
            // The value tuple is a copy, so it must be written back for the summed count to
            // persist; the bars list is shared by reference.
            groups[key] = current;
        }

        var anchors = new List<(XYZ p, string txt, Rebar rb)>();
        // The "Gr" check is case-sensitive.
        bool hasCage = groups.Values.Any(g => g.rot.Contains("Gr"));
        foreach (var (key, current) in groups)
        {
            var mark = key.Split('|')[0];
            // Con jaula, las marcas -G, -GX y -GY no llevan rótulo propio.
            if (hasCage && System.Text.RegularExpressions.Regex.IsMatch(mark, @"-G[XY]?$")) continue;
            // Without a label, the text is the summed quantity followed by the type name.
            var txt = current.rot != "" ? Shop(current.rot) : $"{current.count}{current.block}";
            var mPrim = System.Text.RegularExpressions.Regex.Match(txt, @"^(\d+)(?=[#Øφø])");
            // For "-L" marks without spacing, a smaller leading count is replaced by the group
            // total, for example "2#5" with a total of 4 becomes "4#5".
            if (mPrim.Success && mark.EndsWith("-L") && !txt.Contains("@") && current.count > int.Parse(mPrim.Groups[1].Value))
                txt = current.count + txt.Substring(mPrim.Length);
            XYZ pick = null; Rebar pickRb = null;
            foreach (var rb in current.bars)
            {
                var p = Anchor(f, rb, side);
                // Preferir la barra más extrema.
                if (p != null) { if (pick == null || side * p.X > side * pick.X) { pick = p; pickRb = rb; } }
            }
            if (pick != null) anchors.Add((pick, txt, pickRb));
        }
        if (anchors.Count == 0) return;

        double k = f.K;
        double gap = 9 * k;
        double space = 4.2 * k;
        // Heads go in one column, 9·k beyond the host on the chosen side.
        double noteX = side > 0 ? host.X1 + gap : host.X0 - gap;
        // Sorting top to bottom lets each head be spaced from the one above it.
        var arr = anchors.OrderByDescending(a => a.p.Y).ToList();
        
        var ys = new double[arr.Count];
        // Each head starts at its bar's height but is pushed down to at least space below the
        // previous head.
        for (int i = 0; i < arr.Count; i++) ys[i] = i == 0 ? arr[i].p.Y : Math.Min(arr[i].p.Y, ys[i - 1] - space);
        
        double topLimit = host.Y0 - 2 * space;
        // If the column runs lower than 2·space below the host's bottom, the whole column shifts
        // up by the difference, keeping its spacing.
        if (ys.Length > 0 && ys[ys.Length - 1] < topLimit)
        {
            double d = topLimit - ys[ys.Length - 1]; for (int i = 0; i < ys.Length; i++) ys[i] += d;
        }
        // Guarantees that every head sits at least space above the next one.
        for (int i = ys.Length - 2; i >= 0; i--) ys[i] = Math.Max(ys[i], ys[i + 1] + space);

        for (int i = 0; i < arr.Count; i++)
        {
            var a = arr[i];
            var headPos = f.W(noteX, ys[i]);
            var barEnd = f.W(a.p.X, a.p.Y);
            
            // A Revit tag is preferred. Text notes are the fallback, aligned so the text grows
            // away from the host.
            if (TryTag(cx, v, a.rb, headPos, barEnd, a.txt, left: side < 0))
            {
                cx.Res.Tags++;
                continue;
            }
            
            try
            {
                var no = new TextNoteOptions(cx.Note)
                {
                    HorizontalAlignment = side > 0 ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right,
                    VerticalAlignment = VerticalTextAlignment.Middle
                };
                TextNote.Create(doc, v.Id, headPos, a.txt, no).AddLeader(TextNoteLeaderTypes.TNLT_ARC_R).End = barEnd;
                cx.Res.Tags++;
            }
            catch (Exception e) { cx.Res.Warnings.Add($"Rótulo {a.txt} en {v.Name}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Etiqueta de Revit con leader libre a la barra. Si hay texto, se escribe antes en la barra
    /// para que la etiqueta lo muestre.
    /// </summary>
    private static bool TryTag(Ctx cx, View v, Rebar rb, XYZ head, XYZ end, string text = null, bool left = false)
    {
        // Left-side labels use the left tag type when one is set, otherwise the default. With no
        // usable type the caller falls back to a note.
        var type = left && cx.RebarTagL != ElementId.InvalidElementId ? cx.RebarTagL : cx.RebarTag;
        if (type == ElementId.InvalidElementId) return false;
        try
        {
            if (text != null) Params.SetEtiqueta(rb, text);
            // Tags the first subelement when the rebar has any, otherwise the rebar as a whole.
            var sub = rb.GetSubelements().FirstOrDefault();
            Reference spot = sub?.GetReference() ?? new Reference(rb);
            var tag = IndependentTag.Create(cx.Doc, type, v.Id, spot, true, TagOrientation.Horizontal, head);
            // A free leader end lets the leader point at the sampled bar point rather than the
            // element's default position.
            tag.LeaderEndCondition = LeaderEndCondition.Free;
            tag.SetLeaderEnd(spot, end);
            // The head is set again after the leader end changes.
            tag.TagHeadPosition = head;
            return true;
        }
        catch { return false; }
    }

    private static void DimSize(Ctx cx, View v, Element e, bool horizontal, double off = 7, bool top = false)
    {
        var f = new Frame(v);
        var axis = horizontal ? f.T.BasisX : f.T.BasisY;
        // Without a pair of size references, no dimension is made.
        var pair = SizeRefs(e, axis, f);
        if (pair == null) return;
        var b = Box(f, e);
        double k = f.K;
        // Horizontal spans sit off·k above the host (top) or below it. Vertical spans sit off·k to
        // its left. Each span runs 3·k past both ends of the host.
        Line span = horizontal
            ? (top
                ? Line.CreateBound(f.W(b.X0 - 3 * k, b.Y1 + off * k), f.W(b.X1 + 3 * k, b.Y1 + off * k))
                : Line.CreateBound(f.W(b.X0 - 3 * k, b.Y0 - off * k), f.W(b.X1 + 3 * k, b.Y0 - off * k)))
            : Line.CreateBound(f.W(b.X0 - off * k, b.Y0 - 3 * k), f.W(b.X0 - off * k, b.Y1 + 3 * k));
        try
        {
            var refs = new ReferenceArray();
            refs.Append(pair.Value.Item1); refs.Append(pair.Value.Item2);
            // Uses the context's dimension type when one is set, otherwise the document default.
            var dim = cx.Dim != null
                ? cx.Doc.Create.NewDimension(v, span, refs, cx.Dim)
                : cx.Doc.Create.NewDimension(v, span, refs);
            if (dim != null) cx.Res.Dims++;
        }
        catch (Exception ex) { cx.Res.Warnings.Add($"Cota en {v.Name}: {ex.Message}"); }
    }
}
