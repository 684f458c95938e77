/*
 * Shows a modal form where the user ticks and reorders five structural and architectural
 * categories and picks a scope (active view or whole model). The run button passes the ticked
 * categories to Tools.AutoJoin in their current list order, along with the view or null. It then
 * writes the contact, join, switched and error counts from the result into the status text. The
 * on-screen note says items higher in the list cut the ones below, so the list order is the cut
 * order. All the work happens in click handlers while ShowDialog blocks.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorviNix
{
    /// <summary>
    /// With manual mode Revit opens no transaction for this command, so any model edit made during
    /// it must open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class JoinCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument?.Document;
            // Without an open document nothing is built and the command is cancelled.
            if (doc == null) return Result.Cancelled;
            var w = Ui.Win("Unir geometría", 440, 380);
            var (body, btns, status) = Ui.Frame(w);

            body.Children.Add(Ui.Note("Une lo que se toca y deja el orden de corte de arriba hacia abajo (lo de arriba corta a lo de abajo):"));
            // The list is built by walking these keys, so their enumeration order sets the default
            // cut order: foundation at the top, floors at the bottom.
            var names = new Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_StructuralFoundation] = "Cimentación",
                [BuiltInCategory.OST_StructuralColumns] = "Columnas", [BuiltInCategory.OST_StructuralFraming] = "Trabes",
                [BuiltInCategory.OST_Walls] = "Muros", [BuiltInCategory.OST_Floors] = "Losas",
            };
            var order = new ListBox { Height = 120, BorderBrush = Ui.Line };
            foreach (var c in names.Keys)
                order.Items.Add(new CheckBox { Content = names[c], Tag = c, IsChecked = true, Margin = new Thickness(2) });
            var up = Ui.Btn("↑", false); var down = Ui.Btn("↓", false);
            up.MinWidth = down.MinWidth = 34;
            // Moves the selected item up one slot by removing and re-inserting it, then reselects
            // it so repeated clicks keep moving the same item. Nothing happens with no selection
            // (-1) or at the top (0).
            up.Click += (_, __) => { int i = order.SelectedIndex; if (i > 0) { var it = order.Items[i]; order.Items.RemoveAt(i); order.Items.Insert(i - 1, it); order.SelectedIndex = i - 1; } };
            // Same as above, downward. With five items, index 4 is last and stays put.
            down.Click += (_, __) => { int i = order.SelectedIndex; if (i >= 0 && i < order.Items.Count - 1) { var it = order.Items[i]; order.Items.RemoveAt(i); order.Items.Insert(i + 1, it); order.SelectedIndex = i + 1; } };
            var grid = new DockPanel();
            var arrows = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            arrows.Children.Add(up); arrows.Children.Add(down);
            // The arrows dock right, and the list, added last, fills the remaining space because
            // DockPanel's LastChildFill defaults to true.
            DockPanel.SetDock(arrows, Dock.Right);
            grid.Children.Add(arrows);
            grid.Children.Add(order);
            body.Children.Add(grid);
            var scope = Ui.Combo(new[] { "Vista activa", "Todo el modelo" });
            body.Children.Add(Ui.Row(Ui.Lab("En", 90), scope));

            var run = Ui.Btn("Unir"); var cl = Ui.Btn("Cerrar", false);
            btns.Children.Add(cl); btns.Children.Add(run);
            cl.Click += (_, __) => w.Close();
            run.Click += (_, __) =>
            {
                // Reads the ticked items in their on-screen order, which is the cut order handed
                // to AutoJoin.
                var cats = order.Items.Cast<CheckBox>().Where(c => c.IsChecked == true).Select(c => (BuiltInCategory)c.Tag).ToList();
                if (cats.Count < 1) { status.Text = "Elige categorías."; return; }
                // The finally block sets the cursor back to null (the default) even when AutoJoin
                // throws.
                w.Cursor = System.Windows.Input.Cursors.Wait;
                try
                {
                    // Index 0 ("Vista activa") passes the active view; the other choice passes
                    // null.
                    var r = Tools.AutoJoin(doc, scope.SelectedIndex == 0 ? doc.ActiveView : null, cats);
                    // The "sin unir" part is appended only when Errors is non-empty.
                    status.Text = $"{r.Pairs} contactos · {r.Joined} uniones nuevas · {r.Switched} con el orden corregido" + (r.Errors.Count > 0 ? $" · {r.Errors.Count} sin unir" : "") + ".";
                }
                catch (Exception ex) { status.Text = ex.Message; } finally { w.Cursor = null; }
            };
            // Returns Succeeded whenever a document exists, whatever the handlers did.
            w.ShowDialog();
            return Result.Succeeded;
        }
    }
}
