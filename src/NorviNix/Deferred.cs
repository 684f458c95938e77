/*
 * Runs Revit work from outside Revit's API context by queuing an external event. Schedule stores a
 * job kind and two paths in a new handler, raises the event and returns at once; Revit later calls
 * Execute with a live UIApplication. Execute picks a branch by kind, reads any request from
 * inPath, and writes the JSON result or an error object to outPath, so callers learn the outcome
 * only from that file. The two image tests build elements inside a transaction group that is
 * always rolled back, export PNGs next to outPath, and return the build map with image names and
 * bounding boxes added.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace NorviNix
{
    public class Deferred : IExternalEventHandler
    {
        // conservar referencia a los ExternalEvent: si el GC se lleva el handler, la llamada no ejecuta (acceso ilegal en C++)
        static readonly List<ExternalEvent> Keep = new List<ExternalEvent>();
        /// <summary>
        /// Selects the branch in Execute; inPath is a file path for most kinds but a
        /// comma-separated list of sheet numbers for "print" and "dwg".
        /// </summary>
        string kind;
        string inPath;
        string outPath;

        /// <summary>
        /// Returns "programado" before any work runs, so the return value never reflects success;
        /// the result appears in outPath only after Revit processes the event.
        /// </summary>
        public static string Schedule(string kind, string inPath, string outPath)
        {
            var h = new Deferred { kind = kind, inPath = inPath, outPath = outPath };
            var ev = ExternalEvent.Create(h);
            Keep.Add(ev);
            ev.Raise();
            return "programado";
        }

        /// <summary>
        /// Called by Revit on its own thread. Every branch ends by writing to outPath, so a caller
        /// polling for that file gets either the result or an ok=false error.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                object result;
                // Kinds are matched exactly; unknown kinds fall through to the final branch rather
                // than failing.
                if (kind == "etabsimg")
                    result = BuildImage(app, inPath, outPath);
                else if (kind == "confimg")
                    result = ConfImage(app, inPath, outPath);
                else if (kind == "etabs")
                    result = Etabs.Read(new Etabs.EtabsRequest { Path = inPath });
                else if (kind == "print")
                    result = Tools.Print(app.ActiveUIDocument.Document, new Tools.PrintJob
                    {
                        Numbers = inPath.Split(',').ToList(), Pdf = true, Dwg = true,
                        Pattern = "{número} - {nombre} ({fecha})"
                    });
                else if (kind == "dwg")
                    result = Export.Dwg(app, new Export.DwgRequest { Open = false,
                        Numbers = string.IsNullOrEmpty(inPath) ? null : inPath.Split(',').ToList() });
                else
                {
                    // Any other kind treats inPath as a JSON ViewRequest; "preview" goes to
                    // Views.Preview and everything else to Views.Run.
                    var req = Json.Read<ViewRequest>(File.ReadAllText(inPath));
                    result = kind == "preview" ? Views.Preview(app, req) : Views.Run(app, req);
                }
                File.WriteAllText(outPath, Json.Write(result));
            }
            catch (Exception e)
            {
                // Carries the full exception text. The inner catch swallows a failed write, in
                // which case no output file appears at all.
                try { File.WriteAllText(outPath, Json.Write(new Dictionary<string, object> { ["ok"] = false, ["error"] = e.ToString() })); } catch { }
            }
        }

        // prueba de mampostería sobre la estructura ETABS: el documento vuelve intacto y se exportan
        // las vistas 3D ya armadas
        public class ConfTest
        {
            /// <summary>
            /// Each entry is x1,y1,x2,y2 in cm; the entry's position in the list is the wall index
            /// that openings refer to.
            /// </summary>
            public System.Collections.Generic.List<double[]> Walls { get; set; }   // x1,y1,x2,y2 (cm)
            public double T { get; set; } = 15;                                    // cm
            public double H { get; set; } = 260;                                   // cm
            // aberturas: [muro, x, y, altura sobre el nivel] (cm)
            public System.Collections.Generic.List<double[]> Doors { get; set; }
            public System.Collections.Generic.List<double[]> Windows { get; set; }
            /// <summary>
            /// Passed unchanged to EtabsBuild.Build after the walls are created.
            /// </summary>
            public EtabsBuild.Request Build { get; set; }
        }

        /// <summary>
        /// Builds walls and openings, then the ETABS structure, exports four 3D images and collects
        /// bounding boxes, all inside a group that is rolled back in finally; the model returns to
        /// its prior state while the PNG files stay on disk.
        /// </summary>
        static object ConfImage(UIApplication app, string rqPath, string outPath)
        {
            var doc = app.ActiveUIDocument.Document;
            var req = Json.Read<ConfTest>(File.ReadAllText(rqPath));
            using (var tg = new TransactionGroup(doc, "Seldezo · prueba mampostería"))
            {
                tg.Start();
                try
                {
                    List<Wall> walls = new List<Wall>();
                    using (var t = new Transaction(doc, "muros"))
                    {
                        t.Start();
                        var fp = t.GetFailureHandlingOptions();
                        // EtabsBuild.Quiet handles failures raised during this transaction, so
                        // warnings do not block the commit.
                        fp.SetFailuresPreprocessor(new EtabsBuild.Quiet());
                        t.SetFailureHandlingOptions(fp);
                        // Uses the lowest level by elevation; First throws if the document has no
                        // levels, which ends up as the error result.
                        Level lv = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                            .OrderBy(l => l.Elevation).First();
                        WallType basic = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                            .First(w => w.Kind == WallKind.Basic);
                        // Reuses the test wall type by name or duplicates the first basic type,
                        // then overwrites its structure with a single structural layer of
                        // thickness T.
                        WallType wt = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                            .FirstOrDefault(w => w.Name == "Seldezo prueba Block 15") ?? (WallType)basic.Duplicate("Seldezo prueba Block 15");
                        // Dividing cm values by Extract.FT gives Revit internal units; the box
                        // output multiplies by the same constant to return to cm.
                        var cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure,
                            req.T / Extract.FT, ElementId.InvalidElementId);
                        wt.SetCompoundStructure(cs);
                        // Each wall runs from (x1,y1) to (x2,y2) at the level's elevation with
                        // height H, zero offset, not flipped and non-structural.
                        foreach (var w in req.Walls)
                            walls.Add(Wall.Create(doc, Line.CreateBound(
                                new XYZ(w[0] / Extract.FT, w[1] / Extract.FT, lv.Elevation),
                                new XYZ(w[2] / Extract.FT, w[3] / Extract.FT, lv.Elevation)), wt.Id, lv.Id, req.H / Extract.FT, 0, false, false));
                        // Regenerates so the new walls have geometry before doors and windows are
                        // hosted on them.
                        doc.Regenerate();
                        // aberturas alojadas en su muro, con el primer tipo de la categoría
                        Action<List<double[]>, BuiltInCategory> ins = (list, cat) =>
                        {
                            var fam = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                                .OfCategory(cat).Cast<FamilySymbol>().FirstOrDefault();
                            // A category with no loaded family type, or a null list, is skipped
                            // silently.
                            if (fam == null || list == null) return;
                            if (!fam.IsActive) fam.Activate();
                            foreach (var o in list)
                            {
                                // o[0] indexes walls in creation order; an index out of range
                                // throws and the whole test returns the error object.
                                var host = walls[(int)o[0]];
                                var fi = doc.Create.NewFamilyInstance(
                                    new XYZ(o[1] / Extract.FT, o[2] / Extract.FT, lv.Elevation + o[3] / Extract.FT),
                                    fam, host, lv, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            }
                        };
                        ins(req.Doors, BuiltInCategory.OST_Doors);
                        ins(req.Windows, BuiltInCategory.OST_Windows);
                        t.Commit();
                    }
                    // Runs after the wall transaction commits but inside the same group, so the
                    // structure is rolled back as well.
                    var map = EtabsBuild.Build(app, req.Build);
                    // The values of map["map"] are element unique ids; ids no longer found in the
                    // document are dropped.
                    var frameIds = ((System.Collections.Generic.Dictionary<string, string>)map["map"]).Values.Select(u => doc.GetElement(u)).Where(e => e != null)
                        .Select(e => e.Id).ToList();
                    // estructura más muros, para la captura con la mampostería
                    var all = frameIds.Concat(walls.Select(w => w.Id)).ToList();
                    var vft = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                    // una captura por cada vista
                    var runs = new System.Collections.Generic.List<(string what, List<ElementId> set, XYZ dir, bool see)> {
                        ("se", frameIds, new XYZ(1, -1, 0.8), false),
                        ("nw", frameIds, new XYZ(-1, 1, 0.8), false),
                        ("top", frameIds, new XYZ(0.0001, 0, 1), false),
                        ("muros", all, new XYZ(1, -1, 0.8), true) };
                    var imgs = new List<string>();
                    foreach (var r in runs)
                    {
                        View3D v3;
                        using (var t3 = new Transaction(doc, "3D " + r.what))
                        {
                            t3.Start();
                            var fph = t3.GetFailureHandlingOptions();
                            fph.SetFailuresPreprocessor(new EtabsBuild.Quiet());
                            t3.SetFailureHandlingOptions(fph);
                            v3 = Autodesk.Revit.DB.View3D.CreateIsometric(doc, vft.Id);
                            v3.DisplayStyle = r.see ? DisplayStyle.Shading : DisplayStyle.ShadingWithEdges;
                            v3.DetailLevel = ViewDetailLevel.Fine;
                            // orientar la cámara dejando Z arriba; en la vista superior el eje arriba es Y
                            var vdE = r.dir.Normalize(); var vdC = -vdE;
                            // PerpToView returns basis minus its component along vdC. For "se",
                            // vdC.Z is about -0.49, so the up vector is Z tilted perpendicular to
                            // the view, and the sign check keeps it pointing upward.
                            var upC = Math.Abs(vdC.Z) > 0.99 ? XYZ.BasisY : PerpToView(XYZ.BasisZ);
                            if (upC.Z < 0) upC = -upC;
                            if (Math.Abs(vdC.Z) > 0.99) upC = XYZ.BasisY;
                            v3.SetOrientation(new ViewOrientation3D(vdE * 100.0, upC, vdC));
                            // A local function may be declared after its first use; it captures
                            // vdC from this iteration.
                            XYZ PerpToView(XYZ basis) { return basis.CrossProduct(vdC).CrossProduct(vdC).Negate().Normalize(); }
                            // Isolation is made permanent so the exported image shows only this
                            // run's element set.
                            v3.IsolateElementsTemporary(r.set);
                            v3.ConvertTemporaryHideIsolateToPermanent();
                            // muros con transparencia
                            if (r.see)
                                foreach (var w in walls)
                                {
                                    var ogs = new Autodesk.Revit.DB.OverrideGraphicSettings();
                                    // Walls are drawn at 70 percent surface transparency so the
                                    // structure behind them stays visible.
                                    ogs.SetSurfaceTransparency(70);
                                    v3.SetElementOverrides(w.Id, ogs);
                                }
                            t3.Commit();
                        }
                        var eo = new ImageExportOptions
                        {
                            ExportRange = ExportRange.SetOfViews, ZoomType = ZoomFitType.FitToPage,
                            PixelSize = 1600, HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
                            FilePath = Path.ChangeExtension(outPath, null) + "-" + r.what, FitDirection = FitDirectionType.Horizontal
                        };
                        eo.SetViewsAndSheets(new List<ElementId> { v3.Id });
                        doc.ExportImage(eo);
                        // Records only the view suffixes, not full file names.
                        imgs.Add(r.what);
                    }
                    // cajas alineadas a los ejes (cm) de los elementos de la estructura
                    var boxes = new List<object>();
                    foreach (var id in frameIds)
                    {
                        var el = doc.GetElement(id);
                        // A bounding box in model coordinates; elements without one are left out.
                        // Coordinates are converted to cm and rounded to one decimal.
                        BoundingBoxXYZ bb = el.get_BoundingBox(null);
                        if (bb == null) continue;
                        boxes.Add(new {
                            cat = el.Category?.Name,
                            name = el.Name,
                            min = new[] { bb.Min.X * Extract.FT, bb.Min.Y * Extract.FT, bb.Min.Z * Extract.FT }.Select(x => Math.Round(x,1)).ToArray(),
                            max = new[] { bb.Max.X * Extract.FT, bb.Max.Y * Extract.FT, bb.Max.Z * Extract.FT }.Select(x => Math.Round(x,1)).ToArray()
                        });
                    }
                    // "snap" is removed from the returned map; images and boxes are added in its
                    // place.
                    map.Remove("snap");
                    map["images"] = imgs;
                    map["boxes"] = boxes;
                    return map;
                }
                catch (Exception e) { return new Dictionary<string, object> { ["ok"] = false, ["error"] = e.ToString() }; }
                finally { tg.RollBack(); }
            }
        }

        /// <summary>
        /// Same rollback pattern as ConfImage, but it builds only the ETABS request from rqPath and
        /// exports a single 1800-pixel view with the suffix "-3d".
        /// </summary>
        static object BuildImage(UIApplication app, string rqPath, string outPath)
        {
            var doc = app.ActiveUIDocument.Document;
            using (var tg = new TransactionGroup(doc, "Seldezo · prueba ETABS"))
            {
                tg.Start();
                try
                {
                    var map = EtabsBuild.Build(app, Json.Read<EtabsBuild.Request>(File.ReadAllText(rqPath)));
                    // ids de los elementos de la PROPIA prueba (su caja), no de todo lo que hubiera en el documento
                    var ids = ((System.Collections.Generic.Dictionary<string, string>)map["map"]).Values.Select(u => doc.GetElement(u))
                        .Where(e => e != null).Select(e => e.Id).ToList();
                    using (var t = new Transaction(doc, "3D"))
                    {
                        t.Start();
                        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>().First(t2 => t2.ViewFamily == ViewFamily.ThreeDimensional);
                        var v3 = View3D.CreateIsometric(doc, vft.Id);
                        v3.DisplayStyle = DisplayStyle.ShadingWithEdges;
                        v3.DetailLevel = ViewDetailLevel.Fine;
                        v3.IsolateElementsTemporary(ids);
                        v3.ConvertTemporaryHideIsolateToPermanent();
                        // The view is committed before export so it exists in the document while
                        // the outer group is still open.
                        t.Commit();
                        var eo = new ImageExportOptions
                        {
                            ExportRange = ExportRange.SetOfViews,
                            ZoomType = ZoomFitType.FitToPage,
                            PixelSize = 1800,
                            HLRandWFViewsFileType = ImageFileType.PNG,
                            ShadowViewsFileType = ImageFileType.PNG,
                            FilePath = Path.ChangeExtension(outPath, null) + "-3d",
                            FitDirection = FitDirectionType.Horizontal
                        };
                        eo.SetViewsAndSheets(new List<ElementId> { v3.Id });
                        doc.ExportImage(eo);
                    }
                    map.Remove("snap");
                    return map;
                }
                catch (Exception e) { return new Dictionary<string, object> { ["ok"] = false, ["error"] = e.ToString() }; }
                finally { tg.RollBack(); }
            }
        }

        /// <summary>
        /// The name Revit reports for this handler.
        /// </summary>
        public string GetName() => "Seldezo · prueba diferida";
    }

}
