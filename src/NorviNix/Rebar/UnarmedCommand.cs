using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix;

/// <summary>Marca en rojo los elementos estructurales de la vista <b>activa</b> que aún no
/// tienen armado: sin valor en el parámetro <c>Seldezo Armado</c>, o con él vacío. Usa un
/// filtro de vista propio <c>ParameterFilterElement</c>.
/// Ejecutarlo de nuevo, con la misma vista activa, quita el filtro.</summary>
[Transaction(TransactionMode.Manual)]
public class UnarmedCommand : IExternalCommand
{
    public const string FilterName = "Seldezo · sin armar";

    /// <summary>Categorías que se revisan.</summary>
    private static readonly BuiltInCategory[] Cats =
    {
        BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_DuctCurves,
        BuiltInCategory.OST_PipeCurves,
        BuiltInCategory.OST_Conduit,
    };

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uiDoc = data.Application.ActiveUIDocument;
        if (uiDoc == null) return Result.Cancelled;
        var doc = uiDoc.Document;
        var view = doc.ActiveView;
        if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
        {
            TaskDialog.Show("Plinto", "Abre una planta, corte o vista 3D para marcar los elementos sin armar.");
            return Result.Cancelled;
        }

        try
        {
            // One transaction covers ensuring the parameter, creating or updating the filter, and
            // changing the view. A rollback also undoes the first two.
            using (var tx = new Transaction(doc, FilterName))
            {
                tx.Start();

                Params.Ensure(doc);
                var filterId = Filter(doc);
                if (filterId == ElementId.InvalidElementId)
                {
                    tx.RollBack();
                    TaskDialog.Show("Plinto", $"No se encontró el parámetro «{Params.Armado}».");
                    return Result.Failed;
                }

                // The filter is toggled off only when the view owns its filters. With a template,
                // the code falls through to the refusal below, even if the filter is already
                // listed.
                if (view.GetFilters().Contains(filterId) && view.ViewTemplateId == ElementId.InvalidElementId)
                {
                    view.RemoveFilter(filterId);
                    tx.Commit();
                    return Result.Succeeded;
                }
                // A template controls the view's filters. The whole transaction is rolled back,
                // including any rule update made to an existing filter.
                if (view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    tx.RollBack();
                    TaskDialog.Show("Plinto", "La vista tiene una plantilla de vista que controla los filtros. Quítale la plantilla o agrega el filtro «Seldezo · sin armar» a la plantilla.");
                    return Result.Cancelled;
                }

                view.AddFilter(filterId);
                // Overrides can only be set for a filter the view already has, so AddFilter must
                // come first.
                view.SetFilterOverrides(filterId, Red(doc));
                view.SetFilterVisibility(filterId, true);
                tx.Commit();
            }

            // The count runs outside the transaction and re-applies the filter's rules by hand. It
            // does not read what the filter actually highlights.
            var n = Count(doc, view);
            TaskDialog.Show("Plinto", n == 0
                ? "Todo lo estructural de esta vista ya tiene armado de Seldezo."
                : $"{n} elemento{(n > 1 ? "s" : "")} sin armar en esta vista (en rojo).\nOtro clic en «Sin armar» quita el filtro.");
            return Result.Succeeded;
        }
        catch (System.Exception ex) { message = ex.Message; return Result.Failed; }
    }

    /// <summary>Id del parámetro de proyecto enlazado con ese nombre, o
    /// <c>InvalidElementId</c> si no existe.</summary>
    private static ElementId ParamId(Document doc, string name)
    {
        var it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext())
            if (it.Key is InternalDefinition d && d.Name == name) return d.Id;
        return ElementId.InvalidElementId;
    }

    /// <summary>El filtro de vista Seldezo: las categorías estructurales con el parámetro
    /// <c>Seldezo Armado</c> <i>sin valor o vacío</i> (<c>HasNoValueParameterRule</c> cubre
    /// «sin valor», <c>EqualsRule</c> con cadena vacía cubre el texto en blanco); las losas no
    /// estructurales quedan fuera. Se
    /// actualiza si ya existe, para poder refinar la regla sin borrar el filtro a mano.</summary>
    private static ElementId Filter(Document doc)
    {
        var armado = ParamId(doc, Params.Armado);
        if (armado == ElementId.InvalidElementId) return armado;
        // Example: a column with Armado empty turns red. A non-structural floor with Armado empty
        // is excluded by the inverted flag rule. A structural floor with Armado filled never
        // matches.
        var rule = new LogicalAndFilter(new LogicalOrFilter(
            new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasNoValueParameterRule(armado)),
            new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(armado, ""))),
            // como en Count: de las losas sólo las estructurales (lo que no tiene el parámetro pasa)
            new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL), 0), true));
        // The categories are used only when the filter is created. An existing filter keeps its
        // categories, and only its rule is replaced.
        var cats = Cats.Select(c => new ElementId(c)).ToList();

        var pfe = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>().FirstOrDefault(x => x.Name == FilterName);
        if (pfe != null)
        {
            pfe.SetElementFilter(rule);
            return pfe.Id;
        }
        return ParameterFilterElement.Create(doc, FilterName, cats, rule).Id;
    }

    /// <summary>Rojo sólido en contorno, proyección y cortes.</summary>
    private static OverrideGraphicSettings Red(Document doc)
    {
        var red = new Color(214, 69, 69);
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        var ogs = new OverrideGraphicSettings()
            .SetProjectionLineColor(red)
            .SetCutLineColor(red)
            .SetSurfaceTransparency(55);
        // If the project has no solid fill pattern, only the line colors and transparency are
        // overridden.
        if (solid != null)
            ogs.SetSurfaceForegroundPatternId(solid.Id).SetSurfaceForegroundPatternColor(red)
               .SetCutForegroundPatternId(solid.Id).SetCutForegroundPatternColor(red);
        return ogs;
    }

    /// <summary>Elementos estructurales de la vista sin armado de Seldezo (contar, no marcar).</summary>
    private static int Count(Document doc, View view)
    {
        var armado = ParamId(doc, Params.Armado);
        var n = 0;
        foreach (var bic in Cats)
            foreach (var e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType())
            {
                // En losas sólo cuentan las estructurales.
                if (bic == BuiltInCategory.OST_Floors)
                {
                    // A floor whose structural flag is missing or 0 is skipped.
                    if (e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() != 1) continue;
                }
                var p = Params.Get(e, Params.Armado);
                // A missing parameter counts as unarmed, the same as the filter's no-value rule.
                if (p == null || string.IsNullOrEmpty(p.AsString())) n++;
            }
        return n;
    }
}
