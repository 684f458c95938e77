/*
 * Shows a modal window that colors the model elements of the active view by the value of a chosen
 * parameter, limited to the checked categories, and can remove those colors again. Execute first
 * turns away a missing document and views that are sheets, schedules or templates. It then builds
 * the form from the view's categories and from parameter names found on a sample of its elements.
 * The buttons call Tools.ColorBy and Tools.ResetColors on the same document and view, and the
 * legend that ColorBy returns is drawn as swatches in the window.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix;

/// <summary>Colorea los elementos de una vista por valor de un parámetro y, si se pide,
/// deja una leyenda en una vista de dibujo. Los colores son por elemento en esta vista
/// y «Quitar colores» los regresa.</summary>
[Transaction(TransactionMode.Manual)]
public class ColorCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = data.Application.ActiveUIDocument?.Document;
        if (doc == null) return Result.Cancelled;
        var v = doc.ActiveView;
        if (v == null || v is ViewSheet || v is ViewSchedule || v.IsTemplate)
        {
            TaskDialog.Show("Seldezo · Colorear", "Abre una planta, corte o 3D.");
            return Result.Cancelled;
        }

        var w = Ui.Win("Colorear por parámetro", 470, 560);
        var (body, foot, status) = Ui.Frame(w);

        body.Children.Add(Ui.Note($"Vista: {v.Name}. Los colores son por elemento en esta vista; «Quitar colores» los regresa."));
        // Structural columns start checked, matched by either their English or their Spanish
        // category name.
        var cats = new Ui.CheckList(Ui.ModelCategories(doc, v), n =>
            n == "Structural Columns" || n == "Columnas estructurales", 200);
        body.Children.Add(Ui.H("Categorías"));
        body.Children.Add(cats.Panel);

        // Only the first 400 model elements visible in the view are sampled, so a parameter that
        // exists only on later elements is not offered in the list.
        var ids = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType()
            .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model)
            .Select(e => e.Id).Take(400).ToList();
        var prms = Tools.ParamNames(doc, ids, false);
        // The default pick falls through Params.Marca, then "Seldezo Marca", then the type name in
        // English or Spanish. If none of these is present, nothing is preselected.
        var prm = Ui.Combo(prms, prms.Contains(Params.Marca) ? Params.Marca
            : prms.Contains("Seldezo Marca") ? "Seldezo Marca"
            : prms.Contains("Type Name") ? "Type Name"
            : prms.Contains("Nombre de tipo") ? "Nombre de tipo" : null);
        body.Children.Add(Ui.H("Parámetro"));
        body.Children.Add(Ui.Row(prm));

        var leg = Ui.Chk("Hacer leyenda (vista de dibujo)");
        body.Children.Add(Ui.Row(leg));

        var result = new System.Windows.Controls.StackPanel();
        body.Children.Add(result);

        var bApply = Ui.Btn("Colorear", accent: true);
        var bClear = Ui.Btn("Quitar colores");
        var bClose = Ui.Btn("Cerrar");
        foot.Children.Add(bClear);
        foot.Children.Add(bClose);
        foot.Children.Add(bApply);

        bClose.Click += (_, _) => w.Close();
        // Errors go to the status line, so a failed reset leaves the window open and usable.
        bClear.Click += (_, _) =>
        {
            try
            {
                var n = Tools.ResetColors(doc, v);
                status.Text = $"Se quitaron los colores de {n} elemento(s).";
                result.Children.Clear();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        bApply.Click += (_, _) =>
        {
            try
            {
                // ColorBy returns one (value, color, count) entry per distinct value. A drawing
                // view with a legend is requested only when the checkbox is checked, not when it
                // is unchecked or indeterminate.
                var legend = Tools.ColorBy(doc, v, cats.Checked, prm.Text, leg.IsChecked == true);
                result.Children.Clear();
                // At most 30 swatches are drawn, but the status line counts every entry. For
                // example, values with 5, 2 and 1 elements give "3 valor(es), 8 elemento(s)".
                foreach (var (val, col, n) in legend.Take(30))
                {
                    result.Children.Add(Ui.Row(
                        new System.Windows.Controls.Border
                        {
                            Width = 18, Height = 12,
                            Background = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(col.Red, col.Green, col.Blue)),
                            Margin = new System.Windows.Thickness(0, 0, 8, 0)
                        },
                        new System.Windows.Controls.TextBlock { Text = $"{val}  ({n})" }));
                }
                status.Text = $"{legend.Count} valor(es), {legend.Sum(x => x.count)} elemento(s)"
                    + (leg.IsChecked == true ? $" · leyenda «Seldezo · Colores por {prm.Text}»" : "") + ".";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };

        // The window is modal, so the handlers run while Execute waits here. Closing the window
        // returns Succeeded whether or not anything was colored.
        w.ShowDialog();
        return Result.Succeeded;
    }
}
