/*
 * Builds a filter form of categories, scope, level, type text and a parameter condition. On click
 * it packs these into a Tools.SelectQuery and runs Tools.Select against the document and the view
 * captured at start. The result is optionally merged with the current selection and then set as
 * Revit's selection. The parameter list is filled once, from elements in the active view only.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorviNix
{
    [Transaction(TransactionMode.Manual)]
    public class SelectCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument; var doc = uidoc?.Document;
            if (doc == null) return Result.Cancelled;
            // The view is captured once and used both for sampling parameter names and for the
            // query.
            var v = doc.ActiveView;
            var w = Ui.Win("Seleccionar", 520, 640);
            var (body, btns, status) = Ui.Frame(w);

            var cats = new Ui.CheckList(Ui.ModelCategories(doc));
            var scope = Ui.Combo(new[] { "Vista activa", "Todo el modelo" });
            body.Children.Add(Ui.Row(Ui.Lab("Buscar en", 90), scope));
            body.Children.Add(Ui.H("Categorías (ninguna = todas)"));
            body.Children.Add(cats.Panel);

            // An empty first entry stands for "no level". Level names follow ascending elevation.
            var lvls = new[] { "" }.Concat(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).Select(l => l.Name)).ToList();
            var lvl = Ui.Combo(lvls, "", false, 220);
            var typ = Ui.Box("", 220);
            body.Children.Add(Ui.H("Condiciones"));
            body.Children.Add(Ui.Row(Ui.Lab("Nivel", 90), lvl));
            body.Children.Add(Ui.Row(Ui.Lab("Tipo contiene", 90), typ));
            var prm = Ui.Combo(new string[0], "", true, 200);
            var op = Ui.Combo(new[] { "=", "≠", "contiene", "empieza", ">", "<", "vacío", "lleno" }, "=", false, 80);
            var val = Ui.Box("", 120);
            // Samples at most 300 non-type elements with a model category in the active view.
            // Parameters found only on other elements do not appear in the list.
            void LoadParams()
            {
                var ids = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType()
                    .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model)
                    .Select(e => e.Id).Take(300).ToList();
                // The current text is saved and restored after the refill, so a typed name
                // survives it.
                var prev = prm.Text;
                prm.Items.Clear(); prm.Items.Add("");
                foreach (var p in Tools.ParamNames(doc, ids, false)) prm.Items.Add(p);
                prm.Text = prev;
            }
            LoadParams();
            body.Children.Add(Ui.Row(Ui.Lab("Parámetro", 90), prm));
            body.Children.Add(Ui.Row(Ui.Lab("", 90), op, val));
            body.Children.Add(Ui.Note("Ejemplos: «Marca» = T-1 · «Seldezo Marca» empieza C- · «Longitud» > 6 · «Comentarios» vacío"));
            var add = Ui.Chk("Agregar a la selección actual", false);
            body.Children.Add(Ui.Row(add));

            var go = Ui.Btn("Seleccionar"); var cl = Ui.Btn("Cerrar", false);
            btns.Children.Add(cl); btns.Children.Add(go);
            cl.Click += (_, __) => w.Close();
            go.Click += (_, __) =>
            {
                try
                {
                    var q = new Tools.SelectQuery
                    {
                        Categories = cats.Checked, ActiveViewOnly = scope.SelectedIndex == 0,
                        Level = lvl.SelectedItem as string, TypeContains = typ.Text,
                        Param = prm.Text, Op = op.SelectedItem as string, Value = val.Text
                    };
                    var ids = Tools.Select(doc, v, q);
                    // Union drops duplicates, so elements already selected are not counted twice
                    // in the status.
                    if (add.IsChecked == true) ids = ids.Union(uidoc.Selection.GetElementIds()).ToList();
                    // SetElementIds replaces the whole selection with this list.
                    uidoc.Selection.SetElementIds(ids);
                    status.Text = $"{ids.Count} elemento(s) seleccionado(s).";
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            w.ShowDialog();
            return Result.Succeeded;
        }
    }
}
