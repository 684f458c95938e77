/*
 * Runs a local HTTP bridge inside Revit. On load, App creates the RevitQueue with its external
 * event, starts BridgeServer over the web folder beside the assembly, and pushes each selection
 * change into Inbox. Each incoming request is handled on its own task: static files are served
 * directly, while API routes that touch the model are wrapped as jobs, queued to RevitQueue and
 * awaited with a per-route timeout. Inbox holds the latest selection snapshot with a sequence
 * number that the panel polls. QuietWarnings is a failure preprocessor that drops warnings,
 * deletes failing elements listed in Who, and records what it removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace NorviNix;

/// <summary>
/// Fill Who before the transaction commits. Only elements whose ElementId.Value is a key there are
/// ever deleted, and RemovedBars and Removed accumulate across every commit this instance sees.
/// </summary>
internal class QuietWarnings : IFailuresPreprocessor
{
    // Cuántas barras dejó fuera el motor y por qué elemento (p.ej. una losa con curvatura que
    // no acepta refuerzo por cara).
    public int RemovedBars;
    public readonly Dictionary<long, string> Who = new();          // id del elemento → etiqueta legible
    public readonly List<string> Removed = new();                  // "losa 123: no se pudo colocar…"

    /// <summary>
    /// Warnings are cleared outright. For the remaining failures, every failing element found in
    /// Who is collected once, with one readable line built from its label and that message's text.
    /// The collected elements are then deleted so the commit can go on.
    /// </summary>
    public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
    {
        var rebarIds = new List<ElementId>();
        var removed = new List<string>();
        foreach (var msg in fa.GetFailureMessages())
        {
            // Warnings are deleted whatever element they mention, so they never reach the user.
            if (msg.GetSeverity() == FailureSeverity.Warning) { fa.DeleteWarning(msg); continue; }
            var ids = msg.GetFailingElementIds().Where(id => Who.ContainsKey(id.Value)).ToList();
            if (ids.Count == 0) continue;
            // An element failing in several messages is kept only once, and only its first
            // message's text is recorded.
            foreach (var id in ids) if (!rebarIds.Contains(id)) { rebarIds.Add(id); removed.Add(Who[id.Value] + ": " + msg.GetDescriptionText()); }
        }
        // With nothing of ours to delete, Continue leaves the remaining errors to Revit's normal
        // handling.
        if (rebarIds.Count == 0) return FailureProcessingResult.Continue;
        try
        {
            int bars = 0;
            // Counting must happen before DeleteElements, while the elements still exist. For
            // example, a Rebar set with Quantity 12 plus one non-Rebar element adds 13.
            foreach (var id in rebarIds)   // cuenta barras antes de borrar (una estribera cuenta por su quantity)
                bars += (fa.GetDocument().GetElement(id) as Rebar)?.Quantity ?? 1;
            fa.DeleteElements(rebarIds);
            // The totals change only after the delete succeeds. If deleting throws, the catch
            // returns Continue and nothing is recorded.
            RemovedBars += bars; Removed.AddRange(removed);
        }
        catch { return FailureProcessingResult.Continue; }
        return FailureProcessingResult.ProceedWithCommit;
    }
}

// Los comandos que tocan la API de Revit deben correr en el hilo de Revit (ExternalEvent),
// no en el hilo del servidor. Esto sigue el patrón nativo de Revit para llamadas fuera
// del modelo y evita hangs/cuelgues. Cada trabajo devuelve su resultado.
public class RevitQueue : IExternalEventHandler
{
    /// <summary>
    /// This queue is filled from HTTP task threads and drained on Revit's thread, so it must be
    /// concurrent. Each job carries the completion source its caller awaits.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(Func<UIApplication, object?> Job, TaskCompletionSource<object?> Tcs)> _q = new();
    /// <summary>
    /// Must be set before the first Run. App assigns it before the server starts.
    /// </summary>
    public ExternalEvent? Event;

    /// <summary>
    /// Run enqueues the job, raises the event, and waits until either the job completes or
    /// timeoutMs elapses. An exception thrown by the job is rethrown here to the caller.
    /// </summary>
    public async Task<object?> Run(Func<UIApplication, object?> job, int timeoutMs)
    {
        // Continuations run asynchronously, so the awaiting HTTP handler never resumes on Revit's
        // thread inside Execute.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _q.Enqueue((job, tcs));
        Event!.Raise();
        // On timeout the task is cancelled so Execute will skip the job later. If TrySetCanceled
        // fails because the job finished at that very moment, its result is returned normally
        // below.
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task && tcs.TrySetCanceled())
            throw new TimeoutException("Revit no respondió: pasa el cursor sobre la ventana de Revit o cierra el diálogo que tenga abierto.");
        return await tcs.Task;
    }

    public void Execute(UIApplication app) // hilo de Revit
    {
        // One raise drains every job queued so far, so several requests raised together are served
        // in a single call.
        while (_q.TryDequeue(out var it))
        {
            // Jobs whose caller already timed out are dropped without running. A job already
            // running when its timeout fires still finishes, and its result is discarded.
            if (it.Tcs.Task.IsCompleted) continue;
            try { it.Tcs.TrySetResult(it.Job(app)); }
            catch (Exception ex) { it.Tcs.TrySetException(ex); }
        }
    }
    public string GetName() => "Seldezo · puente";
}

public static class Inbox
{
    private static readonly object Lock = new();
    /// <summary>
    /// Incremented on every Put, so a poller can tell a new snapshot from one it has already seen
    /// by comparing numbers.
    /// </summary>
    private static int _seq;
    private static string? _json;   // mismos campos que el contrato selection_json

    // Último vistazo que el panel hizo a Revit (momento UTC y versión/documento personalizados).
    public static DateTime LastPoll = DateTime.MinValue;
    /// <summary>
    /// These are written from Revit events and read by HTTP handlers without the lock.
    /// </summary>
    public static string RevitVersion = "", DocTitle = "";

    /// <summary>
    /// Serializing inside the lock keeps the sequence number and the JSON in step for Get.
    /// </summary>
    public static void Put(Snapshot s) { lock (Lock) { _seq++; _json = Json.Write(s); } }
    public static (int seq, string? json) Get() { lock (Lock) return (_seq, _json); }
}

public class BridgeServer
{
    public const int Port = 51791;
    /// <summary>
    /// The listener accepts this prefix only.
    /// </summary>
    public static string Url => $"http://localhost:{Port}/";

    private readonly HttpListener _http = new();
    private readonly string _web;
    private readonly RevitQueue _revit;
    private CancellationTokenSource? _cts;

    // Acciones que generan archivo/BIM: sin licencia no se ejecutan.
    private static readonly HashSet<string> Gated = new()
        { "/api/apply", "/api/views", "/api/preview", "/api/dwg", "/api/etabs/build" };
    /// <summary>
    /// Body of /api/select. The bool Zoom is false unless sent.
    /// </summary>
    private class SelectRq { public List<string>? Uids { get; set; } public bool Zoom { get; set; } }

    public BridgeServer(string webDir, RevitQueue revit) { _web = webDir; _revit = revit; _http.Prefixes.Add(Url); }

    /// <summary>
    /// The loop runs in the background, so Start returns at once.
    /// </summary>
    public void Start() { _http.Start(); _cts = new CancellationTokenSource(); _ = Task.Run(() => Loop(_cts.Token)); }
    /// <summary>
    /// Cancelling first lets the loop treat the exceptions caused by closing the listener as a
    /// signal to exit. Errors while stopping are ignored.
    /// </summary>
    public void Stop() { try { _cts?.Cancel(); _http.Stop(); _http.Close(); } catch { } }

    /// <summary>
    /// Accepts requests until cancelled or until the listener is disposed. Transient accept errors
    /// are skipped while the listener is still running.
    /// </summary>
    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (ObjectDisposedException) { return; }     // se cerró el listener: salimos
            catch (HttpListenerException) { if (ct.IsCancellationRequested || !_http.IsListening) return; continue; }
            catch { if (ct.IsCancellationRequested) return; continue; }
            // Each request gets its own task, so a long Revit job never blocks accepting the next
            // request.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request; var res = ctx.Response;
        // Sólo las páginas de esta máquina (el panel que sirve el puente) leen y dan órdenes; otra web abierta en el navegador no.
        var origin = req.Headers["Origin"];
        bool local = origin == null || Uri.TryCreate(origin, UriKind.Absolute, out var from) && from.IsLoopback;
        // The origin is echoed back rather than using "*", and Vary keeps caches from reusing the
        // header for another origin.
        if (origin != null && local) { res.Headers["Access-Control-Allow-Origin"] = origin; res.Headers["Vary"] = "Origin"; }
        res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        // Permiso de Private Network Access para las páginas que llaman al servidor local.
        if (local) res.Headers["Access-Control-Allow-Private-Network"] = "true";
        try
        {
            // The CORS headers are set above even for the 403, but a non-local request never
            // reaches the API or the files.
            if (!local) { res.StatusCode = 403; res.Close(); return; }
            // Preflight requests are answered with no body.
            if (req.HttpMethod == "OPTIONS") { res.StatusCode = 204; res.Close(); return; }

            var path = req.Url!.AbsolutePath;
            if (path.StartsWith("/api/"))
            {
                string body = "";
                // The body is read as UTF-8, and an empty body stays "".
                if (req.HasEntityBody) using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
                var json = await Api(path, req, body);
                Send(res, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
            }
            else
            {
                ServeFile(res, path);
            }
        }
        catch (Exception ex)
        {
            // A job's exception may arrive wrapped, so the inner message is preferred. The panel
            // receives it as a JSON error with status 500.
            var err = Json.Write(new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.InnerException?.Message ?? ex.Message });
            try { Send(res, 500, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(err)); } catch { }
        }
    }

    // Tema de la interfaz de Revit: "dark" u otro caso "light". Si no se puede leer
    // devolvemos "" y el panel decide por su cuenta.
    private static string RevitTheme()
    {
        try { return Autodesk.Revit.UI.UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark ? "dark" : "light"; }
        catch { return ""; }
    }

    private async Task<string> Api(string path, HttpListenerRequest req, string body)
    {
        // Gated routes without a valid license return License.Blocked() as a normal 200 body, and
        // the job is never queued.
        if (Gated.Contains(path) && !License.Valid) return License.Blocked();
        switch (path)
        {
            case "/api/log":             // el dashboard manda sus errores; los guardamos con los del puente
                try
                {
                    var msg = Json.Read<Dictionary<string, List<string>>>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    var dir = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Seldezo");
                    Directory.CreateDirectory(dir);
                    var p = IOPath.Combine(dir, "app.log");
                    // Once the log passes 1,000,000 bytes it is deleted and starts again empty.
                    if (File.Exists(p) && new FileInfo(p).Length > 1_000_000) File.Delete(p); // se recorta solo
                    // At most 50 lines per request are written, each stamped with local time in
                    // sortable "s" format and tagged as coming from the panel. Any failure is
                    // swallowed and ok is still returned.
                    if (msg != null && msg.TryGetValue("lines", out var ls) && ls != null)
                        File.AppendAllLines(p, ls.Take(50).Select(l => DateTime.Now.ToString("s") + "  [panel] " + l));
                }
                catch { }
                return "{\"ok\":true}";
            case "/api/license":         // estado de la licencia (lo usa el panel para mostrar/bloquear)
                License.RefreshIfDue(); return Json.Write(License.Status());
            case "/api/license/trial":
            {
                var b = Json.Read<Dictionary<string, string>>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                // If the body lacks "email", an empty string is passed on.
                return Json.Write(await License.Trial(!(b != null && b.TryGetValue("email", out var te)) ? "" : te));
            }
            case "/api/license/activate":
            {
                var b = Json.Read<Dictionary<string, string>>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                return Json.Write(await License.Activate(!(b != null && b.TryGetValue("key", out var ak)) ? "" : ak));
            }
            case "/api/license/deactivate":
                return Json.Write(await License.Deactivate());
            case "/api/ping":
                return Json.Write(new Dictionary<string, object?> { ["ok"] = true, ["bridge"] = "0.1.0", ["revit"] = Inbox.RevitVersion, ["document"] = Inbox.DocTitle, ["theme"] = RevitTheme() });
            case "/api/inbox":
                Inbox.LastPoll = DateTime.UtcNow;   // el panel aún está vivo aunque no le hayan cambiado la selección
                // A missing or non-numeric "after" parses as 0, so the first poll gets the current
                // snapshot.
                int.TryParse(req.QueryString["after"], out int after);
                var (seq, j) = Inbox.Get();
                // For example, with after=3 and seq=5 the stored snapshot JSON is embedded as-is.
                // With after=5 only the number is returned.
                return seq > after && j != null ? $"{{\"seq\":{seq},\"snapshot\":{j}}}" : $"{{\"seq\":{seq}}}";
            // Timeouts are in milliseconds: 60000 is one minute. Heavier routes below wait up to
            // 5, 10 or 30 minutes.
            case "/api/selection": return Json.Write((Snapshot)(await _revit.Run(app => Extract.FromSelection(app), 60000))!);
            case "/api/all": return Json.Write((Snapshot)(await _revit.Run(app => Inspect.AllColumns(app), 60000))!);
            case "/api/inspect":
            {
                var b = Json.Read<Dictionary<string, List<string>>>(body);
                var uids = b != null && b.TryGetValue("uids", out var u) ? u : new List<string>();
                return Json.Write(await _revit.Run(app => Inspect.Rebars(app, uids), 60000));
            }
            case "/api/params":
            {
                var b = Json.Read<Dictionary<string, List<string>>>(body);
                var uids = b != null && b.TryGetValue("uids", out var u) ? u : new List<string>();
                return Json.Write(await _revit.Run(app => Inspect.ParamsOf(app, uids), 60000));
            }
            case "/api/views":
            {
                var rq = Json.Read<ViewRequest>(body) ?? new ViewRequest();
                return Json.Write(await _revit.Run(app => Views.Run(app, rq), 300000));
            }
            case "/api/preview":
            {
                var rq = Json.Read<ViewRequest>(body) ?? new ViewRequest();
                return Json.Write(await _revit.Run(app => Views.Preview(app, rq), 600000));
            }
            case "/api/dwg":
            {
                var rq = Json.Read<Export.DwgRequest>(string.IsNullOrWhiteSpace(body) ? "{}" : body) ?? new Export.DwgRequest();
                return Json.Write(await _revit.Run(app => Export.Dwg(app, rq), 600000));
            }
            case "/api/etabs":
            {
                var rq = Json.Read<Etabs.EtabsRequest>(string.IsNullOrWhiteSpace(body) ? "{}" : body) ?? new Etabs.EtabsRequest();
                // The job ignores the UIApplication, yet it still runs through the queue on
                // Revit's thread.
                return Json.Write(await _revit.Run(_ => Etabs.Build(rq), 1800000));
            }
            case "/api/etabs/build":
            {
                var rq = Json.Read<EtabsBuild.Request>(body) ?? new EtabsBuild.Request();
                return Json.Write(await _revit.Run(app => EtabsBuild.Build(app, rq), 600000));
            }
            case "/api/config":                         // leer / guardar la marca (prefijo de parámetros)
                if (req.HttpMethod == "POST")
                {
                    var c = Json.Read<Dictionary<string, string>>(body);
                    // A missing "prefijo" sends "". If Brand.Set throws, its message is returned
                    // as ok false. Both GET and a successful POST end with the current prefix.
                    try { Brand.Set(c != null && c.TryGetValue("prefijo", out var p) ? p : ""); }
                    catch (Exception ex) { return Json.Write(new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message }); }
                }
                return Json.Write(new Dictionary<string, object?> { ["ok"] = true, ["prefijo"] = Brand.P, ["default"] = "Seldezo" });
            case "/api/templates":
                return Json.Write(await _revit.Run(app => Families.Templates(app), 120000));
            case "/api/families":
                return Json.Write(await _revit.Run(_ => Families.Catalog(), 30000));
            case "/api/families/open":
            {
                var dir = Families.UserFolder(true);         // la crea si falta
                // Opens the folder in the shell. If that fails, the folder path is still returned.
                try { Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true }); } catch { }
                return Json.Write(new Dictionary<string, object?> { ["ok"] = true, ["dir"] = dir });
            }
            case "/api/test/create":
            {
                var spec = Json.Read<Inspect.TestSpec>(body) ?? new Inspect.TestSpec();
                return Json.Write(await _revit.Run(app => Inspect.CreateTest(app, spec), 60000));
            }
            case "/api/test/delete":
                return Json.Write(await _revit.Run(app => Inspect.DeleteTest(app), 60000));
            case "/api/apply":
            {
                var plan = Json.Read<Plan>(body);
                return Json.Write((ApplyResult)(await _revit.Run(app => Apply.Run(app, plan!), 300000))!);
            }
            case "/api/select":
            {
                var sel = Json.Read<SelectRq>(body);
                var uids = sel?.Uids ?? new List<string>();
                // Zoom falls back to true only when the request object itself is null.
                await _revit.Run(app => { Apply.Select(app, uids, sel?.Zoom ?? true); return null; }, 18000);
                return "{\"ok\":true}";
            }
            default:
                // Thrown so Handle answers with a 500 carrying this message.
                throw new InvalidOperationException("Ruta desconocida: " + path);
        }
    }

    private void ServeFile(HttpListenerResponse res, string path)
    {
        path = Uri.UnescapeDataString(path);
        if (path.StartsWith("/prev/"))   // imágenes de preview 3D (rutas fuera de `_web`)
        {
            // Only the file name is kept, so any directory parts in the request cannot leave
            // PreviewDir.
            var pf = IOPath.Combine(Views.PreviewDir, IOPath.GetFileName(path));
            if (File.Exists(pf)) Send(res, 200, "image/png", File.ReadAllBytes(pf));
            else Send(res, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("No encontrado"));
            return;
        }
        // An empty path or the root maps to index.html.
        if (path == "/" || path == "") path = "/index.html";
        var rel = path.TrimStart('/').Replace('/', IOPath.DirectorySeparatorChar);
        // The trailing separator keeps a sibling folder whose name starts with the same text from
        // passing the prefix check below.
        var root = IOPath.GetFullPath(_web).TrimEnd(IOPath.DirectorySeparatorChar) + IOPath.DirectorySeparatorChar;
        var full = IOPath.GetFullPath(IOPath.Combine(root, rel));
        // GetFullPath has already collapsed "..", so a request like "/../x" resolves outside root
        // and gets a 404, the same as a missing file.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        { Send(res, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("No encontrado")); return; }
        Send(res, 200, Mime(full), File.ReadAllBytes(full));
    }

    /// <summary>
    /// Unknown extensions are sent as application/octet-stream.
    /// </summary>
    private static string Mime(string f) => IOPath.GetExtension(f).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".svg" => "image/svg+xml", ".png" => "image/png", ".json" => "application/json",
        ".woff2" => "font/woff2", ".ico" => "image/x-icon", ".webp" => "image/webp",
        ".wasm" => "application/wasm", ".map" => "application/json",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Every response path ends here or in an explicit Close. The body is never cached, and the
    /// response is closed after writing.
    /// </summary>
    private static void Send(HttpListenerResponse res, int code, string type, byte[] data)
    {
        res.StatusCode = code; res.ContentType = type;
        res.Headers["Cache-Control"] = "no-store";
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
        res.Close();
    }
}

/// <summary>Arranque del complemento: la cola de Revit con su ExternalEvent, el puente HTTP sobre la
/// carpeta web junto al complemento, la cinta con los comandos y la bandeja de la selección.</summary>
public class App : IExternalApplication
{
    private BridgeServer? _server;

    public Result OnStartup(UIControlledApplication a)
    {
        var revit = new RevitQueue();
        // The event is created here at startup and assigned before the server starts, so no
        // request can reach Run with a null event.
        revit.Event = ExternalEvent.Create(revit);
        var dir = IOPath.GetDirectoryName(typeof(App).Assembly.Location)!;
        _server = new BridgeServer(IOPath.Combine(dir, "web"), revit);
        _server.Start();
        Inbox.RevitVersion = a.ControlledApplication.VersionNumber;
        // The document title is refreshed both when a view is activated and when the selection
        // changes.
        a.ViewActivated += (_, e) => Inbox.DocTitle = e.Document.Title;
        a.SelectionChanged += (s, e) =>
        {
            Inbox.DocTitle = e.GetDocument().Title;
            // The snapshot is built directly on Revit's thread and published for polling. Any
            // failure is swallowed so the selection event never reports an error.
            try { Inbox.Put(Extract.FromSelection((UIApplication)s!)); } catch { }
        };
        a.CreateRibbonTab("Seldezo");
        var panel = a.CreateRibbonPanel("Seldezo", "Seldezo");
        // Each of the eight buttons uses its command's class name as its internal name and runs
        // that class from this assembly.
        foreach (var (cmd, text) in new[]
        {
            (typeof(ConvertCommand), "Convertir parecidos"), (typeof(ColorCommand), "Colorear"),
            (typeof(RebarCommand), "Acero"), (typeof(Rebar3DCommand), "Acero 3D"), (typeof(UnarmedCommand), "Sin armar"),
            (typeof(JoinCommand), "Unir"), (typeof(ParamsCommand), "Parámetros"), (typeof(SelectCommand), "Seleccionar"),
        })
            panel.AddItem(new PushButtonData(cmd.Name, text, typeof(App).Assembly.Location, cmd.FullName));
        return Result.Succeeded;
    }

    /// <summary>
    /// Stopping the server releases the listener when Revit closes.
    /// </summary>
    public Result OnShutdown(UIControlledApplication a) { _server?.Stop(); return Result.Succeeded; }
}
