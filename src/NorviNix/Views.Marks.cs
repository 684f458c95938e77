/*
 * Tags beams and columns in plan views and builds a rebar summary schedule. PlanBeamTags clears
 * earlier beam-mark notes and beam tags, drops short spans that continue a longer beam with the
 * same text, and places one tag per beam in each matching plan. A per-view list of placed tags
 * lets it slide a tag along its beam when it would overlap another. PlanColumnTags resets the
 * static framing cache shared with Framing, then puts each column tag at the corner that scores
 * farthest from beams of the same height. Schedule fills bar weights before it builds a grouped
 * schedule filtered by comment.
 */
namespace NorviNix;

using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

public static partial class Views
{
    // Etiqueta independiente (Seldezo Etiqueta Trabe) por trabe, en la planta de
    // su cota y en las vistas generales que la contienen. Los tramos cortos que
    // continúan otra trabe más larga con la misma clave no se etiquetan.
    private static bool PlanBeamTags(Ctx cx, List<MarkItem> marks)
    {
        var doc = cx.Doc;
        var tagId = Families.Symbol(doc, "Seldezo Etiqueta Trabe");
        // A missing tag family returns false before anything is deleted.
        if (tagId == ElementId.InvalidElementId) return false;
        // MarkNoteType may create the note type as a side effect. Notes and tags of these types
        // are deleted so a rerun does not stack duplicates.
        var noteType = MarkNoteType(doc);
        if (noteType != ElementId.InvalidElementId)
            SafeDelete(doc, new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>()
                .Where(t => t.GetTypeId() == noteType).Select(t => t.Id).ToList());
        SafeDelete(doc, new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => t.GetTypeId() == tagId).Select(t => t.Id).ToList());
        // Parsing by name lets the code run where TagOrientation has no AnyModelDirection member.
        // In that case hasAnyDir is false and orientation falls back to horizontal or vertical.
        var hasAnyDir = Enum.TryParse("AnyModelDirection", out TagOrientation anyDir);
        int count = 0;
        var curves = marks.Select(m => (item: m, curve: (doc.GetElement(m.Uid)?.Location as LocationCurve)?.Curve))
            .Where(q => q.curve != null).ToList();

