using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace NorviNix
{
    // Acero en la losa. El Estudio manda la lámina detallada (marcas IX/IY/SX/SY y caminos);
    // aquí se vuelve a funciones de Refuerzo de área y de camino de Revit.
    public static class Slabs
    {
        const double FT = 30.48;

        static XYZ Pt(double[] p) => new XYZ(p[0] / FT, p[1] / FT, p[2] / FT);

        static Parameter Bip(Element e, params string[] names)
        {
            foreach (var n in names)
                if (Enum.TryParse<BuiltInParameter>(n, out var bip) && e.get_Parameter(bip) is Parameter p) return p;
            return null;
        }

        // Recubrimiento de la losa. El tipo de recubrimiento se busca por medida o se crea;
        // sólo se fija si el parámetro es editable.
        public static bool SetCover(Document doc, Element host, BuiltInParameter bip, double cm)
        {
            try
            {
                if (!(cm > 0)) return false;
                if (!(host.get_Parameter(bip) is Parameter p) || p.IsReadOnly) return false;
                var ft = cm / FT;
                var t = new FilteredElementCollector(doc).OfClass(typeof(RebarCoverType))
                            .Cast<RebarCoverType>().FirstOrDefault(c => Math.Abs(c.CoverDistance - ft) < 1e-4)
                        ?? RebarCoverType.Create(doc, $"Seldezo r = {cm:0.#} cm", ft);
                p.Set(t.Id);
                return true;
            }
            catch { return false; }
        }

        // Escribe si la propiedad existe, no es de sólo lectura y el valor corresponde: un parámetro
        // que no cuadra se omite en vez de abortar el horneado del camino o del área de refuerzo.
        static bool SetP(Element e, object v, params string[] names)
        {
            var p = Bip(e, names);
            if (p == null || p.IsReadOnly) return false;
            try
            {
                switch (v)
                {
                    case int i: return p.Set(i);
                    case double d: return p.Set(d);
                    case ElementId id: return p.Set(id);
                    case string s: return p.Set(s);
                }
            }
            catch { }
            return false;
        }

        static string Comment(Element e) => e?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";

        // Tipo de varilla cuyo diámetro nominal sea el más cercano.
        static RebarBarType Nearest(List<RebarBarType> types, double diaMm)
        {
            double target = diaMm / 304.8;
            return types.OrderBy(t => Math.Abs(t.BarNominalDiameter - target)).First();
        }

        // Arma la losa: malla como Refuerzo de área, apoyos como Refuerzo de camino y el resto en juegos.
        // Lo que no se puede crear como área o camino se hace en juegos.
        public static void Apply(Document doc, PlanSlab ps, ApplyResult res,
            List<RebarBarType> barTypes, List<RebarHookType> hookTypes, Func<Element, RebarSet, string, Rebar> makeSet)
        {
            var host = doc.GetElement(ps.Uid);
            if (host == null) { res.Errors.Add(new ApplyError { Uid = ps.Uid, Msg = "La losa ya no existe en el modelo." }); return; }
            var data = RebarHostData.GetRebarHostData(host);
            if (data == null || !data.IsValidHost()) { res.Errors.Add(new ApplyError { Uid = ps.Uid, Msg = "La losa no puede alojar armado (¿es estructural y de concreto?)." }); return; }

            // 1. Limpiar el armado anterior de Seldezo en la losa.
            var wipe = Extract.SeldezoRebars(host).Select(r => r.Id).ToList();
            wipe.AddRange(data.GetAreaReinforcementsInHost().Where(a => Comment(a).StartsWith("Seldezo")).Select(a => a.Id));
            wipe.AddRange(data.GetPathReinforcementsInHost().Where(a => Comment(a).StartsWith("Seldezo")).Select(a => a.Id));
            if (wipe.Count > 0) { doc.Delete(wipe); res.Deleted += wipe.Count; }

            string markBase = ps.Tag.Replace("-", "");
            bool usedArea = false;
            bool IsGrid(string mark) => mark == markBase + "-IX" || mark == markBase + "-IY" || mark == markBase + "-SX" || mark == markBase + "-SY";

            // 2. Refuerzo de área — las mallas IX/IY/SX/SY de la lámina, sobre el primer contorno que
            //    manda el Estudio.
            if (ps.Area != null && ps.Area.Loops.Count > 0 && ps.Area.Layers.Count > 0)
            {
                try
                {
                    var poly = ps.Area.Loops[0];
                    var loops = new List<Curve>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var a = Pt(poly[i]); var b = Pt(poly[(i + 1) % poly.Count]);
                        if (a.DistanceTo(b) > 0.001) loops.Add(Line.CreateBound(a, b));
                    }
                    var aType = new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)).FirstElementId();
                    if (aType == null || aType == ElementId.InvalidElementId)
                        aType = AreaReinforcementType.CreateDefaultAreaReinforcementType(doc);
                    var dir = new XYZ(ps.Area.Dir[0], ps.Area.Dir[1], 0).Normalize();
                    // La varilla inicial del área es la de la primera capa; cada capa fija después la suya.
                    var ar = AreaReinforcement.Create(doc, host, loops, dir, aType,
                        Nearest(barTypes, ps.Area.Layers[0].Dia).Id, ElementId.InvalidElementId);

                    var areaMiss = new List<string>();
                    foreach (var face in new[] { "TOP", "BOTTOM" })
                        for (int d = 1; d <= 2; d++)
                        {
                            var L = ps.Area.Layers.FirstOrDefault(l => (l.Face == "top" ? "TOP" : "BOTTOM") == face && l.Dir == d);
                            if (!SetP(ar, L != null ? 1 : 0, $"REBAR_SYSTEM_ACTIVE_{face}_DIR_{d}")) areaMiss.Add($"activa {face} {d}");
                            if (L == null) continue;
                            if (!SetP(ar, Nearest(barTypes, L.Dia).Id, $"REBAR_SYSTEM_BAR_TYPE_{face}_DIR_{d}")) areaMiss.Add($"varilla {face} {d}");
                            if (!SetP(ar, L.S / FT, $"REBAR_SYSTEM_SPACING_{face}_DIR_{d}")) areaMiss.Add($"separación {face} {d}");
                        }
                    SetP(ar, $"Seldezo · {markBase}-malla", "ALL_MODEL_INSTANCE_COMMENTS");
                    SetP(ar, ps.Tag, "NUMBER_PARTITION_PARAM");
                    if (areaMiss.Count > 0)
                        res.Warnings.Add($"{ps.Tag}: en el Refuerzo de área no se pudo fijar {string.Join(", ", areaMiss)}; revísalo en sus propiedades.");

                    // Recubrimientos de la losa para el área; si alguno no se puede fijar, se avisa.
                    if (!SetCover(doc, host, BuiltInParameter.CLEAR_COVER_BOTTOM, ps.Area.CoverBot) |
                        !SetCover(doc, host, BuiltInParameter.CLEAR_COVER_TOP, ps.Area.CoverTop))
                        res.Warnings.Add($"{ps.Tag}: el Refuerzo de área toma los recubrimientos de la losa en Revit (Seldezo usa {ps.Area.CoverBot:0.#} abajo y {ps.Area.CoverTop:0.#} arriba).");

                    res.Sets += ps.Area.Layers.Count;
                    res.Created += ps.All.Where(s => IsGrid(s.Mark)).Sum(s => Math.Max(1, s.N));
                    res.Shapes[$"{markBase}-malla"] = "Refuerzo de área";
                    usedArea = true;
                }
                catch (Exception e)
                {
                    res.Warnings.Add($"{ps.Tag}: no se pudo crear el Refuerzo de área ({e.Message}); se crean las barras en juegos.");
                }
            }

            // Sin Refuerzo de área, las mallas se hacen en juegos.
            if (!usedArea)
                foreach (var s in ps.All.Where(s => IsGrid(s.Mark)))
                    try { makeSet(host, s, ps.Tag); }
                    catch (Exception e) { res.Errors.Add(new ApplyError { Uid = ps.Uid, Mark = s.Mark, Msg = e.Message }); }

            // 3. Refuerzo de camino — cada apoyo sale de los dos puntos del camino y se prueba con los
            //    dos sentidos.
            var pType = new FilteredElementCollector(doc).OfClass(typeof(PathReinforcementType)).FirstElementId();
            if (pType == null || pType == ElementId.InvalidElementId)
                if (ps.Paths.Count > 0)
                    // Si el modelo no tiene tipo de Refuerzo de camino, se crea el de por defecto.
                    pType = PathReinforcementType.CreateDefaultPathReinforcementType(doc);
            var hook90 = hookTypes.FirstOrDefault(h => Math.Abs(h.HookAngle - Math.PI / 2) < 0.02 && h.Style == RebarStyle.Standard);
            // Cota más alta de las barras de la losa (cm), para comprobar la cara del camino.
            double slabTop = ps.All.Count > 0 ? ps.All.Max(s => s.Pts.Max(p => p[2])) : 0;
            foreach (var pth in ps.Paths)
            {
                var family = ps.All.Where(s => s.Mark == pth.Mark).ToList();
                try
                {
                    if (pType == null || pType == ElementId.InvalidElementId) throw new InvalidOperationException("el modelo no tiene tipos de Refuerzo de camino");
                    XYZ g0 = Pt(pth.Pts[0]), g1 = Pt(pth.Pts[1]);
                    // El camino tiene que apoyar: no vale un tramo degenerado por redondeo.
                    if (g0.DistanceTo(g1) < 0.05) throw new InvalidOperationException("apoyo demasiado corto");
                    // Centro de los extremos de las barras de esta marca.
                    var vp = family.SelectMany(s => new[] { Pt(s.Pts.First()), Pt(s.Pts.Last()) }).ToList();
                    XYZ vC = vp.Count > 0 ? new XYZ(vp.Average(p => p.X), vp.Average(p => p.Y), vp.Average(p => p.Z)) : (g0 + g1) / 2;

                    PathReinforcement path = null;
                    foreach (bool flip in new[] { pth.Flip, !pth.Flip })
                    {
                        path = PathReinforcement.Create(doc, host,
                            new List<Curve> { Line.CreateBound(g0, g1) },
                            flip, pType,
                            Nearest(barTypes, pth.Dia).Id,
                            pth.HookA > 0 && hook90 != null ? hook90.Id : ElementId.InvalidElementId,
                            pth.HookB > 0 && hook90 != null ? hook90.Id : ElementId.InvalidElementId);
                        SetP(path, pth.S / FT, "PATH_REIN_SPACING");
                        SetP(path, pth.Len / FT, "PATH_REIN_LENGTH_1");
                        doc.Regenerate();
                        var ob = path.get_BoundingBox(null);
                        if (ob == null) break;
                        // Vale el sentido en que el centro del camino queda, en planta y a lo ancho del
                        // apoyo, a menos de un tercio de su largo del centro de las barras.
                        XYZ mid = (ob.Min + ob.Max) / 2;
                        XYZ W = new XYZ(g1.X - g0.X, g1.Y - g0.Y, 0).Normalize();
                        XYZ Inw = XYZ.BasisZ.CrossProduct(W);
                        if (Math.Abs(new XYZ(mid.X - vC.X, mid.Y - vC.Y, 0).DotProduct(Inw)) < pth.Len / FT / 3) break;
                        doc.Delete(path.Id); path = null;
                    }
                    if (path == null) throw new InvalidOperationException("no se pudo orientar hacia el claro");
                    // Un bastón de arriba se queda arriba: la caja de encuadre indica el lado de la losa
                    // donde quedó el cuerpo, y si quedó abajo se cambia de cara.
                    var bb = path.get_BoundingBox(null);
                    if (bb != null && pth.Face == "top" && bb.Max.Z * FT < slabTop - 6)
                    {
                        var pf = Bip(path, "PATH_REIN_FACE_SLAB");
                        if (pf != null && !pf.IsReadOnly) { pf.Set(pf.AsInteger() == 0 ? 1 : 0); doc.Regenerate(); }
                    }
                    SetP(path, $"Seldezo · {pth.Mark}", "ALL_MODEL_INSTANCE_COMMENTS");
                    SetP(path, ps.Tag, "NUMBER_PARTITION_PARAM");
                    res.Sets++; res.Created += family.Sum(s => Math.Max(1, s.N));
                    res.Shapes[pth.Mark] = "Refuerzo de camino";
                }
                catch (Exception ex)
                {
                    res.Warnings.Add($"{ps.Tag}: bastones {pth.Mark} como juegos ({ex.Message}).");
                    foreach (var s in family) { try { makeSet(host, s, ps.Tag); } catch (Exception e2) { res.Errors.Add(new ApplyError { Uid = ps.Uid, Mark = s.Mark, Msg = e2.Message }); } }
                }
            }

            // 4. El resto, en juegos (sobre todo las de diseño con curvas o radios).
            foreach (var s in ps.Sets)
                try { makeSet(host, s, ps.Tag); }
                catch (Exception e) { res.Errors.Add(new ApplyError { Uid = ps.Uid, Mark = s.Mark, Msg = e.Message }); }

            if (ps.Labels != null)
            {
                Params.Set(host, Params.Marca, ps.Labels.Marca ?? ps.Tag);
                Params.Set(host, Params.Seccion, ps.Labels.Seccion);
                Params.Set(host, Params.Armado, ps.Labels.Armado);
                Params.SetEtiqueta(host, string.IsNullOrEmpty(ps.Labels.Seccion) ? (ps.Labels.Marca ?? ps.Tag)
                                                                                  : $"{ps.Labels.Marca ?? ps.Tag} · {ps.Labels.Seccion}");
            }
            if (!string.IsNullOrEmpty(ps.Design))
                try { Storage.Write(host, ps.Design); } catch (Exception e) { res.Warnings.Add($"{ps.Tag}: no se guardó el armado en la losa: {e.Message}"); }
        }
    }
}
