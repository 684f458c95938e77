using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace NorviNix;

public static partial class Views
{
    /// <summary>Un filtro por TIPO de zapata (y por NDZ cuando el tipo tiene
    /// varios); devuelve el rótulo de cada uno para la leyenda.</summary>
    private static List<(string Name, ElementId Id)> FoundTypeFilters(Document doc)
    {
        var names = new List<(string Name, ElementId Id)>();
        var markPe = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
            .Cast<SharedParameterElement>().FirstOrDefault(x => Params.Is(x.Name, Params.Marca));

        // Only footings with an NDZ value and a non-empty Clave get a filter.
        var foots = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType()
            .Where(x => x.LookupParameter(Params.Ndz).HasValue
                     && !string.IsNullOrEmpty(x.LookupParameter(Params.Clave).AsString()))
            .Select(x => (mixed: Params.S(x, Params.Clase) == MixedClass,
                          tipo: Params.S(x, Params.Clave),
                          ndz:  x.LookupParameter(Params.Ndz).AsDouble()))
            .ToList();

        var existing = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                         .ToDictionary(x => x.Name, x => x.Id);
        var cat = new List<ElementId> { new ElementId(BuiltInCategory.OST_StructuralFoundation) };
        foreach (var grp in foots.GroupBy(f => (f.mixed, f.tipo)).OrderBy(g => g.Key.tipo, StringComparer.OrdinalIgnoreCase))
        {
            // por tipo, y partido por NDZ si el tipo tiene varios
            var ndzs = grp.Select(f => f.ndz).Distinct().OrderByDescending(z => z).ToList();
            foreach (var ndz in ndzs)
            {
                // Feet to metres with an explicit sign. For example, -4.9213 ft becomes "-1.50".
                var cota = (ndz * 0.3048).ToString("+0.00;-0.00", CultureInfo.InvariantCulture);
                var name = grp.Key.tipo + " (NDZ " + cota + " m)";
                // The filter name gets an NDZ suffix only when the type has several NDZ values.
                // The legend label always shows the NDZ.
                var fullName = "Seldezo · Zapata " + grp.Key.tipo + (ndzs.Count > 1 ? " NDZ " + cota : "");
                // A filter with this name is reused as it stands, without updating its rules.
                if (existing.TryGetValue(fullName, out var ex)) { names.Add((name, ex)); continue; }
                try
                {
                    var rules = new List<FilterRule> {
                        grp.Key.mixed ? ParameterFilterRuleFactory.CreateEqualsRule(markPe.Id, grp.Key.tipo)
                                      : ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK), grp.Key.tipo) };
                    if (ndzs.Count > 1)
                        rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(-1001561L), ndz, 5 * MM));
                    var f = ParameterFilterElement.Create(doc, fullName, cat, new ElementParameterFilter(rules));
                    names.Add((name, f.Id));
                }
                catch { }
            }
        }
        return names;
    }
    private static View FoundLegend(Ctx cx)
    {
        var doc = cx.Doc;
        // regenerar: una leyenda vieja -con la paleta cíclica y zapatas que ya no existen- dejaría mentiras
        var old = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<View>().FirstOrDefault(x => x.Name == LegendFound);
        // The old legend is deleted and rebuilt, so it never lists footings that no longer exist.
        if (old != null) try { doc.Delete(old.Id); } catch { }
        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
        if (vft == null) return null;
        var v = ViewDrafting.Create(doc, vft.Id);
        try { v.Name = LegendFound; } catch { }
        v.Scale = 50;
        var types = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        var baseR = types.FirstOrDefault();
        if (baseR == null) return v;
        // Legend coordinates are paper mm at 1:50: 12 × 4 mm swatches, text at 15 mm, one row
        // every 6 mm going downward.
        double s = v.Scale * MM;            // mm de papel -> pies de modelo
        Autodesk.Revit.DB.XYZ P(double x, double y) => new Autodesk.Revit.DB.XYZ(x * s, y * s, 0);
        double z = 0; int i = 0;
        foreach (var ft in FoundTypeFilters(doc))
        {
            var n = ft.Name;
            // color por entrada, cíclico sobre la paleta
            var c = Views.FoundPalette[i++ % Views.FoundPalette.Length];
            var rname = "Seldezo · Zapata " + n;
            // The region type is reused by name, or else copied from the first filled-region type.
            var reg = types.FirstOrDefault(r => r.Name == rname)
                      ?? baseR.Duplicate(rname) as FilledRegionType;
            try { reg.ForegroundPatternId = Solid(doc); reg.ForegroundPatternColor = c; reg.BackgroundPatternId = ElementId.InvalidElementId; } catch { }
            var loop = new CurveLoop();
            void Seg(double x1, double y1, double x2, double y2) => loop.Append(Autodesk.Revit.DB.Line.CreateBound(P(x1, y1), P(x2, y2)));
            Seg(0, z, 12, z); Seg(12, z, 12, z + 4); Seg(12, z + 4, 0, z + 4); Seg(0, z + 4, 0, z);
            try { FilledRegion.Create(doc, reg.Id, v.Id, new List<CurveLoop> { loop }); } catch { }
            try
            {
                if (cx.Note != ElementId.InvalidElementId)
                    TextNote.Create(doc, v.Id, P(15, z + 2), n, new TextNoteOptions(cx.Note) { VerticalAlignment = VerticalTextAlignment.Middle });
                else TextNote.Create(doc, v.Id, P(15, z + 2), n, new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId());
            }
            catch { }
            z -= 6;
        }
        return v;
    }

    public static List<string> EnsureStandards(Document doc) => EnsureStandards(doc, false);

    /// <summary>Plantillas de vista, filtros de zapatas y leyenda de
    /// cimentación, sin dejar en el proyecto las vistas auxiliares.</summary>
    public static List<string> EnsureStandards(Document doc, bool refresh)
    {
        var cx = new Ctx { Doc = doc, Res = new ViewResult() };
        using (var tx = new Transaction(doc, "Seldezo · plantillas y filtros"))
        {
            tx.Start();
            try
            {
                var lvl = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .OrderBy(t => t.ViewFamily == ViewFamily.StructuralPlan ? 0 : 1)
                            .FirstOrDefault(t => t.ViewFamily == ViewFamily.StructuralPlan || t.ViewFamily == ViewFamily.FloorPlan);

                // Missing levels or plan types only produce a warning; the legend and the
                // non-structural filter still run.
                if (lvl == null || vft == null) cx.Res.Warnings.Add("El modelo no tiene niveles o tipos de planta.");
                else
                {
                    // Vistas auxiliares para definir las plantillas; se borran
                    // al terminar.
                    var made = new List<View>();
                    // Plantilla desde una planta auxiliar; con refresh se rehace la existente.
                    void DefTpl(Action<View> set, string name)
                    {
                        var old = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => x.IsTemplate && x.Name == name);
                        // Without refresh, an existing template is kept unchanged.
                        if (old != null && !refresh) return;
                        // The old template is deleted before recreating it, which frees its name.
                        if (old != null) doc.Delete(old.Id);
                        var v = ViewPlan.Create(doc, vft.Id, lvl.Id);
                        made.Add(v); set(v); EnsureTemplate(cx, v, name);
                    }
                    DefTpl(v => EnableCats(v, new HashSet<int>()), TplPlan);
                    DefTpl(v => EnableCats(v, new HashSet<int> { FoundCat }), TplFound);
                    DefTpl(v => EnableCats(v, new HashSet<int> { FoundCat }), TplFoundType);
                    DefTpl(v => EnableCats(v, new HashSet<int> { (int)BuiltInCategory.OST_Rebar }), TplRebar);
                    // Only the auxiliary plans are deleted.
                    foreach (var m in made) { try { doc.Delete(m.Id); } catch { } }
                }
                // Leyenda de cimentación: un color por tipo de zapata. Corre
                // aun sin niveles ni tipos de planta.
                if (FoundTypeFilters(doc).Count > 0) FoundLegend(cx);

                NonStructuralFilter(doc);
                tx.Commit();
            }
            catch (Exception ex) { cx.Res.Warnings.Add("Plantillas: " + ex.Message); if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); }
        }
        return cx.Res.Warnings;
    }

    private static XYZ Pt(double[] p) => new XYZ(p[0] / FT, p[1] / FT, p[2] / FT);

    // ===================================================================
    // VISTAS Y HOJAS
    // ===================================================================
    public static ViewResult Run(UIApplication app, ViewRequest rq)
    {
        var doc = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.");
        var res = new ViewResult();

        // Se necesita un tipo de vista de corte.
        var sec = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.Section);
        if (sec == null) { res.Errors.Add("El modelo no tiene tipo de vista de corte."); return res; }

        // Parámetros compartidos en su propia transacción, ANTES de crear las
        // vistas y tablas que los leen.
        using (var tp = new Transaction(doc, "Seldezo · parámetros"))
        { tp.Start(); res.Warnings.AddRange(Params.Ensure(doc)); tp.Commit(); }

        // Familias de etiquetas requeridas por el detallado.
        res.Warnings.AddRange(Families.EnsureTags(doc));

        using (var t = new Transaction(doc, "Seldezo · vistas y hojas"))
        {
            t.Start();
            var fh = t.GetFailureHandlingOptions();
            // An invalid dimension is removed during commit instead of aborting the transaction.
            fh.SetFailuresPreprocessor(new DropBadDims());   // una cota inválida se quita y se sigue, sin borrar nada más
            t.SetFailureHandlingOptions(fh);
            // These static counters are reset on every run, so the report covers only this run.
            DropBadDims.Dropped = 0; DropBadDims.Where.Clear();
            Rot = string.IsNullOrEmpty(rq.Rot) ? "mx" : rq.Rot;
            var cx = new Ctx { Doc = doc, Res = res, Sec = sec, Scale = rq.Scale, Marks = rq.Marks, ConfTitle = rq.ConfTitle };
            LastCtx = cx;
            Families.UserMap = rq.Families;
            // Rótulos de varilla: familia de Seldezo; si no está, la etiqueta de
            // varillas; si tampoco, texto.
            cx.RebarTag = Families.Symbol(doc, "Seldezo Etiqueta Varilla");
            cx.RebarTagL = Families.Symbol(doc, "Seldezo Etiqueta Varilla Izq");
            if (cx.RebarTag == ElementId.InvalidElementId)
                cx.RebarTag = SeldezoTag(doc, BuiltInCategory.OST_RebarTags);
            if (cx.RebarTag == ElementId.InvalidElementId) res.Warnings.Add("Sin «Seldezo Etiqueta Varilla»: los rótulos van como texto con directriz.");
            cx.Note = NoteType(doc, 2.0);
            cx.Mark = NoteType(doc, 2.5);
            cx.Head = NoteType(doc, 3.5, bold: true);
            cx.Dim = DimType(doc);
            cx.TitleBlock = PickTitleBlock(doc, rq.TitleBlock, res);
            // Reemplazo del conjunto anterior: se borran las hojas generadas
            // antes por Seldezo.
            DeleteOldSheets(doc);
            MeasureSheet(cx);

            Prog.Start(rq.Log);
            var produced = new List<(ViewItem item, View view)>();
            foreach (var item in rq.Items)
            {
                Prog.Step(item.Kind + " " + item.Tag);
                try
                {
                    IEnumerable<View> made = item.Kind switch {
                        "plan"  => GeneralPlan(cx, item),
                        "gsec"  => GeneralSection(cx, item),
                        "col"   => Column(cx, item),
                        "beam"  => Beam(cx, item),
                        "slab"  => Slab(cx, item),
                        "foot"  => Foot(cx, item),
                        _       => Array.Empty<View>() };
                    // A failing item records an error, and the loop moves on to the next item.
                    foreach (var v in made) { produced.Add((item, v)); res.Views.Add(v.Name); }
                }
                catch (Exception ex) { res.Errors.Add(item.Tag + ": " + ex.Message); }
            }
            // Etiquetas de columnas en planta.
            Prog.Step("etiquetas en planta");
            if (rq.PlanTags) PlanColumnTags(doc, rq.Items.Where(i => i.Kind == "col").SelectMany(i => i.Uids), res);
            // Marcas de columnas del copiado de confinamiento.
            if (rq.PlanTags && rq.ConfMarks != null && rq.ConfMarks.Count > 0)
            {
                foreach (var mk in rq.ConfMarks)
                {
                    var e = doc.GetElement(mk.Uid); if (e == null) continue;
                    // Etiqueta is set before tagging so the column tag shows the text.
                    try { Params.SetEtiqueta(e, mk.Text); } catch { }
                }
                PlanColumnTags(doc, rq.ConfMarks.Select(m => m.Uid), res);
            }

            // Marcas de trabes: con etiquetas si se puede; si no, con notas
            // de texto.
            Prog.Step("marcas de trabes");
            if (rq.Marks != null && rq.Marks.Count > 0)
            {
                // Text marks are used only when PlanBeamTags returns false. An exception skips
                // both paths.
                try { if (!PlanBeamTags(cx, rq.Marks)) PlanBeamMarks(cx, rq.Marks); }
                catch (Exception ex) { res.Warnings.Add("Marcas de trabes: " + ex.Message); }
            }
            // Las plantas generales deben quedar limpias: los rótulos detallados
            // de losa/zapata y las marcas por eje permanecen en sus hojas de
            // detalle/marcado correspondientes.
            Prog.Step("vistas generales");
            if (cx.General.Count > 0)
            {
                try { HideDetailMarks(cx); }
                catch (Exception ex) { res.Warnings.Add("Marcas de detalle en plantas generales: " + ex.Message); }
            }

            // Notas generales, al principio del conjunto.
            Prog.Step("notas");
            try
            {
                var nv = NotesView(cx, rq);
                // Notes go first in the set.
                if (nv != null) { produced.Insert(0, (new ViewItem { Kind = "notes", Tag = "NOTAS" }, nv)); res.Views.Add(nv.Name); }
            }
            catch (Exception ex) { res.Warnings.Add("Notas generales: " + ex.Message); }

            // Planta general de cimentación, antes de la primera zapata.
            try
            {
                var foots = rq.Items.Where(i => i.Kind == "foot").ToList();
                var fp = foots.Count > 0 ? FoundationPlan(cx, foots) : null;
                // The foundation plan goes before the first footing, or at the end if there is
                // none.
                if (fp != null) { var ix = produced.FindIndex(p => p.item.Kind == "foot"); produced.Insert(ix < 0 ? produced.Count : ix, (new ViewItem { Kind = "fplan", Tag = "PLANTA" }, fp)); res.Views.Add(fp.Name); }

                // Cuadro de cimentaciones, justo después de la planta.
                try
                {
                    var tv = FootTableView(cx, rq);
                    if (tv != null)
                    {
                        var ix = produced.FindIndex(p => p.item.Kind == "fplan");
                        // The table goes right after the plan, or at the end when no plan was
                        // made.
                        produced.Insert(ix < 0 ? produced.Count : ix + 1, (new ViewItem { Kind = "fplan", Tag = "CUADRO" }, tv));
                        res.Views.Add(tv.Name);
                    }
                }
                catch (Exception ex) { res.Warnings.Add("Cuadro de cimentaciones: " + ex.Message); }
            }
            catch (Exception ex) { res.Warnings.Add("Planta de cimentación: " + ex.Message); }

            // Detalle típico de mampostería, al final del conjunto.
            try { var sv = ConfView(cx, rq); if (sv != null) { produced.Add((new ViewItem { Kind = "conf", Tag = "TIPICO" }, sv)); res.Views.Add(sv.Name); } }
            catch (Exception ex) { res.Warnings.Add("Detalle típico de mampostería: " + ex.Message); }

            ViewSchedule sched = null;
            Prog.Step("cédula");
            try { sched = Schedule(doc); res.Views.Add(sched.Name); }
            catch (Exception ex) { res.Warnings.Add("Cédula de varillas: " + ex.Message); }

            // Hojas con las vistas producidas.
            Prog.Step("hojas");
            // Sheets are built only when requested and at least one view was produced.
            if (rq.Sheets && produced.Count > 0) Sheets(cx, produced, sched, rq.SheetSet ?? new SheetSet());

            // ULTIMO: los ajustes a mano tienen la última palabra, después de
            // las vistas, las hojas y la cédula.
            Prog.Step("ajustes a mano");
            // Overrides run last so they win over everything generated above.
            try { ApplyOverrides(cx, rq.Overrides); }
            catch (Exception ex) { res.Warnings.Add("Ajustes a mano: " + ex.Message); }

            Prog.Step("commit");
            // DropBadDims counts only during commit, so its totals are read afterwards.
            if (t.Commit() != TransactionStatus.Committed) res.Errors.Add("Revit deshizo la operación.");
            // Cotas quitadas por Revit: se descuentan del total y se avisa
            // cuáles.
            if (DropBadDims.Dropped > 0)
            {
                // Dims is reduced so it reports only the dimensions that remained.
                res.Dims -= DropBadDims.Dropped;   // "Cotas" sólo registra las que sí quedaron
                res.Warnings.Add($"Se quitaron {DropBadDims.Dropped} cotas cuyas referencias Revit no aceptó " +
                    $"({string.Join(", ", DropBadDims.Where.Distinct())}).");
            }
        }
        Prog.Step("fin");
        // Warnings alone do not make the run fail.
        res.Ok = res.Errors.Count == 0;
        return res;
    }
}
