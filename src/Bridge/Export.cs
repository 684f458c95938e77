using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix
{
    /// <summary>
    /// Exportación a formatos nativos de Revit — motor del comando Exportar de Seldezo.
    ///
    /// Una exportación por hoja: el DWG, exacto y vectorial.
    /// </summary>
    public static class Export
    {
        public class DwgRequest
        {
            public List<string>? Numbers { get; set; }    // null o vacío = solo las hojas de Seldezo
            public bool Open { get; set; } = true;        // abrir la carpeta al terminar
        }

        // ── DWG — una hoja = un DWG. Coordenadas NO compartidas: el plano, al origen.
        //    Formato AutoCAD 2018, que lee todo el mundo.
        public static Dictionary<string, object?> Dwg(UIApplication app, DwgRequest rq)
        {
            Document doc = app.ActiveUIDocument?.Document
                ?? throw new InvalidOperationException("No hay un modelo abierto en Revit.");
            List<ViewSheet> hojas = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder && (rq?.Numbers is { Count: > 0 } elegidas
                    ? elegidas.Contains(s.SheetNumber)
                    : !string.IsNullOrEmpty(Params.Get(s, Params.Hoja)?.AsString())))   // sin vacías: solo lo Seldezo
                .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
            // This returns before any folder is created, so an empty request leaves nothing on
            // disk.
            if (hojas.Count == 0)
                return new Dictionary<string, object?> { ["ok"] = false,
                    ["error"] = "No hay hojas de Seldezo en el modelo: genera los planos primero." };

            string titulo = string.Concat((doc.Title ?? "modelo").Split(Path.GetInvalidFileNameChars()));
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Seldezo", "DWG", titulo, DateTime.Now.ToString("yyyy-MM-dd HHmm"));
            Directory.CreateDirectory(carpeta);

            // MergedViews keeps the views placed on the sheet inside the one DWG rather than as
            // external references.
            DWGExportOptions opciones = new DWGExportOptions { MergedViews = true,
                FileVersion = ACADVersion.R2018, SharedCoords = false };
            List<string> hechos = new(), fallos = new();
            foreach (ViewSheet hoja in hojas)
            {
                string nombre = string.Concat((hoja.SheetNumber + " " + hoja.Name).Split(Path.GetInvalidFileNameChars())).Trim();
                // A failure on one sheet is recorded and the loop goes on with the rest.
                try
                {
                    bool ok = doc.Export(carpeta, nombre,
                        new List<ElementId> { hoja.Id }, opciones);
                    if (ok) hechos.Add(nombre + ".dwg");
                    else fallos.Add(hoja.SheetNumber + ": Revit no lo exportó.");
                }
                catch (Exception e) { fallos.Add(hoja.SheetNumber + ": " + e.Message); }
            }
            // Sin los .pcp que acompañan al DWG — el DWG es un solo archivo.
            try { foreach (string pcp in Directory.GetFiles(carpeta, "*.pcp")) File.Delete(pcp); } catch { }

            // A null request still opens the folder.
            if (rq?.Open ?? true)
                try { System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(carpeta) { UseShellExecute = true }); } catch { }
            // ok is false on any failure, but files still lists the sheets that did export.
            return new Dictionary<string, object?>
            {
                ["ok"] = fallos.Count == 0, ["dir"] = carpeta, ["files"] = hechos, ["errors"] = fallos,
            };
        }
    }
}
