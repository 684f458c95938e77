using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorviNix
{
    /// <summary>
    /// Utilidades para crear las vistas de detalle del modelo: secciones y llamadas alineadas con
    /// cada pieza, hojas con su cuadro de rótulo, estilos de texto y de cota, y las notas de armado.
    /// </summary>
    public static partial class Views
    {
        // Rótulos según la norma del proyecto: inglés en aci, variantes regionales en br, mx, uy, ar, cr y ec.
        private static string T(string key)
        {
            bool aci = Rot == "aci", mx = Rot == "mx", br = Rot == "br";
            if (br) switch (key)
            {
                case "beam": return "VIGA";
                case "beams": return "VIGAS";
                case "col": return "PILAR";
                case "cols": return "PILARES";
                case "foot": return "SAPATA";
                case "found": return "FUNDAÇÕES";
                case "foundPlan": return "PLANTA DE FUNDAÇÕES";
                case "slab": return "LAJE";
                case "slabs": return "LAJES";
                case "cut": return "SEÇÃO";
                case "elev": return "ELEVAÇÃO";
                case "plan": return "PLANTA";
                case "plans": return "PLANTAS DE FORMA";
                case "gsecs": return "CORTES GERAIS";
                case "notes": return "NOTAS GERAIS";
                case "notesSteel": return "NOTAS GERAIS E RESUMO DO AÇO";
                case "steel": return "RESUMO DO AÇO";
                case "hole": return "ABERTURA";
                case "lap": return "TRASPASSE";
                case "both": return "NAS DUAS DIREÇÕES";
            }
            if (Rot == "uy") { if (key == "col") return "PILAR"; if (key == "cols") return "PILARES"; }
            if ((Rot == "ar" || Rot == "uy") && key == "foot") return "BASE";
            if ((Rot == "ar" || Rot == "uy") && key == "found") return "FUNDACIONES";
            if ((Rot == "ar" || Rot == "uy") && key == "foundPlan") return "PLANTA DE FUNDACIONES";
            if (Rot == "cr" && key == "foot") return "PLACA";
            if (Rot == "ec" && key == "foot") return "PLINTO";
            switch (key)
            {
                case "beam": return aci ? "BEAM" : mx ? "TRABE" : "VIGA";
                case "beams": return aci ? "BEAMS" : mx ? "TRABES" : "VIGAS";
                case "col": return aci ? "COLUMN" : "COLUMNA";
                case "cols": return aci ? "COLUMNS" : "COLUMNAS";
                case "foot": return aci ? "FOOTING" : "ZAPATA";
                case "found": return aci ? "FOUNDATIONS" : "CIMENTACIÓN";
                case "foundPlan": return aci ? "FOUNDATION PLAN" : "PLANTA DE CIMENTACIÓN";
                case "slab": return aci ? "SLAB" : "LOSA";
                case "slabs": return aci ? "SLABS" : "LOSAS";
                case "cut": return aci ? "SECTION" : "CORTE";
                case "elev": return aci ? "ELEVATION" : mx ? "ALZADO" : "ELEVACIÓN";
                case "plan": return aci ? "PLAN" : "PLANTA";
                case "plans": return aci ? "STRUCTURAL PLANS" : "PLANTAS ESTRUCTURALES";
                case "gsecs": return aci ? "GENERAL SECTIONS" : "CORTES GENERALES";
                case "notes": return aci ? "GENERAL NOTES" : "NOTAS GENERALES";
                case "notesSteel": return aci ? "GENERAL NOTES AND REBAR SUMMARY" : "NOTAS GENERALES Y RESUMEN DE ACERO";
                case "steel": return aci ? "REBAR SUMMARY" : "RESUMEN DE ACERO";
                case "template": return aci ? "LEAN CONCRETE f'c=1,400 psi (100 kg/cm²)" : br
                    ? "CONCRETO MAGRO e=5 cm"
                    : "PLANTILLA DE CONCRETO POBRE f'c=100 kg/cm² e=5 cm";
                case "hole": return aci ? "OPENING" : "HUECO";
                case "lap": return aci ? "LAP" : "TRASLAPE";
                case "both": return aci ? "EACH WAY" : "AMBOS SENTIDOS";
                default: return key;
            }
        }

        /// <summary>Primer tipo de la categoría cuya familia lleva "Seldezo" en el nombre.</summary>
        private static ElementId SeldezoTag(Document doc, BuiltInCategory cat) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat).Cast<FamilySymbol>()
                .FirstOrDefault(s => (s.FamilyName ?? "").IndexOf("Seldezo", StringComparison.OrdinalIgnoreCase) >= 0)?.Id
                ?? ElementId.InvalidElementId;

        // Tipografía de todas las anotaciones.
        private static string Font(Document doc) => "Arial Narrow";

        /// <summary>Tipo de texto "Seldezo n mm" (negrita opcional); si no existe se duplica del primero.</summary>
        private static ElementId NoteType(Document doc, double mm = 2.0, bool bold = false)
        {
            string nm = $"Seldezo {mm:0.0} mm" + (bold ? " negrita" : "");
            var all = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            TextNoteType nt = all.FirstOrDefault(x => x.Name == nm);
            string font = Font(doc);
            if (nt == null)
            {
                TextNoteType src = all.FirstOrDefault();
                if (src == null) return ElementId.InvalidElementId;    // sin estilo de texto no hay notas
                nt = src.Duplicate(nm) as TextNoteType;
                TrySet(nt, BuiltInParameter.TEXT_BOX_VISIBILITY, 0);
                TrySet(nt, BuiltInParameter.LEADER_OFFSET_SHEET, 0.8 * MM);
                // punta de flecha de la directriz: se prefiere la de punto
                Element arrow = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                    .Where(e => e.FamilyName == "Arrowhead" || e.FamilyName == "Punta de flecha")
                    .OrderBy(e => e.Name.IndexOf("Dot", StringComparison.OrdinalIgnoreCase) >= 0
                                  || e.Name.IndexOf("Punto", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1).FirstOrDefault();
                if (arrow != null) TrySet(nt, BuiltInParameter.LEADER_ARROWHEAD, arrow.Id);
            }
            TrySet(nt, BuiltInParameter.TEXT_SIZE, mm * MM);
            TrySet(nt, BuiltInParameter.TEXT_FONT, font);
            TrySet(nt, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            TrySet(nt, BuiltInParameter.TEXT_STYLE_BOLD, bold ? 1 : 0);
            return nt.Id;
        }

        /// <summary>Estilo de cota lineal "Seldezo cm": texto de 2.2 mm con la tipografía del proyecto
        /// y unidades en centímetros; si no existe se duplica del primero lineal.</summary>
        private static DimensionType DimType(Document doc)
        {
            static bool IsLinear(DimensionType d) => d.StyleType == DimensionStyleType.Linear;
            var all = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(IsLinear).ToList();
            DimensionType dt = all.FirstOrDefault(d => d.Name == "Seldezo cm");
            if (dt == null)
            {
                DimensionType src = all.FirstOrDefault();
                if (src == null) return null;                          // sin estilo lineal, las cotas van con el tipo por omisión
                dt = src.Duplicate("Seldezo cm") as DimensionType;
            }

            TrySet(dt, BuiltInParameter.TEXT_SIZE, 2.2 * MM);
            TrySet(dt, BuiltInParameter.TEXT_FONT, Font(doc));
            TrySet(dt, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            try   // cotas en cm, sin decimales
            {
                var fo = new FormatOptions(UnitTypeId.Centimeters) { Accuracy = 1.0 }; fo.UseDefault = false;
                dt.SetUnitsFormatOptions(fo);
            }
            catch { }
            TrySet(dt, BuiltInParameter.TEXT_DIST_TO_LINE, 0.8 * MM);
            return dt;
        }

        /// <summary>Asigna un parámetro por BuiltInParameter; ignora los de solo lectura y los errores.</summary>
        private static void TrySet(Element e, BuiltInParameter bip, object v)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return;
                switch (v) { case double d: p.Set(d); break; case int i: p.Set(i); break;
                             case string s: p.Set(s); break; case ElementId id: p.Set(id); break; }
            }
            catch { }
        }

        /// <summary>Cuadro de rótulo: el que pida el usuario y, si no, el primero que case por nombre.
        /// Si no hay ninguno las hojas van sin cuadro.</summary>
        private static ElementId PickTitleBlock(Document doc, string q, ViewResult res)
        {
            var tbs = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>().ToList();
            FamilySymbol tb = !string.IsNullOrWhiteSpace(q) ? tbs.FirstOrDefault(f => SymbolHas(f, q)) : null;
            tb ??= tbs.FirstOrDefault(f => SymbolHas(f, "Concreto") && SymbolHas(f, "S&A"))
                ?? tbs.FirstOrDefault(f => SymbolHas(f, "S&A") && !SymbolHas(f, "Acero"))
                ?? tbs.FirstOrDefault(f => SymbolHas(f, "S&A"))
                ?? tbs.FirstOrDefault(f => SymbolHas(f, "Concreto"))
                ?? tbs.FirstOrDefault();
            if (tb == null) { res.Warnings.Add("No hay cuadro de rótulo cargado: las hojas van sin él."); return ElementId.InvalidElementId; }
            res.Warnings.Add($"Cajetín: {tb.FamilyName} : {tb.Name}.");
            return tb.Id;
        }

        /// <summary>
        /// Borra las hojas de una pasada anterior (número NOD- o NODTMP, o con el parámetro de hoja
        /// relleno). Las que no se dejan borrar se renumeran a "ANT-n" y se renombran "(anterior)".
        /// </summary>
        private static void DeleteOldSheets(Document doc)
        {
            int n = 0;
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => (s.SheetNumber ?? "").StartsWith("NOD-") || (s.SheetNumber ?? "").StartsWith("NODTMP")
                            || !string.IsNullOrEmpty(Params.Get(s, Params.Hoja)?.AsString())).ToList())
            {
                try { doc.Delete(s.Id); }
                catch
                {
                    for (int attempt = 1; attempt < 200; attempt++)
                        try { s.SheetNumber = $"ANT-{++n:00}"; break; } catch { }
                    try { s.Name = s.Name + " (anterior)"; } catch { }
                }
            }
        }

        /// <summary>
        /// Borra varias vistas sin detenerse ante la que no se deja; esa se queda, renombrada
        /// como "(anterior id)".
        /// </summary>
        private static void SafeDelete(Document doc, IEnumerable<ElementId> ids)
        {
            foreach (ElementId id in ids.ToList())
            {
                try { doc.Delete(id); }
                catch
                {
                    if (doc.GetElement(id) is View v) try { v.Name = v.Name + " (anterior " + id.Value + ")"; } catch { }
                }
            }
        }

        /// <summary>
        /// Tamaño útil de la hoja: se crea una hoja provisional con el cuadro de rótulo, se toma
        /// su contorno y se borra.
        /// </summary>
        private static void MeasureSheet(Ctx cx)
        {
            try
            {
                var probe = ViewSheet.Create(cx.Doc, cx.TitleBlock);
                cx.Doc.Regenerate();
                var o = probe.Outline;                                 // x a la derecha, y arriba: pies
                double w = o.Max.U - o.Min.U, h = o.Max.V - o.Min.V;
                // solo si la hoja tiene un tamaño razonable; si no se quedan los valores previos
                if (w > 0.3 && h > 0.3) { cx.SheetW = w * 0.8; cx.SheetH = h * 0.9; }
                cx.Doc.Delete(probe.Id);
            }
            catch { }
        }

        /// <summary>Borrar las vistas homónimas de una pasada anterior para que no se duplique ningún
        /// nombre; las que no se dejan borrar se renombran a 'anterior'.</summary>
        private static void Replace(Document doc, string name)
        {
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.Name == name).ToList())
            {
                try { doc.Delete(v.Id); }
                catch
                {
                    // se aparta el nombre, con número si ya hay una 'anterior'
                    for (int n = 1; n < 50; n++)
                        try { v.Name = n == 1 ? name + " (anterior)" : $"{name} (anterior {n})"; break; } catch { }
                }
            }
        }

        private static int FitScale(int want, double modelW, double modelH, double paperW, double paperH)
        {
            foreach (int s in Scales)
                if (s >= want && modelW / s <= paperW && modelH / s <= paperH) return s;
            return Scales[Scales.Length - 1];
        }

        /// <summary>
        /// CreateSection con una caja alineada con la pieza. El vector RightDirection de las vistas
        /// nuevas no se cree fiable, por eso se comprueba el sentido horizontal de la imagen y, si
        /// sale al revés, se repite la sección con la base reflejada.
        /// </summary>
        private static ViewSection Section(Ctx cx, string name, XYZ origin, XYZ right, XYZ up,
            double halfW, double y0, double y1, double depth, int scale)
        {
            Replace(cx.Doc, name);
            var t = Transform.Identity;
            t.Origin = origin; t.BasisX = right.Normalize(); t.BasisY = up.Normalize(); t.BasisZ = right.Normalize().CrossProduct(up.Normalize());
            var box = new BoundingBoxXYZ { Transform = t, Min = new XYZ(-halfW, y0, -depth), Max = new XYZ(halfW, y1, depth) };
            ViewSection v = ViewSection.CreateSection(cx.Doc, cx.Sec.Id, box);
            if (v.RightDirection.DotProduct(right.Normalize()) < 0)
            {
                cx.Doc.Delete(v.Id);
                t = Transform.Identity;
                var right2 = right.Normalize().Negate();
                t.Origin = origin; t.BasisX = right2; t.BasisY = up.Normalize(); t.BasisZ = right2.CrossProduct(up.Normalize());
                v = ViewSection.CreateSection(cx.Doc, cx.Sec.Id, new BoundingBoxXYZ { Transform = t, Min = box.Min, Max = box.Max });
            }
            try { v.Name = name; } catch { }
            v.Scale = scale;
            Tidy(v);
            return v;
        }

        /// <summary>Vista de llamada (callout) en planta sobre el rectángulo p1-p2 de la vista padre.</summary>
        private static ViewPlan Callout(Ctx cx, ViewPlan parent, string name, XYZ p1, XYZ p2, int scale)
        {
            Replace(cx.Doc, name);
            var v = ViewSection.CreateCallout(cx.Doc, parent.Id, parent.GetTypeId(), p1, p2) as ViewPlan;
            try { v.Name = name; } catch { }
            v.Scale = scale; Tidy(v); return v;
        }

        /// <summary>Patrón de relleno sólido del documento, guardado entre llamadas.</summary>
        private static ElementId Solid(Document doc)
        {
            if (_solid != null && doc.GetElement(_solid) != null) return _solid;
            _solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;
            return _solid;
        }

        /// <summary>Filtro con las varillas cuyo armado no es ninguno de los indicados. Tiene nombre
        /// estable y se reutiliza si ya existe.</summary>
        private static ElementId OthersFilter(Document doc, string tag) => OthersFilter(doc, new List<string> { tag });
        private static ElementId OthersFilter(Document doc, IList<string> tags)
        {
            string name = "Seldezo · varillas ajenas a " + string.Join(", ", tags);
            if (name.Length > 120) name = name.Substring(0, 120);
            var existing = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .FirstOrDefault(x => x.Name == name);
            if (existing != null) return existing.Id;
            var rules = tags.Select(t => (ElementFilter)new ElementParameterFilter(
                ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.NUMBER_PARTITION_PARAM), t))).ToList();
            ElementFilter f = rules.Count == 1 ? rules[0] : new LogicalAndFilter(rules);
            var cats = new List<ElementId> { new ElementId(BuiltInCategory.OST_Rebar) };
            return ParameterFilterElement.Create(doc, name, cats, f).Id;
        }

        /// <summary>Ajusta el rango de la planta alrededor del corte indicado; si no se puede, la
        /// vista se queda como estaba.</summary>
        private static void ThinRange(ViewPlan v, double cutAbs, double below)
        {
            try
            {
                var lv = v.GenLevel; if (lv == null) return;
                var rng = v.GetViewRange();
                double c = cutAbs - lv.Elevation;
                rng.SetOffset(PlanViewPlane.CutPlane, c);
                rng.SetOffset(PlanViewPlane.TopClipPlane, c + 0.3);
                rng.SetOffset(PlanViewPlane.BottomClipPlane, c - below);
                rng.SetOffset(PlanViewPlane.ViewDepthPlane, c - below);
                v.SetViewRange(rng);
            }
            catch { }
        }

        /// <summary>Líneas del detalle de una pieza: el armado sin el total, un grupo por línea,
        /// los estribos con sus unidades y el recubrimiento.</summary>
        private static List<string> BlockLines(Element host, double cover)
        {
            var lines = new List<string>();
            string arm = Params.Get(host, Params.Armado)?.AsString() ?? "";
            arm = System.Text.RegularExpressions.Regex.Replace(arm, @"\s*Total\s*=\s*\S+", "", RegexOptions.IgnoreCase);
            foreach (string g in arm.Split(new[] { " · ", " + " }, StringSplitOptions.RemoveEmptyEntries))
                foreach (string p in System.Text.RegularExpressions.Regex.Split(g.Trim(), @"\s+(?=\d+#)"))
                {
                    string t = p.Trim().TrimEnd('.');
                    if (t.Length > 0 && !t.StartsWith("Total", StringComparison.OrdinalIgnoreCase))
                        lines.Add(t.ToUpperInvariant().Replace("ESQ.", "ESQ"));
                }
            string est = Params.Get(host, Params.Estribos)?.AsString() ?? "";
            foreach (string g in est.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = g.Trim();
                var cl = System.Text.RegularExpressions.Regex.Match(t, @"^E#(\d+)\+(\d+)Gr#(\d+)@([\d.]+)(.*)$");
                string rest = cl.Success ? cl.Groups[5].Value.Trim() : "";
                if (cl.Success && cl.Groups[1].Value == cl.Groups[3].Value)
                    t = $"E+{cl.Groups[2].Value}GR#{cl.Groups[1].Value}@{cl.Groups[4].Value}cm"
                        + (rest.Length > 0 ? " EN " + rest + "cm" : "");
                else
                {
                    t = t.ToUpperInvariant();
                    if (System.Text.RegularExpressions.Regex.IsMatch(t, @"@[\d.]+$")) t += "cm";
                }
                lines.Add(t);
            }
            if (cover > 0) lines.Add($"R={cover:0.#}cm");
            return lines;
        }

        private static TextNote Note(Ctx cx, View v, XYZ at, string text,
            HorizontalTextAlignment ha = HorizontalTextAlignment.Left, VerticalTextAlignment va = VerticalTextAlignment.Top,
            ElementId type = null)
        {
            try { var n = TextNote.Create(cx.Doc, v.Id, at, text, new TextNoteOptions(type ?? cx.Note) { HorizontalAlignment = ha, VerticalAlignment = va }); cx.Res.Tags++; return n; }
            catch (Exception ex) { cx.Res.Warnings.Add($"Texto en {v.Name}: {ex.Message}"); return null; }
        }
    }
}
