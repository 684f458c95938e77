// El anfitrión de ejemplo arrancado una vez para todas las pruebas (el puente ocupa el puerto
// 51791), con las carpetas del usuario (AppData, Documentos) en una carpeta temporal.
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seldezo.Tests;

/// <summary>
/// Every class marked "revit" shares this one Bridge, so a single host serves the whole run.
/// Because parallel runs are disabled above, tests take turns on the same open document.
/// </summary>
[CollectionDefinition("revit")]
public class RevitCollection : ICollectionFixture<Bridge> { }

public sealed class Bridge : IDisposable
{
    public static readonly string Home = Directory.CreateTempSubdirectory("seldezo-home").FullName;
    public static string AppData => Path.Combine(Home, ".config", "Seldezo");

    /// <summary>
    /// This runs when the module loads, before any test starts the host, so the program resolves
    /// its user folders under the temporary home.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // .NET da "" por una carpeta del usuario que no existe: AppData y Documentos existen, como en Windows
        foreach (var d in new[] { ".config", "Documents" }) Directory.CreateDirectory(Path.Combine(Home, d));
    }

    public readonly Host.Revit Revit = new(AppContext.BaseDirectory);
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:51791/"), Timeout = TimeSpan.FromMinutes(5) };

    public UIApplication Ui => Revit.Ui;
    public Document Doc => Revit.Doc;

    /// <summary>Un modelo inicial nuevo, abierto en la interfaz.</summary>
    public Document Fresh() => Revit.Invoke(() => { Revit.Open(Host.Model.Open(Revit.App)); return Revit.Doc; });

    public T On<T>(Func<T> f) => Revit.Invoke(f);

    public static JsonElement Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, path));
    /// <summary>
    /// A string body is sent as it is, so a caller can pass raw JSON or an empty body. Any other
    /// object is serialized to JSON first.
    /// </summary>
    public static JsonElement Post(string path, object body) =>
        Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") });
    /// <summary>
    /// The body is parsed whatever the status code, so an error answer still returns its JSON. This
    /// blocks until the response arrives.
    /// </summary>
    static JsonElement Send(HttpRequestMessage m) => JsonDocument.Parse(Http.Send(m).Content.ReadAsStringAsync().Result).RootElement;

    /// <summary>
    /// Elements with no mark parameter are skipped. First throws if no element carries the mark.
    /// </summary>
    public Element ByMark(string mark) => new FilteredElementCollector(Doc).WhereElementIsNotElementType()
        .First(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == mark);

    public void Dispose() => Revit.Dispose();
}
