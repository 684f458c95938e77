// Stand-in (sustituto) del servidor de licencias Plinto al que habla License (src/NorviNix/LicenseGate.cs), en loopback.
// Siempre rechaza: nunca entrega un token. Uso: Licencias [puerto] (por defecto 51792).
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 51792;
// Un rechazo por ruta: código y mensaje que License.Took muestra tal cual.
var refusals = new Dictionary<string, (string Code, string Error)>
{
    ["/v1/trial"] = ("trial_refused", "Este servidor de licencias no concede pruebas gratis."),
    ["/v1/activate"] = ("unknown_key", "La clave no existe o no es válida."),
    ["/v1/refresh"] = ("refused", "El pase no se puede renovar."),
    ["/v1/deactivate"] = ("unknown_key", "No hay ningún asiento con esa clave en esta máquina."),
};
var opt = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
Console.WriteLine($"Licencias (stand-in, siempre rechaza) en http://127.0.0.1:{port}/");
while (true)
{
    var ctx = await http.GetContextAsync();
    var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
    var hit = ctx.Request.HttpMethod == "POST" && refusals.ContainsKey(path);
    var (code, error) = hit ? refusals[path] : ("not_found", "Ruta desconocida: " + ctx.Request.HttpMethod + " " + path);
    Console.WriteLine($"{ctx.Request.HttpMethod} {path} -> {code}");
    var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = false, ["error"] = error, ["code"] = code }, opt));
    try   // un POST sin cuerpo ya lo contesta HttpListener (411): que no tumbe el servidor
    {
        ctx.Response.StatusCode = hit ? 403 : 404;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.Close();
    }
    catch (ObjectDisposedException) { }
}