        // Tramos cortos colineales y contiguos a una trabe más larga con la misma clave.
        var skip = new HashSet<string>();
        foreach (var (item, curve) in curves)
        {
            XYZ p0 = curve.GetEndPoint(0), p1 = curve.GetEndPoint(1);
            double len = DistXY(p0, p1);
            // Only spans up to 6.6 model units long can be skipped. Longer spans are always
            // tagged.
            if (len > 6.6) continue;
            var dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).Normalize();
            foreach (var (other, otherCurve) in curves)
            {
                if (ReferenceEquals(other, item) || other.Text != item.Text) continue;
                XYZ q0 = otherCurve.GetEndPoint(0), q1 = otherCurve.GetEndPoint(1);
                // The other beam must be strictly longer, so two equal spans with the same text
                // are both kept.
                if (DistXY(q0, q1) <= len) continue;
                var otherDir = new XYZ(q1.X - q0.X, q1.Y - q0.Y, 0).Normalize();
                // The spans count as contiguous when their nearest endpoints are closer than 0.5
                // in plan. A dot product above 0.995 means parallel within about 5.7° either way.
                // The Z test compares only the start points.
                if (new[] { DistXY(p0, q0), DistXY(p0, q1), DistXY(p1, q0), DistXY(p1, q1) }.Min() < 0.5
                    && Math.Abs(dir.X * otherDir.X + dir.Y * otherDir.Y) > 0.995
                    && Math.Abs(p0.Z - q0.Z) < 1)
                {
                    // Only the shorter span is marked, so the longer beam still gets its tag.
                    skip.Add(item.Uid);
                    break;
                }
            }
        }

        var placedByView = new Dictionary<ElementId, List<(XYZ at, XYZ dir, double half)>>();
        foreach (var mark in marks)
        {
            if (skip.Contains(mark.Uid)) continue;
            var beam = doc.GetElement(mark.Uid);
            if ((beam?.Location as LocationCurve)?.Curve is not { } beamCurve) continue;
            XYZ start = beamCurve.GetEndPoint(0), end = beamCurve.GetEndPoint(1);
            var dir = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            // Spans shorter than 0.3 in plan, such as near-vertical members, get no tag.
            if (dir.GetLength() < 0.3) continue;
            dir = dir.Normalize();
            Params.SetEtiqueta(beam, mark.Text);
            // Texto legible: la dirección se orienta hacia +X.
            double ang = Math.Atan2(dir.Y, dir.X);
            // Keeps the angle in (-π/2, π/2]. For example, (-1,0) at π becomes (1,0), and (0,-1)
            // at -π/2 becomes (0,1), so text reads left to right or bottom to top.
            if (ang > Math.PI / 2 + 1e-6 || ang <= -Math.PI / 2 + 1e-6) dir = dir.Negate();
            // This is dir rotated 90° counterclockwise, so the tag sits on the left of the reading
            // direction, which is above a horizontal beam.
            var normal = new XYZ(-dir.Y, dir.X, 0);
            // Sloped beams, with ends more than 0.3 apart in height, use the lower end. Level
            // beams use the higher one.
            double z = Math.Abs(start.Z - end.Z) > 0.3 ? Math.Min(start.Z, end.Z) : Math.Max(start.Z, end.Z);
            var mid = new XYZ((start.X + end.X) / 2, (start.Y + end.Y) / 2, z);
            var views = new List<View>();
            if (PlanAt(doc, z + 0.05) is { } plan) views.Add(plan);
            foreach (var view in cx.PlanViews.Where(pv => cx.General.Contains(pv)))
            {
                // General plan views take the tag only when their level is within 1.5 of z and the
                // beam midpoint falls inside the view's Frame bounds.
                if (view.GenLevel == null || Math.Abs(view.GenLevel.Elevation - z) > 1.5) continue;
                var frame = new Frame(view);
                var local = frame.L(mid);
                if (local.X > frame.X0 && local.X < frame.X1 && local.Y > frame.Y0 && local.Y < frame.Y1) views.Add(view);
            }
            var orient = Math.Abs(dir.X) > 0.999 || Math.Abs(dir.Y) > 0.999 || !hasAnyDir
                ? (Math.Abs(dir.X) >= Math.Abs(dir.Y) ? TagOrientation.Horizontal : TagOrientation.Vertical)
                : anyDir;
            foreach (var view in views.Distinct())
            {
                // k grows with view.Scale, so offsets and label sizes stay constant on paper.
                double k = view.Scale * MM;
                double offset = mark.W / FT / 2 + 2.2 * k;
                // Estimates half the tag length from the character count, using 6 characters when
                // Text is null.
                double half = (mark.Text?.Length ?? 6) * 2.5 * 0.55 * k / 2 + 1 * k;
                double span = DistXY(start, end);
                // The list is kept per view and shared across beams, so collisions are checked
                // only among tags in the same view.
                if (!placedByView.TryGetValue(view.Id, out var placed))
                    placedByView[view.Id] = placed = new List<(XYZ at, XYZ dir, double half)>();

                // Choca con alguna etiqueta ya colocada en esta vista.
                bool Crowded(XYZ p)
                {
                    foreach (var (q, _, qHalf) in placed)
                    {
                        double dx = p.X - q.X, dy = p.Y - q.Y;
                        // Projects the offset onto this beam's direction and normal. A clash needs
                        // overlapping half-lengths along the beam and less than 3k across it.
                        if (Math.Abs(dx * dir.X + dy * dir.Y) < half + qHalf && Math.Abs(-dx * dir.Y + dy * dir.X) < 3 * k) return true;
                    }
                    return false;
                }

                var at = mid + normal * offset;
                if (Crowded(at))
                {
                    // Tries shifts of ±25% and then ±35% of the span. For a span of 20 that means
                    // 5, -5, 7 and -7. If every shift is crowded, the tag keeps its first
                    // position.
                    foreach (var shift in new[] { 0.25, -0.25, 0.35, -0.35 })
                    {
                        var alt = at + dir * (shift * span);
                        if (!Crowded(alt))
                        {
                            at = alt;
                            break;
                        }
                    }
                }
                // The position is recorded before Create, so it still blocks later tags if
                // creation fails.
                placed.Add((at, dir, half));
                try
                {
                    if (IndependentTag.Create(doc, tagId, view.Id, new Reference(beam), false, orient, at) != null) count++;
                }
                catch (Exception ex) { cx.Res.Warnings.Add($"Etiqueta {mark.Text} en {view.Name}: {ex.Message}"); }
            }
        }
        cx.Res.Tags += count;
        // Gives false when there were marks but no tag was created, for example all skipped or all
        // failed. An empty list gives true.
        return count > 0 || marks.Count == 0;
    }

    // Etiqueta de la familia indicada; si no se puede, nota de texto centrada.
    private static void TagOrNote(Ctx cx, View v, Element e, string family, XYZ at, string text, ElementId noteType)
    {
        var sym = Families.Symbol(cx.Doc, family);
        if (sym != ElementId.InvalidElementId)
        {
            try
            {
                // Etiqueta is written only when empty, and errors are ignored so tagging still
                // proceeds.
                if (string.IsNullOrEmpty(e.get_Parameter(Params.EtiquetaGuid)?.AsString())) Params.SetEtiqueta(e, text);
            }
            catch { }
            try
            {
                if (IndependentTag.Create(cx.Doc, sym, v.Id, new Reference(e), false, TagOrientation.Horizontal, at) != null)
                {
                    cx.Res.Tags++;
                    return;
                }
            }
            catch { }
        }
        // Reached when the family is missing, or when Create throws or returns null.
        Note(cx, v, at, text, HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, noteType);
    }

    // Tipo de texto de las marcas de trabe: se reutiliza el existente o se clona
    // del primero disponible, con texto de 2.5 mm y la fuente del proyecto.
    private static ElementId MarkNoteType(Document doc)
    {
        var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var d = types.FirstOrDefault(x => x.Name == "Seldezo marca de trabe");
        // If no type has this name, the first text type in the document is duplicated. A document
        // without text types yields InvalidElementId.
        if (d == null)
        {
            var first = types.FirstOrDefault();
            if (first == null) return ElementId.InvalidElementId;
            d = first.Duplicate("Seldezo marca de trabe") as TextNoteType;
        }
        // 2.5 mm divided by 304.8 mm per foot gives Revit internal feet. These settings are
        // reapplied even to an existing type.
        TrySet(d, BuiltInParameter.TEXT_SIZE, 2.5 / 304.8);
        TrySet(d, BuiltInParameter.TEXT_FONT, Font(doc));
        TrySet(d, BuiltInParameter.TEXT_BACKGROUND, 1);
        TrySet(d, BuiltInParameter.TEXT_BOX_VISIBILITY, 1);
        TrySet(d, BuiltInParameter.TEXT_WIDTH_SCALE, 1d);
        return d.Id;
    }

    // Las trabes del modelo (extremos, punto medio y cota superior), precomputadas.
    private static List<(XYZ a, XYZ b, XYZ mid, double top)> Framing(Document doc)
    {
        // The cache is reused only for the same Document instance.
        if (framing != null && ReferenceEquals(framingDoc, doc)) return framing;
        framingDoc = doc;
        framing = new List<(XYZ, XYZ, XYZ, double)>();
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType())
        {
            if (e.Location as LocationCurve is not { Curve: { } c }) continue;
            var (a, b) = (c.GetEndPoint(0), c.GetEndPoint(1));
            // top is the higher end's Z, matched against column tops.
            framing.Add((a, b, (a + b) / 2, Math.Max(a.Z, b.Z)));
        }
        return framing;
    }

    private static double DistXY(XYZ p, XYZ q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));

    private static double SegDistXY(XYZ p, XYZ a, XYZ b)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y, d2 = ex * ex + ey * ey;
        // A zero-length segment degenerates to point distance.
        if (d2 < 1e-9) return DistXY(p, a);
        // t is the clamped projection. For a=(0,0), b=(10,0), p=(15,3), t=min(1,1.5)=1, so the
        // distance is to b, √34≈5.83.
        double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * ex + (p.Y - a.Y) * ey) / d2));
        return Math.Sqrt(Math.Pow(p.X - a.X - t * ex, 2) + Math.Pow(p.Y - a.Y - t * ey, 2));
    }

    // Columnas del modelo: etiqueta independiente por columna en la planta de
    // su base, en la esquina que queda más lejos de las trabes cercanas.
    private static void PlanColumnTags(Document doc, IEnumerable<string> uids, ViewResult res)
    {
        // Clearing the cache makes Framing re-read beams for this run.
        framing = null;
        ElementId tagSym = Families.Symbol(doc, "Seldezo Etiqueta Columna");
        // Falls back to the SeldezoTag result, then the document's default column tag type.
        if (tagSym == ElementId.InvalidElementId) tagSym = SeldezoTag(doc, BuiltInCategory.OST_StructuralColumnTags);
        if (tagSym == ElementId.InvalidElementId) tagSym = doc.GetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_StructuralColumnTags));
        if (tagSym == null || tagSym == ElementId.InvalidElementId) return;
        foreach (var uid in uids.Distinct())
        {
            if (doc.GetElement(uid) is not { } col || col.get_BoundingBox(null) is not { } bb) continue;
            // The plan is looked up 0.5 above the column's bounding-box bottom.
            var plan = PlanAt(doc, bb.Min.Z + 0.5);
            if (plan == null) continue;
            // Sin duplicados al reanotar.
            if (new FilteredElementCollector(doc, plan.Id).OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>().Any(tg => tg.GetTaggedLocalElementIds().Contains(col.Id))) continue;
            try
            {
                double zTag = (bb.Min.Z + bb.Max.Z) / 2;
                // Only beams whose top is within 3 of the column top affect placement.
                var fr = Framing(doc).Where(q => Math.Abs(q.top - bb.Max.Z) < 3).ToList();
                XYZ best = null;
                double bestScore = double.MinValue;
                foreach (var (sx, sy) in new[] { (1, 1), (-1, 1), (1, -1), (-1, -1) })
                {
                    var p = new XYZ(sx > 0 ? bb.Max.X + 1.2 : bb.Min.X - 1.2,
                                    sy > 0 ? bb.Max.Y + 1.2 : bb.Min.Y - 1.2, zTag);
                    // Distances start at 9. With no nearby beams each corner scores 4 + 0.7·1.5 =
                    // 5.05, and the +X,+Y corner wins through its 0.05 bonus.
                    double dEnd = 9, dSeg = 9;
                    foreach (var q in fr) { dEnd = Math.Min(dEnd, DistXY(p, q.mid)); dSeg = Math.Min(dSeg, SegDistXY(p, q.a, q.b)); }
                    // Caps of 4 and 1.5 stop very distant beams from dominating. Beyond those
                    // distances corners tie, and the bonus decides.
                    double s = Math.Min(dEnd, 4) + 0.7 * Math.Min(dSeg, 1.5) + (sx > 0 && sy > 0 ? 0.05 : 0);
                    if (s > bestScore) { bestScore = s; best = p; }
                }
                // Creates the tag with a leader at the best corner. The count rises without
                // checking the return value.
                IndependentTag.Create(doc, tagSym, plan.Id, new Reference(col), true, TagOrientation.Horizontal, best);
                res.Tags++;
            }
            catch (Exception e) { res.Warnings.Add($"Etiqueta de columna {col.Id.Value}: {e.Message}"); }
        }
    }

    // Peso por barra de Seldezo (comentario con "Seldezo"): acero 7850 kg/m³ ×
    // sección × longitud total.
    private static void FillWeights(Document doc)
    {
        var bars = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).ToList();
        foreach (Rebar b in bars)
        {
            // The first bar without the Peso parameter ends the loop for all remaining bars.
            if (Params.Get(b, Params.Peso) == null) break;
            var comments = b.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            // Matches "Seldezo" anywhere in the comment, case-insensitively.
            if (comments.IndexOf("Seldezo", StringComparison.OrdinalIgnoreCase) < 0) continue;
            var len = b.get_Parameter(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH)?.AsDouble() ?? 0; // pies
            var dia = (b.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble() ?? 0) * 0.3048; // pies→m
            // The constant is 7850·π, so kg/m = 7850·π·d²/4. A 0.012 m bar gives about 0.888 kg/m.
            var kgPerM = 24661.502330679876 * dia * dia / 4; // 7850 kg/m³ × π
            // Feet are converted to metres. A 10 m bar of 12 mm weighs about 8.88 kg.
            Params.SetNumber(b, Params.Peso, Math.Round(len * 0.3048 * kgPerM, 2));
        }
    }

    private static ScheduleField AddPeso(ScheduleDefinition def, IList<SchedulableField> fields, Document doc)
    {
        // Returns null when the shared parameter is absent or not schedulable for rebar.
        var pe = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().FirstOrDefault(x => Params.Is(x.Name, Params.Peso));
        var sf = pe == null ? null : fields.FirstOrDefault(x => x.ParameterId == pe.Id);
        if (sf == null) return null;
        var f = def.AddField(sf);
        f.ColumnHeading = "PESO (kg)";
        try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
        try { var fo = new FormatOptions(UnitTypeId.General) { Accuracy = 0.1 }; fo.UseDefault = false; f.SetFormatOptions(fo); } catch { }
        return f;
    }

    // Pestaña de resumen de acero (Seldezo · Resumen de acero) con totales por
    // elemento y por Ø.
    private static ViewSchedule Schedule(Document doc)
    {
        // Weights are written first so the PESO column has values.
        FillWeights(doc);
        Detailed(doc);
        // The previous schedule is removed so its name is free for the new one.
        SafeDelete(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(v => v.Name == "Seldezo · Resumen de acero").Select(v => v.Id));
        var sched = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rebar));
        sched.Name = "Seldezo · Resumen de acero";
        var def = sched.Definition;
        var fields = def.GetSchedulableFields();
        // Returns null when the parameter isn't schedulable. Display and format errors are ignored
        // so the field is still added.
        ScheduleField F(BuiltInParameter bip, string heading, bool totals, ForgeTypeId unit, double accuracy)
        {
            var sf = fields.FirstOrDefault(x => x.ParameterId == new ElementId(bip));
            if (sf == null) return null;
            var f = def.AddField(sf);
            f.ColumnHeading = heading;
            if (totals)
            {
                try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            }
            if (unit != null)
            {
                try { var fo = new FormatOptions(unit) { Accuracy = accuracy }; fo.UseDefault = false; f.SetFormatOptions(fo); } catch { }
            }
            return f;
        }
        var elem = F(BuiltInParameter.REBAR_ELEM_HOST_MARK, "ELEMENTO", false, null, 1);
        var dia = F(BuiltInParameter.REBAR_BAR_DIAMETER, "Ø (mm)", false, UnitTypeId.Millimeters, 0.1);
        F(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS, "PIEZAS", true, null, 1);
        F(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH, "LONGITUD (m)", true, UnitTypeId.Meters, 0.01);
        AddPeso(def, fields, doc);
        // Sólo las barras de Seldezo (comentario) entran en la pestaña.
        var comments = fields.FirstOrDefault(x => x.ParameterId == new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
        if (comments != null)
        {
            var cf = def.AddField(comments);
            cf.IsHidden = true;
            // The filter needs the comment to start with "Seldezo", which is stricter than the
            // FillWeights match.
            def.AddFilter(new ScheduleFilter(cf.FieldId, ScheduleFilterType.BeginsWith, "Seldezo"));
        }
        // Groups by host mark and then diameter. With IsItemized false, each (element, Ø) pair
        // collapses to one row, and the Totals fields are summed.
        foreach (var f in new[] { elem, dia })
            if (f != null) def.AddSortGroupField(new ScheduleSortGroupField(f.FieldId));
        def.IsItemized = false; // filas agrupadas = totales por elemento y por Ø
        def.ShowGrandTotal = true;
        def.ShowGrandTotalCount = false;
        // Encabezado de totales visible (título "TOTAL" + fila de totales).
        try { def.ShowGrandTotalTitle = true; def.GrandTotalTitle = "TOTAL"; } catch { }
        return sched;
    }
}
