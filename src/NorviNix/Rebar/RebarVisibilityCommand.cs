using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix;

/// <summary>Herramienta de acero de la cinta: prende o apaga el acero en la vista
/// activa. Otro clic lo regresa.</summary>
[Transaction(TransactionMode.Manual)]
public class RebarCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = data.Application.ActiveUIDocument?.Document;
        if (doc == null) return Result.Cancelled;
        var v = doc.ActiveView;
        if (v == null || v is ViewSheet || v is ViewSchedule || v.IsTemplate)
        {
            TaskDialog.Show("Seldezo · Acero", "Abre una planta, corte, alzado o 3D.");
            return Result.Cancelled;
        }
        try
        {
            Tools.ToggleRebar(doc, v);
            return Result.Succeeded;
        }
        catch (System.Exception ex) { message = ex.Message; return Result.Failed; }
    }
}

/// <summary>Herramienta de acero dentro de la cinta: prende o apaga las varillas en sólido
/// en las vistas 3D. En sólido se ven a través del concreto.</summary>
[Transaction(TransactionMode.Manual)]
public class Rebar3DCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = data.Application.ActiveUIDocument?.Document;
        if (doc == null) return Result.Cancelled;
        var v = doc.ActiveView as Autodesk.Revit.DB.View3D;
        if (v == null || v.IsTemplate)
        {
            TaskDialog.Show("Seldezo · Acero 3D", "Abre una vista 3D: el acero se ve sólido y a través del concreto.");
            return Result.Cancelled;
        }
        try
        {
            // ToggleRebar flips the state, so it is only called when rebar is hidden. That way
            // this command turns rebar on and never off.
            if (!Tools.RebarVisible(doc, v)) Tools.ToggleRebar(doc, v);
            // This flips the solid state. The returned count is the number of bars touched, so 0
            // means the view has none.
            var n = Tools.RebarSolid(doc, v, !Tools.RebarIsSolid(doc, v));
            if (n == 0)
                TaskDialog.Show("Seldezo · Acero 3D",
                    "No hay varillas en esta vista.");
            return Result.Succeeded;
        }
        catch (System.Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
