/*
 * Applies a reinforcement plan to the active Revit model inside one transaction. It first ensures
 * the parameters exist and, if the model lacks them, creates bar and hook types. Then, for each
 * column and foundation, it deletes the host's earlier Seldezo bars, builds new sets from the
 * plan, and writes labels and the stored design. Slabs go to Slabs.Apply with the same local
 * NewRebar builder. Plan points and spacings are in centimetres and diameters in millimetres,
 * converted to Revit feet; warnings collected along the way are added after the transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace NorviNix;

static class Apply
{
    /// <summary>
    /// Centimetres per foot: dividing a plan length by it gives feet, e.g. 30.48 → 1.0.
    /// </summary>
    const double FT = 30.48;

    public static ApplyResult Run(UIApplication app, Plan plan)
    {
        var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.");
        var doc = uidoc.Document;
        var res = new ApplyResult();
        // Both type lists are mutated later: EnsureRebarTypes and NewRebar append the types they
        // create, so later lookups in this run see them.
        var barTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();
        var hookTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToList();
        // Null when the active view is not 3D; NewRebar then skips making bars unobscured.
        var view3d = uidoc.ActiveView as View3D;
        var missingHooks = new HashSet<string>();
        var approxBars = new HashSet<string>();
        var newBars = new HashSet<string>();
        var newShapes = new HashSet<string>();
        // Shape ids that existed before this run; a shape returned by CreateFromCurves whose id is
        // not here is reported as new.
        var oldShapes = new HashSet<long>(
            new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).ToElementIds().Select(i => i.Value));
        using (var tx = new Transaction(doc, "Seldezo · armado"))
        {
            tx.Start();
            var fho = tx.GetFailureHandlingOptions();
            // The preprocessor's Removed, RemovedBars and Who are read after Commit; NewRebar
            // fills Who so removed sets can be named.
            var quiet = new QuietWarnings();
            fho.SetFailuresPreprocessor(quiet);
            tx.SetFailureHandlingOptions(fho);
            res.Warnings.AddRange(Params.Ensure(doc));
            // Runs only if one of the lists is empty; EnsureRebarTypes fills both lists in place.
            if (barTypes.Count == 0 || hookTypes.Count == 0)
            {
                var made = EnsureRebarTypes(doc, plan, barTypes, hookTypes);
                if (made.Count > 0) res.Warnings.Add("El modelo no tenía tipos de armado; se crearon: " + string.Join(", ", made) + ".");
                // With no bar type at all, NearestBar's First() would throw, so the whole
                // transaction is rolled back and the result returned early.
                if (barTypes.Count == 0) { res.Errors.Add(new() { Msg = "No se pudieron crear tipos de varilla." }); tx.RollBack(); return res; }
            }
            // Foundations go through the same path as columns; a null Foundations list counts as
            // empty.
            foreach (var col in plan.Columns.Concat(plan.Foundations ?? new List<PlanColumn>()))
            {
                var host = doc.GetElement(col.Uid);
                if (host == null) { res.Errors.Add(new() { Uid = col.Uid, Msg = "El elemento ya no existe en el modelo." }); continue; }
                var data = RebarHostData.GetRebarHostData(host);
                if (data == null || !data.IsValidHost()) { res.Errors.Add(new() { Uid = col.Uid, Msg = "El elemento no puede alojar armado (¿material de concreto?)." }); continue; }
                // Segunda aplicación sobre el mismo pilar: NO deja armado viejo (sobre todo con su
                // mismo estilo al lado = "armado duplicado"). Se borra lo Seldezo y se arma de cero.
                var olds = Extract.SeldezoRebars(host).Select(r => r.Id).ToList();
                // Old bars are deleted before the new sets are created; Deleted counts rebar
                // elements, not bars.
                if (olds.Count > 0)
                {
                    doc.Delete(olds);
                    res.Deleted += olds.Count;
                }
                foreach (var s in col.Sets)
                {
                    // A failing set is recorded with its mark, and the host's remaining sets are
                    // still attempted.
                    try { NewRebar(host, s, col.Tag); }
                    catch (Exception e) { res.Errors.Add(new() { Uid = col.Uid, Mark = s.Mark, Msg = e.Message }); }
                }
                if (col.Labels != null)
                {
                    // Marca falls back to the column tag when the label has none.
                    Params.Set(host, Params.Marca, col.Labels.Marca ?? col.Tag);
                    Params.Set(host, Params.Seccion, col.Labels.Seccion);
                    Params.Set(host, Params.Armado, col.Labels.Armado);
                    Params.Set(host, Params.Estribos, col.Labels.Estribos);
                    Params.SetEtiqueta(host, EtiquetaDe(host, col.Labels, col.Tag));
                }
                if (!string.IsNullOrEmpty(col.Design))
                {
                    // A failed design write is only a warning and does not affect Ok.
                    try { Storage.Write(host, col.Design); }
                    catch (Exception e) { res.Warnings.Add("No se guardó el armado en el elemento: " + e.Message); }
                }
            }
            // Passing NewRebar as a delegate gives slab bars the same type matching, counting and
            // shape tracking.
            foreach (var sl in plan.Slabs ?? new List<PlanSlab>()) Slabs.Apply(doc, sl, res, barTypes, hookTypes, NewRebar);
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                res.Errors.Add(new() { Msg = "Revit deshizo la operación (un error impidió guardar los cambios)." });
                // After a failed commit, counts and shape and bar-type lists are cleared so
                // nothing is reported as created; approximation and missing-hook warnings are
                // still added below.
                res.Created = res.Deleted = res.Sets = 0;
                res.Shapes.Clear(); newShapes.Clear(); newBars.Clear();
            }
            else if (quiet.Removed.Count > 0)
            {
                // Juegos que Revit quitó al commitear: se descuentan y se informan.
                res.Created -= quiet.RemovedBars;
                res.Sets -= quiet.Removed.Count;
                foreach (var m in quiet.Removed)
                    res.Errors.Add(new() { Msg = "Revit no pudo resolver la forma y se quitó ese juego (lo demás sí se armó) · " + m });
            }

            // Builds one rebar set on the host and returns it, or throws when Revit rejects the
            // shape; it captures the transaction's lists, counters and warning sets.
            Rebar NewRebar(Element host, RebarSet s, string tag)
            {
                var bar = NearestBar(barTypes, s.Dia, out var exact);
                // Not exact means no type within 0.6 mm. A duplicated type at the exact diameter
                // is preferred, and the nearest type is used, noted as approximate, only if
                // duplication fails.
                if (!exact)
                {
                    var dup = MakeBarType(doc, bar, s.Dia);
                    if (dup != null)
                    {
                        barTypes.Add(dup);
                        bar = dup;
                        newBars.Add(dup.Name);
                    }
                    else approxBars.Add($"{s.Dia:0.#} mm → {bar.Name}");
                }
                // Hooks[0] is the start and Hooks[1] the end; a missing entry or 0 means no hook.
                var hookStart = Hook(hookTypes, s.Hooks?.ElementAtOrDefault(0) ?? 0, s.Role, missingHooks);
                var hookEnd = Hook(hookTypes, s.Hooks?.ElementAtOrDefault(1) ?? 0, s.Role, missingHooks);
                var curves = new List<Curve>();
                // Points become feet and are simplified, then consecutive pairs become bound
                // lines, so n points give n−1 segments.
                var pts = Simplify(s.Pts.Select(Pt).ToList());
                for (int i = 0; i + 1 < pts.Count; i++) curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
                // Role "long" gives a standard bar; any other role is treated as a stirrup or tie.
                var style = s.Role == "long" ? RebarStyle.Standard : RebarStyle.StirrupTie;
                var normal = new XYZ(s.Normal[0], s.Normal[1], s.Normal[2]).Normalize();
                Rebar? rebar = null;
                // Primero con una forma existente; si no, se deja que Revit cree una nueva.
                foreach (var createNew in new[] { false, true })
                {
                    try
                    {
                        var term = new BarTerminationsData(doc);
                        if (hookStart != null) term.HookTypeIdAtStart = hookStart.Id;
                        if (hookEnd != null) term.HookTypeIdAtEnd = hookEnd.Id;
                        // Orientation is Left unless the matching Orient entry is exactly "right".
                        term.TerminationOrientationAtStart = Right(s.Orient, 0) ? RebarTerminationOrientation.Right : RebarTerminationOrientation.Left;
                        term.TerminationOrientationAtEnd = Right(s.Orient, 1) ? RebarTerminationOrientation.Right : RebarTerminationOrientation.Left;
                        rebar = Rebar.CreateFromCurves(doc, style, bar, host, normal, curves, term, true, createNew);
                    }
                    catch (Exception) when (!createNew) { rebar = null; }
                    if (rebar != null)
                    {
                        var shape = doc.GetElement(rebar.GetShapeId()) as RebarShape;
                        var shapeName = shape?.Name ?? "?";
                        if (shape != null && !oldShapes.Contains(shape.Id.Value))
                        {
                            shapeName += " (nueva)";
                            newShapes.Add(s.Mark + " → " + shape.Name);
                        }
                        // Only the first shape name seen for a mark is kept.
                        if (!res.Shapes.ContainsKey(s.Mark)) res.Shapes[s.Mark] = shapeName;
                        break;
                    }
                }
                if (rebar == null) throw new InvalidOperationException("Revit no aceptó la forma.");
                quiet.Who[rebar.Id.Value] = $"{tag} · {s.Mark} ({host.Id.Value})";
                // A layout is set only for more than one bar with positive spacing; otherwise the
                // set stays a single bar. Spacing is converted from centimetres to feet.
                if (s.N > 1 && s.S > 0)
                    rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(s.N, s.S / FT, true, true, true);
                TrySet(rebar, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Seldezo · " + s.Mark);
                TrySet(rebar, BuiltInParameter.NUMBER_PARTITION_PARAM, tag);
                Params.Set(rebar, Params.Rotulo, s.Label ?? s.Mark);
                Params.SetEtiqueta(rebar, s.Label ?? s.Mark);
                // Length in feet is turned into metres and multiplied by 0.0061654·d²: 10 m of 12
                // mm bar gives 8.88. Any failure leaves the parameter unset.
                try { Params.SetNumber(rebar, Params.Peso, Math.Round(rebar.TotalLength * 0.3048 * 0.0061654 * s.Dia * s.Dia, 2)); }
                catch { }
                if (view3d != null)
                {
                    try { rebar.SetUnobscuredInView(view3d, true); }
                    catch { }
                }
                // Sets with N of 0 or 1 still count as one bar.
                res.Created += Math.Max(1, s.N);
                res.Sets++;
                return rebar;
            }
        }
        foreach (var m in missingHooks)
            res.Warnings.Add("No hay tipo de gancho de " + m + ": la varilla quedó sin gancho. Carga uno en Tipos de gancho.");
        if (newShapes.Count > 0)
            res.Warnings.Add("Ninguna forma del modelo coincidía; se crearon formas nuevas: " + string.Join(", ", newShapes) +
                ". Carga las formas estándar (M_00, M_T1…) para usar las de tu plantilla.");
        if (approxBars.Count > 0)
            res.Warnings.Add("Diámetros aproximados al tipo más cercano: " + string.Join(", ", approxBars));
        if (newBars.Count > 0)
            res.Warnings.Add("Tipos de varilla creados para la varilla del país: " + string.Join(", ", newBars));
        res.Ok = res.Errors.Count == 0;
        return res;
    }

    /// <summary>Etiqueta de Armado de Seldezo para el elemento anfitrión.</summary>
    public static string EtiquetaDe(Element? host, ElemLabels l, string tag)
    {
        // Category 0 (no host or no category) falls into the general multi-line form.
        var cat = host?.Category?.Id.Value ?? 0;
        var marca = l.Marca ?? tag;
        // Viga → marca + sección; lo demás → marca, sección, armado y estribos (sin estribos en cimentación).
        if (cat == (long)BuiltInCategory.OST_StructuralFraming)
            return string.IsNullOrEmpty(l.Seccion) ? marca : $"{marca} ({l.Seccion})";
        // Foundations omit the stirrup line and blank entries are dropped: Marca "C1", Seccion
        // "30x30", Armado null, Estribos "E#3" gives "C1\n30x30\nE#3".
        var lineas = new[] { marca, l.Seccion, l.Armado, cat == (long)BuiltInCategory.OST_StructuralFoundation ? null : l.Estribos }
            .Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join("\n", lineas);
    }

    /// <summary>
    /// Expects at least three coordinates, in centimetres.
    /// </summary>
    static XYZ Pt(double[] p) => new(p[0] / FT, p[1] / FT, p[2] / FT);

    static bool Right(string[]? o, int i) => o != null && i < o.Length && o[i] == "right";

    /// <summary>Tipo de varilla más cercano y si el diámetro es justo.</summary>
    static RebarBarType NearestBar(List<RebarBarType> types, double diaMm, out bool exact)
    {
        // Types are compared in feet, and the tolerance is checked in millimetres: a 9.5 mm
        // request with only a 10 mm type is off by 0.5, so it counts as exact and no new type is
        // made. First() throws on an empty list.
        var target = diaMm / 304.8;
        var best = types.OrderBy(t => Math.Abs(t.BarNominalDiameter - target)).First();
        exact = Math.Abs(best.BarNominalDiameter - target) * 304.8 < 0.6;
        return best;
    }

    /// <summary>Modelo sin tipos de varilla/gancho (plantilla sin loadear el pack de barras):
    /// se crean los del plan y los 6 ganchos estándar de Revit. Devuelve los nombres creados.</summary>
    static List<string> EnsureRebarTypes(Document doc, Plan plan, List<RebarBarType> barTypes, List<RebarHookType> hookTypes)
    {
        var made = new List<string>();
        if (barTypes.Count == 0)
        {
            // Gathers every diameter the plan uses (column and foundation sets, slab sets and All,
            // area layers, paths), rounded to 0.1 mm, distinct and ascending.
            var dias = plan.Columns.Concat(plan.Foundations ?? new List<PlanColumn>()).SelectMany(c => c.Sets).Select(x => Math.Round(x.Dia, 1))
                .Concat((plan.Slabs ?? new List<PlanSlab>()).SelectMany(sl => sl.Sets.Concat(sl.All)).Select(x => Math.Round(x.Dia, 1)))
                .Concat((plan.Slabs ?? new List<PlanSlab>()).Where(sl => sl.Area != null).SelectMany(sl => sl.Area!.Layers).Select(l => Math.Round(l.Dia, 1)))
                .Concat((plan.Slabs ?? new List<PlanSlab>()).SelectMany(sl => sl.Paths).Select(pp => Math.Round(pp.Dia, 1)))
                .Distinct().OrderBy(x => x).ToList();
            foreach (var dia in dias)
            {
                // Each diameter has its own try, so one failure skips only that diameter. Name and
                // bend settings are best-effort, while the nominal diameter must succeed for the
                // type to be listed.
                try
                {
                    var t = RebarBarType.Create(doc);
                    var name = $"Seldezo Ø{dia:0.#} mm";
                    try { t.Name = name; } catch { }
                    t.BarNominalDiameter = dia / 304.8;
                    try { t.BarModelDiameter = dia / 304.8; } catch { }
                    // Bend diameters follow fixed ratios: 6·d for standard and hook bends, 4·d for
                    // stirrups; 12 mm gives 72 mm.
                    try { t.StandardBendDiameter = 6.0 * dia / 304.8; } catch { }
                    try { t.StandardHookBendDiameter = 6.0 * dia / 304.8; } catch { }
                    try { t.StirrupTieBendDiameter = 4.0 * dia / 304.8; } catch { }
                    barTypes.Add(t);
                    made.Add(name);
                }
                catch { }
            }
        }
        // Angle in degrees, hook style, and the multiplier passed to RebarHookType.Create.
        var ganchos = new (int deg, RebarStyle style, double mult)[]
        {
            (90, RebarStyle.Standard, 12), (135, RebarStyle.Standard, 6), (180, RebarStyle.Standard, 4),
            (90, RebarStyle.StirrupTie, 6), (135, RebarStyle.StirrupTie, 6), (180, RebarStyle.StirrupTie, 4),
        };
        for (int i = 0; i < ganchos.Length; i++)
        {
            var (deg, style, mult) = ganchos[i];
            var rad = deg * Math.PI / 180.0;
            // A hook is skipped if one of the same style already exists within 0.02 rad of the
            // angle.
            if (hookTypes.Any(h => Math.Abs(h.HookAngle - rad) < 0.02 && h.Style == style)) continue;
            try
            {
                var hook = RebarHookType.Create(doc, rad, mult);
                hook.Style = style;
                var name = $"Seldezo {(style == RebarStyle.StirrupTie ? "estribo" : "estándar")} {deg}°";
                try { hook.Name = name; } catch { }
                hookTypes.Add(hook);
                made.Add(name);
            }
            catch { }
        }
        return made;
    }

    /// <summary>Duplica un tipo de varilla para el diámetro exacto del país (los diámetros de
    /// doblado se escalan al diámetro nuevo).</summary>
    static RebarBarType? MakeBarType(Document doc, RebarBarType from, double diaMm)
    {
        try
        {
            // The name matches the one EnsureRebarTypes uses, so a type from either place is
            // reused instead of duplicated.
            var name = $"Seldezo Ø{diaMm:0.#} mm";
            var exist = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().FirstOrDefault(x => x.Name == name);
            if (exist != null) return exist;
            if (from.Duplicate(name) is not RebarBarType t) return null;
            // Bend diameters scale with the diameter ratio: from 10 mm to 12 mm gives 1.2.
            var ratio = diaMm / 304.8 / from.BarNominalDiameter;
            t.BarNominalDiameter = diaMm / 304.8;
            try { t.BarModelDiameter = from.BarModelDiameter * ratio; } catch { }
            try { t.StandardBendDiameter = from.StandardBendDiameter * ratio; } catch { }
            try { t.StandardHookBendDiameter = from.StandardHookBendDiameter * ratio; } catch { }
            try { t.StirrupTieBendDiameter = from.StirrupTieBendDiameter * ratio; } catch { }
            return t;
        }
        catch { return null; }
    }

    static RebarHookType? Hook(List<RebarHookType> types, int deg, string role, HashSet<string> missing)
    {
        // A non-positive angle means no hook and produces no warning.
        if (deg <= 0) return null;
        var rad = deg * Math.PI / 180.0;
        var want = role == "long" ? RebarStyle.Standard : RebarStyle.StirrupTie;
        // The angle must match within 0.02 rad and the style follows the role, as in NewRebar; a
        // failed match is recorded for the missing-hook warning.
        var h = types.Where(h => Math.Abs(h.HookAngle - rad) < 0.02).ToList().FirstOrDefault(h => h.Style == want);
        if (h == null) missing.Add($"{deg}° ({(want == RebarStyle.StirrupTie ? "estribo/grapa" : "estándar")})");
        return h;
    }

    static void TrySet(Element e, BuiltInParameter bip, string v)
    {
        try
        {
            var p = e.get_Parameter(bip);
            // A null value writes an empty string; a missing or read-only parameter is left alone.
            if (p != null && !p.IsReadOnly) p.Set(v ?? "");
        }
        catch { }
    }

    static List<XYZ> Simplify(List<XYZ> p)
    {
        var o = new List<XYZ>();
        foreach (var x in p)
            if (o.Count == 0 || o[^1].DistanceTo(x) > 0.002) o.Add(x);
        // Walks backwards so each removal does not shift indices still to be visited; a middle
        // point is dropped when its in and out directions match, e.g. (0,0),(1,0),(2,0),(2,1)
        // loses (1,0).
        for (int i = o.Count - 2; i > 0; i--)
        {
            var a = o[i] - o[i - 1];
            var b = o[i + 1] - o[i];
            if (a.Normalize().IsAlmostEqualTo(b.Normalize(), 0.0001)) o.RemoveAt(i);
        }
        return o;
    }

    /// <summary>Selecciona (y opcionalmente hace zoom a) los elementos indicados.</summary>
    public static void Select(UIApplication app, IEnumerable<string> uids, bool zoom = false)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc == null) return;
        // UniqueIds that no longer resolve are skipped.
        var ids = uids.Select(u => uidoc.Document.GetElement(u)?.Id).Where(i => i != null).ToList()!;
        uidoc.Selection.SetElementIds(ids!);
        // Zooming happens only when something was found.
        if (zoom && ids.Count > 0) uidoc.ShowElements(ids!);
    }

}
