using System.Text.Json;

namespace NorviNix;

/// <summary>JSON del puente, la licencia y los archivos de trabajo: camelCase al escribir,
/// sin distinguir mayúsculas al leer.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Opt = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static string Write(object? o) => JsonSerializer.Serialize(o, Opt);

    // Un cuerpo vacío se lee como default.
    public static T? Read<T>(string s) => string.IsNullOrWhiteSpace(s) ? default : JsonSerializer.Deserialize<T>(s, Opt);
}
