/*
 * Reads structural elements from the open Revit model into plain objects for a caller to
 * serialize, and creates and removes test columns and beams. Every public method takes the active
 * document from the UIApplication and throws InvalidOperationException when none is open. Lengths
 * arrive in centimetres and become Revit's internal feet through FT, while P turns model points
 * back into centimetres. CreateTest writes TestTag into each new instance's comments, and
 * DeleteTest finds elements by that exact comment, so the two work as a pair. Rebars groups the
 * document's warnings by element before walking each host's bars.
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
    /// Lectura del modelo de Revit: elementos estructurales, sus parámetros y el armado que alojan,
    /// además de la creación y el borrado de elementos de prueba.
    /// </summary>
    public static class Inspect
    {
        // cm por pie
        private const double FT = 30.48;
        /// <summary>
        /// DeleteTest matches this value exactly, so it removes any element whose comments equal
        /// it, whether CreateTest placed it or it was typed in by hand.
        /// </summary>
        private const string TestTag = "SeldezoTest";   // marca de lo que la interfaz deja en el modelo

        /// <summary>
        /// Layout read by CreateTest. Beams pairs are zero-based indices into Cols in list order,
        /// so {0, 2} joins the first and third column at column-top height. Free coordinates are
        /// absolute in x and y, but z is measured from the lowest level's elevation.
        /// </summary>
        public class TestSpec
        {
            public List<double[]> Cols  { get; set; } = new(); // x y          en cm
            public List<int[]>    Beams { get; set; } = new(); // índice de columna a columna
            public List<double[]> Free  { get; set; } = new(); // x1 y1 z1 x2 y2 z2 en cm
            public double H { get; set; } = 300;               // altura de las columnas en cm
        }

        /// <summary>
        /// One bar set as reported by Rebars. Curves holds one point list per centerline curve of
        /// the first bar position, and Warnings collects both read errors and model warnings naming
        /// this bar.
        /// </summary>
        public class RebarInfo
        {
            public long   Id     { get; set; }
            public string Mark   { get; set; } = "";
            public double DiaMm  { get; set; }
            public int    Positions { get; set; }
            public string Comment    { get; set; } = "";
            public string BarType    { get; set; } = "";
            public List<List<double[]>> Curves { get; set; } = new(); // puntos x y z en cm
            public List<string> Warnings { get; set; } = new();
        }

        /// <summary>
        /// One entry per requested UniqueId, kept in request order. Min and Max stay null when the
        /// host has no bounding box, and Error is set when the host is missing or hosts no
        /// reinforcement. Total counts every rebar in the host, while Rebars holds only those that
        /// Extract.SeldezoRebars returns.
        /// </summary>
        public class HostInfo
        {
            public string Uid  { get; set; } = "";
            public string Mark { get; set; } = "";
            public double[] Min { get; set; }
            public double[] Max { get; set; }
            public int Total   { get; set; }
            public string Error { get; set; }
            public List<RebarInfo> Rebars { get; set; } = new();
        }

        /// <summary>
        /// Despite its name, gathers structural columns, framing, floors whose structural flag is
        /// 1, structural foundations and every wall instance with no structural filter. It then
        /// hands the combined ids and the Revit version to Extract.FromIds.
        /// </summary>
        public static Snapshot AllColumns(UIApplication app)
        {
            var doc = (app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.")).Document;
            var ids = new List<ElementId>();
            ids.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().ToElementIds());
            ids.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().ToElementIds());
            ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType().Where(f => f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1).Select(f => f.Id));
            ids.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().ToElementIds());
            ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElementIds());
            return Extract.FromIds(doc, ids, app.Application.VersionNumber);
        }

        /// <summary>
        /// Dumps raw parameters: each found host, then at most two area reinforcements, two path
        /// reinforcements and one rebar that it hosts. Unknown uids are skipped without an entry,
        /// so the result can be shorter than the input.
        /// </summary>
        public static object ParamsOf(UIApplication app, List<string> uids)
        {
            Document doc = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.");
            var outp = new List<object>();
            void add(Element e, string role)
            {
                var ps = new List<object>();
                foreach (Parameter p in e.Parameters)
                {
                    // Shared and project parameters have no built-in id, so they get an empty bip
                    // string rather than an enum name.
                    BuiltInParameter bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                    string val = null;
                    // Strings are read raw, and other storage types use the display-formatted
                    // value with units. A parameter that throws keeps a null value instead of
                    // aborting the dump.
                    try { val = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(); } catch { }
                    ps.Add(new { name = p.Definition?.Name, bip = bip == BuiltInParameter.INVALID ? "" : bip.ToString(), value = val });
                }
                outp.Add(new { uid = e.UniqueId, id = e.Id.Value, role, category = e.Category?.Name, parameters = ps });
            }
            foreach (string uid in uids)
            {
                Element h = doc.GetElement(uid);
                if (h == null) continue;
                add(h, "host");
                RebarHostData d = RebarHostData.GetRebarHostData(h);
                if (d != null)
                {
                    foreach (AreaReinforcement ar in d.GetAreaReinforcementsInHost().Take(2)) add(ar, "area");
                    foreach (PathReinforcement pr in d.GetPathReinforcementsInHost().Take(2)) add(pr, "path");
                    foreach (Rebar br in d.GetRebarsInHost().Take(1)) add(br, "rebar");
                }
            }
            return outp;
        }

        /// <summary>Crea columnas y vigas de prueba sobre el nivel más bajo y deja en sus comentarios
        /// la marca de la interfaz, para que DeleteTest pueda quitarlas todas y solo ellas. Devuelve
        /// las familias que usó.</summary>
        public static Dictionary<string, object> CreateTest(UIApplication app, TestSpec spec)
        {
            Document doc = (app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto.")).Document;

            // The lowest level by elevation hosts everything. Columns use it as both base and top
            // level, so their height comes entirely from the top offset.
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault()
                        ?? throw new InvalidOperationException("El modelo no tiene niveles.");

            FamilySymbol Pick(BuiltInCategory cat)
            {
                var list = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat).Cast<FamilySymbol>().ToList();
                // Prefers a symbol whose family's structural material is concrete, then the first
                // symbol of the category, then null, which the callers turn into an error.
                return list.FirstOrDefault(f => f.Family?.StructuralMaterialType == StructuralMaterialType.Concrete) ?? list.FirstOrDefault();
            }
            FamilySymbol colSym  = Pick(BuiltInCategory.OST_StructuralColumns) ?? throw new InvalidOperationException("No hay familias de columna estructural cargadas.");
            FamilySymbol beamSym = Pick(BuiltInCategory.OST_StructuralFraming) ?? throw new InvalidOperationException("No hay familias de viga estructural cargadas.");

            var created = new List<string>();
            // spec.H in cm becomes feet: the default 300 gives about 9.84 ft, used both as the
            // column top offset and as the beam height above the level.
            double elev = level.Elevation, topOff = spec.H / FT;

            // Shared by index beams and free beams, so each one gets the tag and lands in created.
            void Beam(XYZ a, XYZ b)
            {
                FamilyInstance inst = doc.Create.NewFamilyInstance(Line.CreateBound(a, b), beamSym, level, StructuralType.Beam);
                inst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(TestTag);
                created.Add(inst.UniqueId);
            }

            using (Transaction t = new(doc, "Seldezo · elementos de prueba"))
            {
                t.Start();
                // An inactive symbol has to be activated inside the transaction before instances
                // of it can be placed.
                if (!colSym.IsActive)  colSym.Activate();
                if (!beamSym.IsActive) beamSym.Activate();

                var pts = new List<XYZ>();
                foreach (double[] c in spec.Cols)
                {
                    // Converts cm to feet, so x 600 becomes about 19.69 ft; z is the level
                    // elevation, not zero.
                    XYZ p = new(c[0] / FT, c[1] / FT, elev);
                    FamilyInstance col = doc.Create.NewFamilyInstance(p, colSym, level, StructuralType.Column);
                    col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(level.Id);
                    col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(topOff);
                    col.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(TestTag);
                    pts.Add(p);
                    created.Add(col.UniqueId);
                }
                foreach (int[] b in spec.Beams)
                {
                    // An index outside Cols throws here, and the transaction is then disposed
                    // uncommitted, so nothing from this call stays in the model.
                    XYZ a = pts[b[0]], c = pts[b[1]];
                    Beam(new XYZ(a.X, a.Y, elev + topOff), new XYZ(c.X, c.Y, elev + topOff));
                }
                foreach (double[] f in spec.Free)
                    Beam(new XYZ(f[0] / FT, f[1] / FT, elev + f[2] / FT), new XYZ(f[3] / FT, f[4] / FT, elev + f[5] / FT));
                t.Commit();
            }
            return new Dictionary<string, object>
            {
                ["ok"]     = true,
                ["created"] = created,
                ["column"] = colSym.FamilyName + " : " + colSym.Name,
                ["beam"]   = beamSym.FamilyName + " : " + beamSym.Name,
                ["level"]  = level.Name,
            };
        }

        /// <summary>Borra cuanto lleve la marca de la interfaz.</summary>
        public static Dictionary<string, object> DeleteTest(UIApplication app)
        {
            Document doc = (app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto.")).Document;
            // Scans every non-type element, not only columns and beams, and requires an exact
            // match; a missing comment compares as an empty string.
            var ids = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                        .Where(e => (e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "") == TestTag)
                        .Select(e => e.Id).ToList();
            using (Transaction t = new(doc, "Seldezo · borrar prueba"))
            {
                t.Start();
                // The transaction is committed even when nothing matched. The deleted count
                // reports the matched ids, not any dependent elements Revit removes along with
                // them.
                if (ids.Count > 0) doc.Delete(ids);
                t.Commit();
            }
            return new Dictionary<string, object> { ["ok"] = true, ["deleted"] = ids.Count };
        }

        /// <summary>
        /// Converts feet to cm rounded to two decimals, so 1 ft gives 30.48.
        /// </summary>
        private static double[] P(XYZ p) =>
            new[] { Math.Round(p.X * FT, 2), Math.Round(p.Y * FT, 2), Math.Round(p.Z * FT, 2) };

        public static List<HostInfo> Rebars(UIApplication app, List<string> uids)
        {
            Document doc = (app.ActiveUIDocument ?? throw new InvalidOperationException("No hay un modelo abierto.")).Document;
            // qué avisos lleva cada armado, para leer a la vista por qué no genera
            var warnByEl = new Dictionary<long, List<string>>();
            // If warnings cannot be read, the map stays empty rather than stopping the inspection.
            try
            {
                foreach (FailureMessage fm in doc.GetWarnings())
                    foreach (ElementId id in fm.GetFailingElements())
                    {
                        // One warning can name several elements, so each failing id gets its own
                        // copy of the text.
                        if (!warnByEl.TryGetValue(id.Value, out var l)) warnByEl[id.Value] = l = new List<string>();
                        l.Add(fm.GetDescriptionText());
                    }
            }
            catch { }
            var outp = new List<HostInfo>();
            foreach (string uid in uids)
            {
                // Added before any check, so every uid yields exactly one entry, in input order.
                var hi = new HostInfo { Uid = uid };
                outp.Add(hi);
                Element host = doc.GetElement(uid);
                if (host == null) { hi.Error = "no existe"; continue; }
                hi.Mark = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
                BoundingBoxXYZ bb = host.get_BoundingBox(null);
                if (bb != null) { hi.Min = P(bb.Min); hi.Max = P(bb.Max); }
                RebarHostData d = RebarHostData.GetRebarHostData(host);
                if (d == null) { hi.Error = "no aloja armado"; continue; }
                var all = d.GetRebarsInHost();
                hi.Total = all.Count;
                foreach (Rebar br in Extract.SeldezoRebars(host))
                {
                    var r = new RebarInfo { Id = br.Id.Value,
                        Mark    = br.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                        Comment = br.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "" };
                    try
                    {
                        // Nominal diameter in feet times 304.8 gives mm, so 0.05 ft becomes 15.24.
                        if (doc.GetElement(br.GetTypeId()) is RebarBarType t) { r.BarType = t.Name; r.DiaMm = Math.Round(t.BarNominalDiameter * 304.8, 2); }
                        r.Positions = br.NumberOfBarPositions;
                        // Hooks and bend arcs are kept and self-intersections are not adjusted.
                        // Position index 0 reads only the first bar of the set, and each curve is
                        // tessellated into cm points.
                        foreach (Curve c in br.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0))
                            r.Curves.Add(c.Tessellate().Select(P).ToList());
                    }
                    catch (Exception ex) { r.Warnings.Add(ex.Message); }
                    // Distinct drops repeated texts when several warnings of the same kind name
                    // this bar.
                    if (warnByEl.TryGetValue(br.Id.Value, out var w)) r.Warnings.AddRange(w.Distinct());
                    hi.Rebars.Add(r);
                }
            }
            return outp;
        }
    }
}
