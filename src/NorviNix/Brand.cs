using System.IO;

namespace NorviNix;

/// <summary>La marca: prefijo de los parámetros compartidos («Seldezo Marca»…), guardado en
/// %AppData%/Seldezo/config.json junto a las demás claves (p. ej. «licencias»).</summary>
public static class Brand
{
    const string Default = "Seldezo", Bad = "\\:{}[]|;<>?`~";
    static string Cfg => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Seldezo", "config.json");

    // El prefijo vigente: el guardado o, si no hay uno válido, el de siempre.
    public static string P { get; private set; } = Load();

    // Valida el prefijo, lo guarda en config.json y lo adopta.
    public static void Set(string prefix)
    {
        var p = Check(prefix);
        var c = Config();
        c["prefijo"] = p;
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg)!);
        File.WriteAllText(Cfg, Json.Write(c));
        P = p;
    }

    static string Check(string? p)
    {
        p = (p ?? "").Trim();
        if (p.Length == 0) throw new ArgumentException("El prefijo no puede quedar vacío.");
        if (p.Length > 30) throw new ArgumentException("El prefijo admite a lo más 30 caracteres.");
        if (p.Any(ch => char.IsControl(ch) || Bad.Contains(ch)))
            throw new ArgumentException("Revit no admite en el nombre de un parámetro ninguno de estos caracteres: " + Bad);
        return p;
    }

    static Dictionary<string, string> Config() =>
        File.Exists(Cfg) ? Json.Read<Dictionary<string, string>>(File.ReadAllText(Cfg)) ?? new() : new();

    static string Load()
    {
        try { return Config().TryGetValue("prefijo", out var p) ? Check(p) : Default; }
        catch { return Default; }
    }
}
