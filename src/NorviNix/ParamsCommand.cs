/*
 * Requires a non-empty selection, then offers a writable target parameter and one of five
 * operations. The operation chosen decides which input rows are visible and what their labels
 * mean. On apply, the inputs are packed into a Tools.ParamJob and sent with the selected ids to
 * Tools.SetParams. Its changed and skipped counts go to the status line. The mode list and the
 * opts keyword array are matched by position, so they must keep the same order.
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
    public class ParamsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument?.Document;
            if (doc == null) return Result.Cancelled;
            // The ids are read once, so every apply acts on this fixed list.
            var ids = data.Application.ActiveUIDocument.Selection.GetElementIds().ToList();
            if (ids.Count == 0) { TaskDialog.Show("Seldezo · Parámetros", "Selecciona primero los elementos (puedes usar «Seleccionar»)."); return Result.Cancelled; }

            var w = Ui.Win("Parámetros", 500, 470);
            var (body, btns, status) = Ui.Frame(w);
            body.Children.Add(Ui.Note($"{ids.Count} elemento(s) seleccionado(s)."));
            // Writable names feed the target list, and all readable names feed the "copy from"
            // source list.
            var editables = Tools.ParamNames(doc, ids, writableOnly: true);
            var readable = Tools.ParamNames(doc, ids, writableOnly: false);
            // Preselects "Comentarios", falls back to "Comments", and otherwise leaves nothing
            // selected.
            var prm = Ui.Combo(editables, editables.Contains("Comentarios") ? "Comentarios" : (editables.Contains("Comments") ? "Comments" : null), true, 260);
            body.Children.Add(Ui.H("Parámetro a llenar"));
            body.Children.Add(Ui.Row(prm));
            var mode = Ui.Combo(new[] { "Poner un valor", "Copiar de otro parámetro", "Agregar prefijo / sufijo", "Buscar y reemplazar", "Numerar" }, "Poner un valor", false, 260);
            body.Children.Add(Ui.H("Qué hacer"));
            body.Children.Add(Ui.Row(mode));
            var v1 = Ui.Box("", 160); var v2 = Ui.Box("", 160);
            var from = Ui.Combo(readable, null, true, 260);
            var start = Ui.Box("1", 50); var step = Ui.Box("1", 50); var dig = Ui.Box("0", 50);
            var l1 = Ui.Lab("Valor", 90); var l2 = Ui.Lab("Sufijo", 90);
            var r1 = Ui.Row(l1, v1); var r2 = Ui.Row(l2, v2);
            var rf = Ui.Row(Ui.Lab("Desde", 90), from);
            var rn = Ui.Row(Ui.Lab("Inicio", 90), start, Ui.Lab("Paso", 40), step, Ui.Lab("Dígitos", 55), dig);
            var hint = Ui.Note("");
            foreach (var e in new UIElement[] { r1, r2, rf, rn, hint }) body.Children.Add(e);
            void UpdateMode()
            {
                int m = mode.SelectedIndex;
                // In prefix mode (2) and numbering mode (4) the first box holds the prefix; in
                // search-and-replace (3) it holds the search text.
                l1.Text = m == 2 || m == 4 ? "Prefijo" : (m == 3 ? "Buscar" : "Valor");
                l2.Text = m == 3 ? "Reemplazar por" : "Sufijo";
                // Visible rows by mode: 0 shows value only; 1 shows the source only; 2 and 3 show
                // both text rows; 4 shows both text rows plus start, step and digits.
                r1.Visibility = m == 1 ? Visibility.Collapsed : Visibility.Visible;
                r2.Visibility = m >= 2 ? Visibility.Visible : Visibility.Collapsed;
                rf.Visibility = m == 1 ? Visibility.Visible : Visibility.Collapsed;
                rn.Visibility = m == 4 ? Visibility.Visible : Visibility.Collapsed;
                hint.Text = m == 4 ? "Numera de izquierda a derecha y de abajo hacia arriba (por posición en planta). Ej.: prefijo C- → C-1, C-2…"
                          : m == 0 ? "Los números se escriben en las unidades del proyecto (p. ej. 3.50 m)." : "";
            }
            // Called once right away so the first layout matches the default "Poner un valor".
            mode.SelectionChanged += (_, __) => UpdateMode(); UpdateMode();
            string[] opts = { "valor", "copiar", "prefijo", "reemplazar", "numerar" };
            var go = Ui.Btn("Aplicar"); var cl = Ui.Btn("Cerrar", false);
            btns.Children.Add(cl); btns.Children.Add(go);
            cl.Click += (_, __) => w.Close();
            go.Click += (_, __) =>
            {
                // Bad input falls back: start to 1, step to 0 (which becomes 1 below), digits to
                // 0. For example, step "abc" gives 0, then 1. A negative step such as -1 still
                // passes through.
                if (!int.TryParse(start.Text, out int s0)) s0 = 1; int.TryParse(step.Text, out int st); int.TryParse(dig.Text, out int dg);
                try
                {
                    var (n, skipped) = Tools.SetParams(doc, ids, new Tools.ParamJob
                    {
                        Param = prm.Text, Mode = opts[Math.Max(0, mode.SelectedIndex)],
                        Value = v1.Text, Value2 = v2.Text, From = from.Text,
                        Start = s0, Step = st == 0 ? 1 : st, Digits = dg
                    });
                    // The skipped note appears only when at least one element was left unchanged.
                    status.Text = $"{n} cambiado(s)" + (skipped > 0 ? $" · {skipped} sin cambiar (no tienen el parámetro, es de solo lectura o el valor no aplica)" : "") + ".";
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            w.ShowDialog();
            return Result.Succeeded;
        }
    }
}
