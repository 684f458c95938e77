/*
 * Builds a structural frame in the open Revit document from an imported analysis model: levels,
 * grids, concrete columns and beams, and steel members. Build works in two transactions. The first
 * creates levels and grids, then places concrete members with types from TypeFor. The second
 * places steel members through SteelType, or as direct-shape solids from SteelSolid when no family
 * matches. Each placed element gets its source id behind a fixed Mark prefix, so a later pass
 * finds it and reuses it. Build returns the id-to-UniqueId map, counts and notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace NorviNix
{
    /// <summary>
    /// Construye en Revit el modelo estructural de ETABS (niveles, ejes, columnas, vigas y perfiles
    /// de acero). Cada elemento queda marcado con su identificador de ETABS, de modo que las
    /// siguientes pasadas lo reutilizan en vez de duplicarlo.
    ///
    /// Geometría entra en cm y se convierte a pies internos (1 ft = 30.48 cm).
    /// </summary>
    public static class EtabsBuild
    {
        const double FT = 30.48;                      // cm por pie

        /// <summary>
        /// Converts a 3-element cm array to a Revit point in feet; only indexes 0–2 are read.
        /// </summary>
        static XYZ P(double[] p) => new XYZ(p[0] / FT, p[1] / FT, p[2] / FT);   // cm → ft

        // Parámetros de tamaño habituales en familias de concreto (b/h, Width/Depth, Ancho/Peralte…)
        static readonly string[][] SizeNames =
        {
            new[] { "b", "h" }, new[] { "Width", "Depth" }, new[] { "Ancho", "Peralte" },
            new[] { "b", "d" }, new[] { "B", "H" }, new[] { "Anchura", "Altura" },
        };

        /// Tipo de familia para una sección: reutiliza/duplica la familia rectangular de concreto
        /// y le da las dimensiones (en cm, convertidas a pies). Los elementos de un mismo
        /// tamaño comparten tipo.
        static FamilySymbol TypeFor(Document doc, List<FamilySymbol> syms, double b, double h,
                                    List<string> notes, string want = null)
        {
            // Default name comes from the rounded size, so b=30.2, h=59.8 gives "30x60";
            // Math.Round uses banker's rounding by default, so 30.5 becomes "30".
            string name = string.IsNullOrWhiteSpace(want) ? $"{Math.Round(b)}x{Math.Round(h)}" : want.Trim();
            // 0) si la sección viene nombrada, el tipo de ese nombre manda
            FamilySymbol same = string.IsNullOrWhiteSpace(want) ? null : syms.FirstOrDefault(s => s.Name == name);
            // A named section reuses an existing type of that exact name, without checking its
            // dimensions.
            if (same != null) return same;

            // Size matching runs only for unnamed sections; a named section with no matching type
            // falls through to duplication.
            if (string.IsNullOrWhiteSpace(want))    // tipo existente del mismo tamaño (sólo si no se nombró uno)
                foreach (var s in syms)
                    foreach (var pn in SizeNames)
                    {
                        var pb = s.LookupParameter(pn[0]); var ph = s.LookupParameter(pn[1]);
                        // Parameters are stored in feet, so they are converted back to cm and
                        // compared within 0.5 cm; a type with b = 0.984 ft (29.99 cm) matches a
                        // requested b of 30.
                        if (pb != null && ph != null && Math.Abs(pb.AsDouble() * FT - b) < 0.5 && Math.Abs(ph.AsDouble() * FT - h) < 0.5)
                            return s;
                    }

            // The template for new types is the first symbol that has any recognised width/depth
            // pair.
            FamilySymbol baseType = syms.FirstOrDefault(s => SizeNames.Any(pn => s.LookupParameter(pn[0]) != null && s.LookupParameter(pn[1]) != null));
            if (baseType == null)
            {
                notes.Add("La familia no tiene parámetros de ancho y peralte reconocibles (b/h, Width/Depth…).");
                // Without such a template, the first candidate is returned unsized and a note is
                // left. This is null only if syms is empty.
                return syms.FirstOrDefault();
            }

            // Avoids name clashes: if "30x60" exists the duplicate is "30x60 (2)", then "30x60
            // (3)"; k starts at 1, so the first suffix is 2.
            string nm = name; int k = 1;
            while (syms.Any(s => s.Name == nm)) nm = $"{name} ({++k})";
            var dup = baseType.Duplicate(nm) as FamilySymbol;
            // The type-name parameter is also set when it is writable; any failure is ignored
            // because Duplicate already gave the name.
            try { var np = dup.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM); if (np != null && !np.IsReadOnly) np.Set(nm); } catch { }
            // Only the first pair with both parameters writable is set, in SizeNames order.
            foreach (var pn in SizeNames)
            {
                var pb = dup.LookupParameter(pn[0]); var ph = dup.LookupParameter(pn[1]);
                if (pb != null && ph != null && !pb.IsReadOnly && !ph.IsReadOnly)
                { pb.Set(b / FT); ph.Set(h / FT); break; }
            }
            // Adding the new type to the shared list lets later members of the same size or name
            // in this Build call find it and not duplicate it again.
            syms.Add(dup);
            return dup;
        }

        /// Tipos candidatos de una categoría, primero los de la familia preferida.
        /// Si no hay ninguna de ésas, sólo se aceptan familias estructurales de concreto
        /// con parámetros de ancho y peralte reconocibles.
        static List<FamilySymbol> Family(Document doc, BuiltInCategory cat, params string[] prefer)
        {
            // All loaded types of the category. The preferred family names are tried in the order
            // given, case-insensitively, and the first family with any types wins.
            var all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                .Cast<FamilySymbol>().ToList();
            foreach (var p in prefer)
            {
                var f = all.Where(s => s.FamilyName.Equals(p, StringComparison.OrdinalIgnoreCase)).ToList();
                if (f.Count > 0) return f;
            }
            // cualquier familia estructural de concreto
            var conc = all.Where(s => s.Family != null && s.Family.StructuralMaterialType == StructuralMaterialType.Concrete
                                      && SizeNames.Any(pn => s.LookupParameter(pn[0]) != null && s.LookupParameter(pn[1]) != null)).ToList();
            // Falls back to concrete families with recognised size parameters, but keeps only the
            // types of the first such family, so every new type comes from one family.
            if (conc.Count > 0) return conc.Where(s => s.FamilyName == conc[0].FamilyName).ToList();
            return new List<FamilySymbol>();
        }

        /// <summary>
        /// Z is the story elevation in cm; Build turns each story into a level.
        /// </summary>
        public class Story { public string Name { get; set; } public double Z { get; set; } }            // cm
        /// <summary>
        /// Column input: Base is the bottom point in cm, L the height in cm, B and H the section
        /// size in cm. Ax supplies the plan rotation through its first two components. Type
        /// optionally names the Revit type.
        /// </summary>
        public class Col
        {
            public string Uid { get; set; } public string Mark { get; set; }
            public double[] Base { get; set; } public double[] Ax { get; set; }
            public double B { get; set; } public double H { get; set; } public double L { get; set; }
            public string Type { get; set; }
        }
        /// <summary>
        /// Beam input: A and B are the end points in cm, W and D the section width and depth in cm.
        /// </summary>
        public class Beam
        {
            public string Uid { get; set; } public string Mark { get; set; }
            public double[] A { get; set; } public double[] B { get; set; }
            public double W { get; set; } public double D { get; set; }
            public string Type { get; set; }
        }
        /// <summary>
        /// Grid line between two points in cm; it is only created when no grid of that Name exists.
        /// </summary>
        public class GridLine { public string Name { get; set; } public double[] A { get; set; } public double[] B { get; set; } }   // cm

        /// <summary>
        /// Full build payload. Every list starts empty so a missing section still iterates safely.
        /// </summary>
        public class Request
        {
            public List<Story>    Stories { get; set; } = new List<Story>();
            public List<Col>      Columns { get; set; } = new List<Col>();
            public List<Beam>     Beams   { get; set; } = new List<Beam>();
            public List<GridLine> Grids   { get; set; } = new List<GridLine>();
            public List<Steel>    Steel   { get; set; } = new List<Steel>();   // perfiles de acero
        }

        /// Crea niveles/ejes/columnas/vigas y devuelve el uid de cada elemento en vuelo.
        public static Dictionary<string, object> Build(UIApplication app, Request rq)
        {
            // Without an active document Build throws and creates nothing.
            var doc = (app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.")).Document;
            // Notes gather per-element failures and hints; Build returns them de-duplicated and
            // capped at 30.
            var notes = new List<string>();

            var colSyms = Family(doc, BuiltInCategory.OST_StructuralColumns,
                "Seldezo Columna Rectangular", "Concrete-Rectangular-Column", "M_Concrete-Rectangular-Column");
            var beamSyms = Family(doc, BuiltInCategory.OST_StructuralFraming,
                "Seldezo Trabe Concreto", "Concrete-Rectangular Beam", "M_Concrete-Rectangular Beam");

            // Fails early only when the request actually has columns (or, below, beams) and no
            // usable family was found.
            if (rq.Columns.Count > 0 && colSyms.Count == 0)
                return new Dictionary<string, object> { ["ok"] = false,
                    ["error"] = "No hay una familia de columna de concreto rectangular cargada en el modelo (p. ej. Concrete-Rectangular-Column)." };
            if (rq.Beams.Count > 0 && beamSyms.Count == 0)
                return new Dictionary<string, object> { ["ok"] = false,
                    ["error"] = "No hay una familia de viga de concreto rectangular cargada en el modelo (p. ej. Concrete-Rectangular Beam)." };

            // lo ya creado por Seldezo (se reutiliza)
            var existing = new Dictionary<string, Element>();
            // Indexes column and framing instances carrying the Mark prefix. Substring(14) removes
            // the 14-character prefix, leaving the source id as the key; a duplicated key keeps
            // the last element seen.
            foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                                   .OfCategory(BuiltInCategory.OST_StructuralColumns)
                                   .ToElements().Concat(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                                   .OfCategory(BuiltInCategory.OST_StructuralFraming).ToElements()))
            {
                string mk = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
                if (mk.StartsWith("Seldezo ETABS:")) existing[mk.Substring(14)] = el;
            }

            // Maps each request Uid to the Revit UniqueId, whether created or reused.
            var map = new Dictionary<string, string>();
            // Ids of family instances, created or reused, handed to Extract.FromIds at the end.
            var ids = new List<ElementId>();
            int created = 0, reused = 0, nLv = 0, nGrid = 0;

            using (var tx = new Transaction(doc, "Seldezo · modelo de ETABS"))
            {
                tx.Start();
                var fho = tx.GetFailureHandlingOptions();
                // Quiet deletes warnings during commit so they don't stop the batch; errors are
                // left to Revit's normal handling.
                fho.SetFailuresPreprocessor(new Quiet());
                tx.SetFailureHandlingOptions(fho);

                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                // Reuses any level within 1 cm of the requested elevation. A new level is appended
                // to the list, so later stories and members see it.
                Level EnsureLevel(double zcm, string name)
                {
                    var l = levels.FirstOrDefault(x => Math.Abs(x.Elevation * FT - zcm) < 1.0);
                    if (l != null) return l;
                    l = Level.Create(doc, zcm / FT);         // creado por Revit a esa elevación exacta
                    nLv++;
                    // The rename sits in a try, so a rejected name keeps Revit's default.
                    try { if (!string.IsNullOrEmpty(name)) l.Name = name; } catch { }
                    levels.Add(l);
                    return l;
                }
                // Nearest level by elevation. With no levels First throws, and the per-element
                // catch turns that into a note.
                Level LevelAt(double zcm) => levels.OrderBy(l => Math.Abs(l.Elevation * FT - zcm)).First();

                // Stories go in ascending elevation.
                foreach (var s in rq.Stories.OrderBy(s => s.Z)) EnsureLevel(s.Z, s.Name);

                // ejes: se reutilizan los del mismo nombre
                var gridsExisting = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(g => g.Name));
                foreach (var g in rq.Grids)
                    if (!gridsExisting.Contains(g.Name))
                    {
                        // A failure on one grid is noted and the loop continues with the next.
                        try { Grid.Create(doc, Line.CreateBound(P(g.A), P(g.B))).Name = g.Name; gridsExisting.Add(g.Name); nGrid++; }
                        catch (Exception ex) { notes.Add($"Eje {g.Name}: {ex.Message}"); }
                    }

                // activar tipos antes de usarlos
                foreach (var s in colSyms.Concat(beamSyms)) if (!s.IsActive) s.Activate();

                // ── COLUMNAS ──
                foreach (var c in rq.Columns)
                {
                    // Replace strips the source prefix from the Uid so the key matches the one
                    // stored in the Mark.
                    string ek = c.Uid.Replace("etabs:", "");
                    // A matched element is reused as it is: mapped and counted, but not moved or
                    // resized.
                    if (existing.TryGetValue(ek, out var old)) { map[c.Uid] = old.UniqueId; ids.Add(old.Id); reused++; continue; }
                    try
                    {
                        var sym = TypeFor(doc, colSyms, c.B, c.H, notes, c.Type);
                        var lb = LevelAt(c.Base[2]);
                        var lt = LevelAt(c.Base[2] + c.L);
                        // When the top snaps to the base level, the next level up is used instead.
                        // For example, with levels at 0 and 700 cm and a column 0–300 cm,
                        // LevelAt(300) returns 0, so the top becomes 700 with a −400 cm offset.
                        if (lt.Id == lb.Id) lt = levels.Where(l => l.Elevation > lb.Elevation + 0.01).OrderBy(l => l.Elevation).FirstOrDefault() ?? lb;
                        // Placed at the base level's elevation. The offsets below move the base
                        // and top to the exact cm heights, e.g. a base at 15 cm over level 0 gets
                        // a 15/30.48 ft offset.
                        var org = new XYZ(c.Base[0] / FT, c.Base[1] / FT, lb.Elevation);
                        var fi = doc.Create.NewFamilyInstance(org, sym, lb, StructuralType.Column);
                        fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(c.Base[2] / FT - lb.Elevation);
                        fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(lt.Id);
                        fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set((c.Base[2] + c.L) / FT - lt.Elevation);
                        // Plan angle of the local axis: Ax = (0,1,0) gives π/2, a 90° turn about
                        // the vertical line through the insertion point. Angles under 1e-4 rad are
                        // skipped.
                        double rot = Math.Atan2(c.Ax[1], c.Ax[0]);     // eje local x -> dirección del eje del pilar
                        if (Math.Abs(rot) > 1e-4)
                            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(org, org + XYZ.BasisZ), rot);
                        // This prefixed Mark is what the reuse lookup reads on the next pass.
                        fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("Seldezo ETABS:" + ek);
                        // The user-visible Mark text goes to the built-in DOOR_NUMBER parameter,
                        // since ALL_MODEL_MARK holds the key.
                        fi.get_Parameter(BuiltInParameter.DOOR_NUMBER)?.Set(c.Mark);
                        map[c.Uid] = fi.UniqueId; ids.Add(fi.Id); created++;
                    }
                    catch (Exception ex) { notes.Add($"Columna {c.Mark}: {ex.Message}"); }
                }

                // ── VIGAS ──
                foreach (var b in rq.Beams)
                {
                    string ek = b.Uid.Replace("etabs:", "");
                    if (existing.TryGetValue(ek, out var old)) { map[b.Uid] = old.UniqueId; ids.Add(old.Id); reused++; continue; }
                    try
                    {
                        var sym = TypeFor(doc, beamSyms, b.W, b.D, notes, b.Type);
                        // A beam is hosted on the level nearest its higher end.
                        var level = LevelAt(Math.Max(b.A[2], b.B[2]));
                        // A line-based placement, so sloped beams follow their end points exactly.
                        var fi = doc.Create.NewFamilyInstance(Line.CreateBound(P(b.A), P(b.B)), sym, level, StructuralType.Beam);
                        fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("Seldezo ETABS:" + ek);
                        fi.get_Parameter(BuiltInParameter.DOOR_NUMBER)?.Set(b.Mark);
                        map[b.Uid] = fi.UniqueId; ids.Add(fi.Id); created++;
                    }
                    catch (Exception ex) { notes.Add($"Trabe {b.Mark}: {ex.Message}"); }
                }

                // Steel starts after this commit. It re-reads levels, so it sees the levels
                // created here.
                tx.Commit();
            }
            // ── PERFILES DE ACERO (en su propia transacción) ──
            int steelN = 0, solidN = 0;
            // Skipped when the request has no steel.
            if (rq.Steel != null && rq.Steel.Count > 0)
            using (var txs = new Transaction(doc, "Seldezo · perfiles de ETABS"))
            {
                txs.Start();
                var fho = txs.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new Quiet());
                txs.SetFailureHandlingOptions(fho);

                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                Level LevelAt(double zcm) => levels.OrderBy(l => Math.Abs(l.Elevation * FT - zcm)).First();

                // perfiles «sin familia»: se reutilizan entre pasadas
                var existSol = new Dictionary<string, Element>();
                // Solids from earlier passes are direct shapes, which the instance lookup above
                // does not include, so they are indexed separately by the same key.
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements())
                {
                    string mk = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
                    if (mk.StartsWith("Seldezo ETABS:")) existSol[mk.Substring(14)] = el;
                }

                // formas sin familia cargada (se crearon como sólidos): se avisan al final
                var missing = new SortedSet<string>();

                foreach (var st in rq.Steel)
                {
                    string ek = st.Uid.Replace("etabs:", "");
                    // Steel reuse checks both the instance index, built before the first
                    // transaction, and the solid index.
                    if (existing.TryGetValue(ek, out var old) || existSol.TryGetValue(ek, out old))
                    { map[st.Uid] = old.UniqueId; if (!(old is DirectShape)) ids.Add(old.Id); reused++; continue; }
                    // Only the exact role "column" is placed as a column; any other role goes to
                    // framing.
                    bool col = st.Role == "column";
                    try
                    {
                        // A null type means no family of this shape is loaded, and the member
                        // falls back to a solid.
                        var sym = SteelType(doc, st, col);
                        if (sym != null)
                        {
                            // Types are activated here because SteelType may return an inactive or
                            // newly duplicated type.
                            if (!sym.IsActive) sym.Activate();
                            FamilyInstance fi;
                            if (col)
                            {
                                // Orders the ends by height so the lower one is the base,
                                // whichever way the member was drawn.
                                var low = st.A[2] <= st.B[2] ? st.A : st.B;
                                var top = st.A[2] <= st.B[2] ? st.B : st.A;
                                var lb = LevelAt(low[2]);
                                var lt = LevelAt(top[2]);
                                // Same one-level escape as for concrete columns when both ends
                                // snap to one level.
                                if (lt.Id == lb.Id) lt = levels.Where(l => l.Elevation > lb.Elevation + 0.01).OrderBy(l => l.Elevation).FirstOrDefault() ?? lb;
                                fi = doc.Create.NewFamilyInstance(new XYZ(low[0] / FT, low[1] / FT, lb.Elevation), sym, lb, StructuralType.Column);
                                fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(low[2] / FT - lb.Elevation);
                                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(lt.Id);
                                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(top[2] / FT - lt.Elevation);
                            }
                            else
                            {
                                // Only the role "brace" becomes a brace; every other non-column
                                // role becomes a beam.
                                fi = doc.Create.NewFamilyInstance(Line.CreateBound(P(st.A), P(st.B)), sym, LevelAt(Math.Max(st.A[2], st.B[2])),
                                    st.Role == "brace" ? StructuralType.Brace : StructuralType.Beam);
                            }
                            fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("Seldezo ETABS:" + ek);
                            fi.get_Parameter(BuiltInParameter.DOOR_NUMBER)?.Set(st.Mark);
                            map[st.Uid] = fi.UniqueId; ids.Add(fi.Id); steelN++;
                        }
                        else
                        {
                            var ds = SteelSolid(doc, st);
                            // Solids are mapped but not added to ids. Their shape code is recorded
                            // for the note. A null result (member shorter than 0.01 ft) records
                            // nothing.
                            if (ds != null) { map[st.Uid] = ds.UniqueId; solidN++; missing.Add(st.Shape); }
                        }
                    }
                    catch (Exception ex) { notes.Add($"Perfil {st.Mark} ({st.Name}): {ex.Message}"); }
                }
                txs.Commit();
                // avisos después del commit
                foreach (var s in missing)
                    notes.Add($"No hay familia cargada para perfiles «{ShapeName(s)}»: se crearon como sólidos (forma directa). Carga la familia (p. ej. {FamilyHint(s)}) y vuelve a crear para que sean perfiles editables.");
            }

            // Only family instances are passed here, together with the Revit version number; its
            // result is returned as snap.
            var snap = Extract.FromIds(doc, ids, app.Application.VersionNumber);

            // created counts concrete members, steel instances and solids together; steel and
            // solids are also reported separately.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["created"] = created + steelN + solidN,
                ["steel"] = steelN,
                ["solids"] = solidN,
                ["reused"] = reused,
                ["levels"] = nLv,
                ["grids"] = nGrid,
                ["map"] = map,
                ["snap"] = snap,
                ["notes"] = notes.Distinct().Take(30).ToList()
            };
        }

        // ───────────────────────── perfiles de acero ─────────────────────────
        public class Steel
        {
            /// <summary>
            /// Steel member input; Uid keys reuse, Name is the section name matched against type
            /// names.
            /// </summary>
            public string Uid { get; set; } public string Mark { get; set; } public string Name { get; set; }
            public string Shape { get; set; }       // forma: I,RHS,CHS,C,L,2L,CF,2CF,ROD
            public double[] A { get; set; } public double[] B { get; set; }                        // cm
            /// <summary>
            /// Section dimensions in cm: D is depth or diameter, Bf flange width, Tf flange
            /// thickness, Tw web or wall thickness. A zero means unknown.
            /// </summary>
            public double D { get; set; } public double Bf { get; set; } public double Tf { get; set; } public double Tw { get; set; }   // cm
            public string Role { get; set; }        // column, brace, beam
        }

        /// <summary>
        /// Readable shape label for the missing-family note; an unknown code is returned unchanged.
        /// </summary>
        static string ShapeName(string s)
        {
            switch (s) { case "I": return "I (W / IPR)"; case "RHS": return "tubo rectangular (HSS / PTR)";
              case "CHS": return "tubo redondo"; case "C": return "canal"; case "L": return "ángulo";
              case "2L": return "doble ángulo"; case "CF": case "2CF": return "polín (lámina)";
              case "ROD": return "redondo"; default: return s; }
        }
        /// <summary>
        /// Suggested family name to load for a shape, used in the same note.
        /// </summary>
        static string FamilyHint(string s)
        {
            switch (s) { case "I": return "W Shapes"; case "RHS": return "HSS-Hollow Structural Section";
              case "CHS": return "Pipe / HSS-Round"; case "C": return "C Shapes"; case "L": return "L-Angle";
              case "2L": return "Double Angle"; case "CF": case "2CF": return "Cold Formed C"; case "ROD": return "Round Bar";
              default: return "la del perfil"; }
        }

        // Palabras clave de la FAMILIA para cada forma, en orden de preferencia (español e inglés).
        static readonly Dictionary<string, string[]> FamWords = new Dictionary<string, string[]>
        {
            ["I"]   = new[] { "W Shapes", "W-Wide Flange", "Wide Flange", "IPR", "W Shape" },
            ["RHS"] = new[] { "HSS-Hollow", "HSS Hollow", "Rectangular HSS", "PTR", "HSS" },
            ["CHS"] = new[] { "Pipe", "HSS-Round", "Round HSS", "Tubo" },
            ["C"]   = new[] { "C Shapes", "C-Channel", "Channel", "Canal" },
            ["L"]   = new[] { "L-Angle", "Angle", "Ángulo", "Angulo" },
            ["2L"]  = new[] { "Double Angle", "LL-", "Doble Ángulo", "Doble Angulo" },
            ["CF"]  = new[] { "Cold", "Polin", "Polín", "Monten" },
            ["2CF"] = new[] { "Cold", "Polin", "Polín", "Monten" },
            ["ROD"] = new[] { "Round Bar", "Redondo", "Rod" },
        };
        // Nombres de TIPO de cada filosofía de parámetros de Revit
        static readonly string[][] SteelParams =
        {
            new[] { "d", "Ht", "H", "Height", "Peralte" },          // peralte / diámetro
            new[] { "bf", "B", "b", "Width", "Ancho" },             // patín / ancho
            new[] { "tf", "Espesor patín" },
            new[] { "tw", "tdes", "t", "tnom", "Espesor" },
        };

        /// <summary>
        /// Comparison key for section names: "W 310×38.7" and "w310x38.7" both become "W310X38.7";
        /// null becomes "".
        /// </summary>
        static string Norm(string n) => (n ?? "").ToUpperInvariant().Replace(" ", "").Replace("×", "X");

        /// Busca el TIPO EXACTO por nombre (preferido: ahí están las dimensiones que Revit espera);
        /// si no existe, duplica un tipo de la familia de esa forma con más tipos y le da las
        /// dimensiones recibidas.
        static FamilySymbol SteelType(Document doc, Steel st, bool col)
        {
            // An unknown or null shape returns null, which sends the member to SteelSolid.
            if (!FamWords.TryGetValue(st.Shape ?? "", out string[] words)) return null;
            // The category follows the role, so a column only matches column families.
            var cat = col ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_StructuralFraming;
            var all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                      .Cast<FamilySymbol>().Where(s => words.Any(w => s.FamilyName.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // un ángulo simple no debe salir de una familia de ángulos dobles:
            if (st.Shape == "L") all = all.Where(s => s.FamilyName.IndexOf("Double", StringComparison.OrdinalIgnoreCase) < 0
                                                      && s.FamilyName.IndexOf("Doble", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            if (all.Count == 0) return null;
            // An exact section-name match wins and keeps the type's own dimensions.
            var exact = all.FirstOrDefault(s => Norm(s.Name) == Norm(st.Name));
            if (exact != null) return exact;
            // de la familia con más tipos (la más completa: tiene el rango de tamaños)
            var grp = all.GroupBy(s => s.FamilyName).OrderByDescending(g => g.Count()).First().ToList();
            string nm = st.Name; int k = 1;
            while (grp.Any(s => s.Name == nm)) nm = $"{st.Name} ({++k})";
            // The duplicate copies the first type of that family and then gets the requested
            // dimensions.
            var dup = grp[0].Duplicate(nm) as FamilySymbol;
            try { var np = dup.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM); if (np != null && !np.IsReadOnly) np.Set(nm); } catch { }
            double[] dims = { st.D, st.Bf, st.Tf, st.Tw };
            for (int i = 0; i < SteelParams.Length; i++)
            {
                // Unknown dimensions (≤ 0) keep the values copied from the template type.
                if (dims[i] <= 0) continue;
                foreach (var pname in SteelParams[i])
                {
                    var p = dup.LookupParameter(pname);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    { try { p.Set(dims[i] / FT); } catch { } break; }
                }
            }
            return dup;
        }

        /// Plan B cuando no hay familia de acero: el perfil como SÓLIDO (forma directa) a lo
        /// largo de su eje. Así el modelo está completo aunque el elemento no sea un pilar/viga
        /// editable de la categoría.
        static DirectShape SteelSolid(Document doc, Steel st)
        {
            // Endpoints in feet; the solid is extruded from A toward B over the full length.
            XYZ p1 = P(st.A), p2 = P(st.B);
            var dir = p2 - p1; double L = dir.GetLength();
            // Members shorter than 0.01 ft (about 0.3 cm) produce no solid and return null.
            if (L < 0.01) return null;
            dir = dir.Normalize();
            // For near-vertical members the cross product with Z would be near zero, so X is used
            // as the reference instead.
            XYZ up = Math.Abs(dir.Z) > 0.95 ? XYZ.BasisX : XYZ.BasisZ;
            var x = up.CrossProduct(dir).Normalize();
            // x and y span the plane normal to the member; for a member along +X, x comes out as
            // +Y and y as +Z, so y points up.
            var y = dir.CrossProduct(x).Normalize();
            // A missing flange width falls back to the depth, giving a square or round outline.
            double d = st.D / FT, bf = (st.Bf > 0 ? st.Bf : st.D) / FT;
            // Thickness has a 0.15 cm floor so walls never collapse to zero.
            double t = Math.Max(st.Tw, 0.15) / FT;
            // The cold-formed lip length defaults to a quarter of the flange width when Tf is
            // missing.
            double lip = (st.Tf > 0 ? st.Tf : st.Bf * 0.25) / FT;
            // Shifting by half the depth along −y puts the top edge (v = +h2) on the member axis;
            // on a horizontal member the section hangs below the axis.
            var o = p1 - y * (d / 2.0);
            var solids = new List<Solid>();
            Exception? failed = null;
            // Each call adds one solid. A failure is stored rather than thrown, so the other
            // pieces can still be built.
            void Extrude(params CurveLoop[] loops) { try { solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(loops.ToList(), dir, L)); } catch (Exception ex) { failed = ex; } }
            double h2 = d / 2.0;
            XYZ Pt(double u, double v) => o + x * u + y * v;
            // Despite its name this builds any closed polygon from u,v pairs, joining the last
            // vertex back to the first through the modulo; four pairs give four edges.
            CurveLoop Rect(params double[] uv)
            {
                var c = new CurveLoop();
                for (int i = 0; i < uv.Length; i += 2)
                {
                    int j = (i + 2) % uv.Length;
                    c.Append(Line.CreateBound(Pt(uv[i], uv[i + 1]), Pt(uv[j], uv[j + 1])));
                }
                return c;
            }
            // A full circle centred on o, built as two half arcs joined end to end.
            CurveLoop Circ(double r) { var c = new CurveLoop();
                c.Append(Arc.Create(o, r, 0, Math.PI, x, y));
                c.Append(Arc.Create(o, r, Math.PI, 2 * Math.PI, x, y)); return c; }

            switch (st.Shape)
            {
                case "ROD": Extrude(Circ(d / 2)); break;
                // The second loop is the hole, leaving a tube with wall t.
                case "CHS": Extrude(Circ(d / 2), Circ(d / 2 - t)); break;
                // Six vertices: a leg of width bf along the bottom and a leg of full depth on the
                // left side.
                case "L":   Extrude(Rect(-bf / 2, -h2, bf / 2, -h2, bf / 2, -h2 + t, -bf / 2 + t, -h2 + t, -bf / 2 + t, h2, -bf / 2, h2)); break;
                case "2L":  // dos ángulos espalda con espalda
                    // s is a 0.5 cm half gap, so the two angles sit 1 cm apart; each angle is w
                    // wide.
                    double s = 0.5 / FT, w = bf / 2 - s;
                    Extrude(Rect(s, -h2, s + w, -h2, s + w, -h2 + t, s + t, -h2 + t, s + t, h2, s, h2));
                    Extrude(Rect(-s - t, -h2 + t, -s - w, -h2 + t, -s - w, -h2, -s, -h2, -s, h2, -s - t, h2));
                    break;
                case "2CF": case "CF":   // polines de lámina, bordes doblados
                    // For the double section each C gets half the total width.
                    double bb = st.Shape == "2CF" ? bf / 2 : bf;
                    // A lipped C: sx sets which way the flanges open and ox the web position; the
                    // lip length is the derived lip.
                    Func<double, double, CurveLoop> Lip = (sx, ox) =>
                        Rect(ox, -h2, ox + sx * bb, -h2, ox + sx * bb, -h2 + lip,
                             ox + sx * (bb - t), -h2 + lip, ox + sx * (bb - t), -h2 + t,
                             ox + sx * t, -h2 + t, ox + sx * t, h2 - t, ox + sx * (bb - t), h2 - t,
                             ox + sx * (bb - t), h2 - lip, ox + sx * bb, h2 - lip, ox + sx * bb, h2, ox, h2);
                    // The double section is two Cs back to back at u = 0; the single C has its web
                    // at −bf/2 and opens toward +u.
                    if (st.Shape == "2CF") { Extrude(Lip(-1, 0)); Extrude(Lip(1, 0)); }
                    else Extrude(Lip(1, -bf / 2));
                    break;
                case "RHS":
                    // Outer rectangle and inner hole inset by t on every side.
                    Extrude(Rect(-bf / 2, -h2, bf / 2, -h2, bf / 2, h2, -bf / 2, h2),
                            Rect(-bf / 2 + t, -h2 + t, -bf / 2 + t, h2 - t, bf / 2 - t, h2 - t, bf / 2 - t, -h2 + t));
                    break;
                default:   // I, C y el resto → sección I
                    // Flange thickness has a 0.3 cm floor; the web of thickness t is centred on u
                    // = 0.
                    double tf = Math.Max(st.Tf, 0.3) / FT;
                    Extrude(Rect(-bf / 2, -h2, bf / 2, -h2, bf / 2, -h2 + tf, t / 2, -h2 + tf,
                                 t / 2, h2 - tf, bf / 2, h2 - tf, bf / 2, h2, -bf / 2, h2,
                                 -bf / 2, h2 - tf, -t / 2, h2 - tf, -t / 2, -h2 + tf, -bf / 2, -h2 + tf));
                    break;
            }
            // Throws only when every extrusion failed; the caller's catch records the message as a
            // note.
            if (solids.Count == 0) throw failed!;   // la causa llega a las notas del llamador
            // Always created in Structural Framing, whatever the role.
            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_StructuralFraming));
            ds.SetShape(solids.Cast<GeometryObject>().ToList());
            try { ds.SetName(st.Name); } catch { }
            // Same key format as family instances, so the direct-shape lookup in Build finds it on
            // the next pass.
            ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("Seldezo ETABS:" + st.Uid.Replace("etabs:", ""));
            ds.get_Parameter(BuiltInParameter.DOOR_NUMBER)?.Set(st.Mark);
            return ds;
        }

        /// <summary>
        /// Failure preprocessor that deletes warnings only and lets processing continue; errors are
        /// left untouched.
        /// </summary>
        internal class Quiet : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (var m in fa.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
