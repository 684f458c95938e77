using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace NorviNix;

/// <summary>Familias de Seldezo: la carpeta del usuario, su catálogo y las etiquetas de los planos.</summary>
public static class Families
{
    // Nombre de Seldezo → familia que el usuario puso en su lugar en el panel (ViewRequest.Families).
    public static Dictionary<string, string>? UserMap;

    // Las etiquetas que usan los planos y la categoría de cada una.
    static readonly Dictionary<string, BuiltInCategory> Tags = new()
    {
        ["Seldezo Etiqueta Varilla"] = BuiltInCategory.OST_RebarTags,
        ["Seldezo Etiqueta Varilla Izq"] = BuiltInCategory.OST_RebarTags,
        ["Seldezo Etiqueta Columna"] = BuiltInCategory.OST_StructuralColumnTags,
        ["Seldezo Etiqueta Trabe"] = BuiltInCategory.OST_StructuralFramingTags,
        ["Seldezo Etiqueta Losa"] = BuiltInCategory.OST_FloorTags,
        ["Seldezo Etiqueta Zapata"] = BuiltInCategory.OST_StructuralFoundationTags,
    };

    public static string UserFolder(bool create)
    {
        var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Seldezo", "Familias");
        if (create) Directory.CreateDirectory(d);
        return d;
    }

    // Los .rfa de la carpeta (sin los respaldos «Nombre.0001.rfa» que deja Revit).
    static List<string> Files()
    {
        var d = UserFolder(false);
        return !Directory.Exists(d) ? new() : Directory.GetFiles(d, "*.rfa", SearchOption.AllDirectories)
            .Where(f => !Regex.IsMatch(f, @"\.\d{4}\.rfa$", RegexOptions.IgnoreCase)).OrderBy(f => f).ToList();
    }

    public static Dictionary<string, object?> Catalog() => new()
    {
        ["ok"] = true,
        ["dir"] = UserFolder(false),
        ["families"] = Files().Select(f => new Dictionary<string, object?> { ["name"] = Path.GetFileNameWithoutExtension(f), ["path"] = f }).ToList(),
    };

    /// <summary>Lo que el panel ofrece para los planos: los cajetines cargados (el texto que
    /// ViewRequest.TitleBlock busca) y, por cada etiqueta de Seldezo, si está cargada y las
    /// familias de su categoría que pueden ir en su lugar (ViewRequest.Families).</summary>
    public static Dictionary<string, object?> Templates(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return new() { ["ok"] = false, ["error"] = "No hay un modelo abierto en Revit." };
        List<FamilySymbol> Of(BuiltInCategory c) => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
            .OfCategory(c).Cast<FamilySymbol>().ToList();
        var files = Files().Select(Path.GetFileNameWithoutExtension).ToList();
        return new()
        {
            ["ok"] = true,
            ["titleBlocks"] = Of(BuiltInCategory.OST_TitleBlocks).Select(s => s.FamilyName + " " + s.Name).OrderBy(n => n).ToList(),
            ["tags"] = Tags.Select(t => new Dictionary<string, object?>
            {
                ["name"] = t.Key,
                ["loaded"] = Find(doc, t.Key) != ElementId.InvalidElementId,
                ["inFolder"] = files.Contains(t.Key, StringComparer.OrdinalIgnoreCase),
                ["options"] = Of(t.Value).Select(s => s.FamilyName).Distinct().OrderBy(n => n).ToList(),
            }).ToList(),
        };
    }

    /// <summary>Carga de la carpeta del usuario las etiquetas que faltan en el modelo; avisa de
    /// las que no están en ninguno de los dos.</summary>
    public static List<string> EnsureTags(Document doc)
    {
        var warn = new List<string>();
        var todo = Tags.Keys.Where(n => Find(doc, n) == ElementId.InvalidElementId).ToList();
        if (todo.Count == 0) return warn;
        var files = Files();
        using var t = new Transaction(doc, "Seldezo · familias de etiquetas");
        t.Start();
        foreach (var n in todo)
        {
            var f = files.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x), n, StringComparison.OrdinalIgnoreCase));
            if (f == null) { warn.Add($"Falta la familia «{n}»: cópiala en {UserFolder(false)}."); continue; }
            try { if (!doc.LoadFamily(f, out Family _)) warn.Add($"No se pudo cargar «{Path.GetFileName(f)}»."); }
            catch (Exception ex) { warn.Add($"No se pudo cargar «{Path.GetFileName(f)}»: {ex.Message}"); }
        }
        t.Commit();
        return warn;
    }

    // Tipo cargado de esa familia (o de la que el usuario eligió en su lugar); InvalidElementId si no hay.
    public static ElementId Symbol(Document doc, string name)
    {
        var id = UserMap != null && UserMap.TryGetValue(name, out var m) && !string.IsNullOrWhiteSpace(m) ? Find(doc, m) : ElementId.InvalidElementId;
        return id != ElementId.InvalidElementId ? id : Find(doc, name);
    }

    static ElementId Find(Document doc, string family) => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
        .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == family)?.Id ?? ElementId.InvalidElementId;
}
