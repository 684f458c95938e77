using System.IO;
using Autodesk.Revit.DB;

namespace NorviNix;

/// <summary>Los parámetros compartidos de Seldezo; el nombre lleva el prefijo de la marca
/// (Brand.P): «Seldezo Marca», «Seldezo Armado»…</summary>
public static class Params
{
    /// <summary>
    /// Names are built on every access from Brand.P, so changing the prefix changes what Ensure
    /// looks for and binds.
    /// </summary>
    public static string Marca => Brand.P + " Marca";
    public static string Seccion => Brand.P + " Sección";
    public static string Armado => Brand.P + " Armado";
    public static string Estribos => Brand.P + " Estribos";
    public static string Rotulo => Brand.P + " Rótulo";
    public static string Peso => Brand.P + " Peso";
    public static string Hoja => Brand.P + " Hoja";
    public static string Ndz => Brand.P + " NDZ";
    public static string Clave => Brand.P + " Clave";
    public static string Clase => Brand.P + " Clase";

    // «Seldezo Etiqueta»: el texto que muestran las familias de etiqueta; su GUID es el de esas familias.
    public static readonly Guid EtiquetaGuid = new Guid("af5176b5-1aa3-4237-a710-efff75139add");
    /// <summary>
    /// Unlike the others this name carries no prefix; it is found by its fixed GUID.
    /// </summary>
    const string Etiqueta = "Seldezo Etiqueta";

    static readonly BuiltInCategory[] Hosts =
    {
        BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls,
    };

    // Nombre, tipo de dato, categorías y GUID fijo (si lo lleva) de cada parámetro.
    static List<(string Name, ForgeTypeId Spec, BuiltInCategory[] Cats, Guid? Guid)> Defs()
    {
        // Only Etiqueta has a fixed GUID. The rest get a new GUID the first time they are written
        // to the file.
        var txt = SpecTypeId.String.Text;
        BuiltInCategory[] bars = { BuiltInCategory.OST_Rebar }, foots = { BuiltInCategory.OST_StructuralFoundation };
        return new()
        {
            (Marca, txt, Hosts, null), (Seccion, txt, Hosts, null), (Estribos, txt, Hosts, null),
            // el filtro «Sin armar» abarca también ductos, tuberías y conduit
            (Armado, txt, Hosts.Concat(new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_Conduit }).ToArray(), null),
            (Rotulo, txt, bars, null), (Peso, SpecTypeId.Number, bars, null),
            (Hoja, txt, new[] { BuiltInCategory.OST_Sheets }, null),
            (Ndz, SpecTypeId.Length, foots, null), (Clave, txt, foots, null), (Clase, txt, foots, null),
            (Etiqueta, txt, Hosts.Append(BuiltInCategory.OST_Rebar).ToArray(), EtiquetaGuid),
        };
    }

    /// <summary>Crea (archivo de parámetros compartidos de Seldezo) y enlaza por ejemplar los que
    /// aún no están en el modelo. Va dentro de una transacción abierta; devuelve avisos.</summary>
    public static List<string> Ensure(Document doc)
    {
        var warn = new List<string>();
        var bound = new HashSet<string>();
        var it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext()) bound.Add(it.Key.Name);
        var todo = Defs().Where(d => !bound.Contains(d.Name)).ToList();
        if (todo.Count == 0) return warn;

        var app = doc.Application;
        // The user's shared parameter file is swapped out and restored in finally, even on
        // failure; a null original is restored as "".
        var old = app.SharedParametersFilename;
        try
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Seldezo", "Parametros.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The file has to exist before Revit can open it as the shared parameter file.
            if (!File.Exists(file)) File.WriteAllText(file, "");
            app.SharedParametersFilename = file;
            var df = app.OpenSharedParameterFile() ?? throw new InvalidOperationException("No se pudo abrir " + file + ".");
            var grp = df.Groups.FirstOrDefault(g => g.Name == "Seldezo") ?? df.Groups.Create("Seldezo");
            foreach (var (name, spec, cats, guid) in todo)
            {
                // Etiqueta is reused by GUID so tag families keep reading it; the rest are reused
                // by name within the Seldezo group.
                var def = grp.Definitions.OfType<ExternalDefinition>().FirstOrDefault(x => guid != null ? x.GUID == guid : x.Name == name)
                    ?? (ExternalDefinition)grp.Definitions.Create(new ExternalDefinitionCreationOptions(name, spec) { GUID = guid ?? Guid.NewGuid() });
                var set = new CategorySet();
                foreach (var bic in cats)
                    if (Category.GetCategory(doc, bic) is { AllowsBoundParameters: true } c) set.Insert(c);
                // A false return means the binding was not added; it becomes a warning, not an
                // exception.
                if (!doc.ParameterBindings.Insert(def, new InstanceBinding(set)))
                    warn.Add($"No se pudo enlazar el parámetro «{name}».");
            }
        }
        catch (Exception ex) { warn.Add("Parámetros compartidos: " + ex.Message); }
        finally { app.SharedParametersFilename = old ?? ""; }
        return warn;
    }

    public static Parameter? Get(Element e, string name) => e?.LookupParameter(name);

    // Valor como texto ("" si no lo tiene).
    public static string S(Element e, string name) => Get(e, name) is { } p ? p.AsString() ?? p.AsValueString() ?? "" : "";

    // ¿Es ese parámetro con cualquier prefijo? («Acme Marca» es Marca).
    public static bool Is(string name, string member)
    {
        // Strips Brand.P from member and matches the rest as a suffix. With P "Seldezo", member
        // "Seldezo Marca" gives " Marca", so "Acme Marca" matches but " Marca" alone is too short.
        var s = member.Substring(Brand.P.Length);
        return name != null && name.Length > s.Length && name.EndsWith(s, StringComparison.Ordinal);
    }

    // Sin valor o sin el parámetro no hace nada.
    public static void Set(Element e, string name, string? v)
    {
        // Null skips the write, while "" writes an empty value. Read-only or missing parameters
        // are ignored.
        if (v != null && Get(e, name) is { IsReadOnly: false } p) p.Set(v);
    }

    public static void SetNumber(Element e, string name, double v)
    {
        // v goes in as is, so a length must already be in feet.
        if (Get(e, name) is { IsReadOnly: false } p) p.Set(v);
    }

    // El texto que leen las etiquetas de Seldezo.
    public static void SetEtiqueta(Element e, string? text)
    {
        // Looked up by GUID, so the brand prefix plays no part.
        if (text != null && e?.get_Parameter(EtiquetaGuid) is { IsReadOnly: false } p) p.Set(text);
    }
}
