// El anfitrión de ejemplo: hace la parte de Revit sobre el sustituto de su API (stubs/Revit).
// Abre el modelo inicial (Model.cs), carga el complemento desde su manifiesto (Seldezo.addin),
// llama a su OnStartup y ejecuta en su propio hilo de Revit los eventos externos y las órdenes
// escritas en la entrada: select <uid>…, run <Comando>, list [categoría], quit.
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Host;

public sealed class Revit : IDisposable
{
    public Application App { get; } = new();
    public UIApplication Ui { get; }
    public Document Doc => Ui.ActiveUIDocument.Document;
    readonly UIControlledApplication _ctl;
    readonly IExternalApplication _addIn;
    readonly Assembly _asm;
    readonly BlockingCollection<Action> _work = new();
    readonly Thread _thread;
    volatile bool _stop;

    public Revit(string dir)
    {
        Ui = new UIApplication(App);
        var doc = Model.Open(App);
        // Como Revit: el manifiesto dice qué ensamblado, qué clase y qué fabricante.
        var m = XDocument.Load(Path.Combine(dir, "Seldezo.addin")).Root!.Element("AddIn")!;
        _asm = Assembly.LoadFrom(Path.Combine(dir, m.Element("Assembly")!.Value));
        App.ActiveAddInVendorId = m.Element("VendorId")!.Value;
        _addIn = (IExternalApplication)Activator.CreateInstance(_asm.GetType(m.Element("FullClassName")!.Value, true)!)!;
        _ctl = new UIControlledApplication(Ui);
        if (_addIn.OnStartup(_ctl) != Result.Succeeded) throw new InvalidOperationException("El complemento no arrancó.");
        Open(doc);
        _thread = new Thread(Loop) { IsBackground = true, Name = "Revit" };
        _thread.Start();
    }

    /// <summary>Abre el documento en la interfaz con su vista 3D activa (como Revit al abrir un modelo).</summary>
    public void Open(Document doc) =>
        Ui.Open(doc, new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().First(v => !v.IsTemplate));

    // El hilo de Revit: los eventos externos pendientes y las órdenes, uno tras otro.
    void Loop()
    {
        while (!_stop)
        {
            ExternalEvent.WaitPending(20);
            ExternalEvent.RunPending(Ui);
            while (_work.TryTake(out var a)) a();
        }
    }

    /// <summary>Ejecuta en el hilo de Revit y espera el resultado.</summary>
    public T Invoke<T>(Func<T> f)
    {
        var t = new TaskCompletionSource<T>();
        _work.Add(() => { try { t.SetResult(f()); } catch (Exception e) { t.SetException(e); } });
        return t.Task.GetAwaiter().GetResult();
    }

    /// <summary>Una orden de la entrada; devuelve lo que se imprime.</summary>
    public string Do(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        return Invoke(() => w[0] switch
        {
            "select" => Select(w.Skip(1)),
            "run" when w.Length > 1 => Run(w[1]),
            "list" => List(w.Length > 1 ? string.Join(" ", w.Skip(1)) : null),
            _ => "Órdenes: select <uid>…, run <Comando>, list [categoría], quit",
        });
    }

    string Select(IEnumerable<string> uids)
    {
        var ids = uids.Select(u => Doc.GetElement(u)?.Id ?? throw new ArgumentException("No existe " + u)).ToList();
        Ui.ActiveUIDocument.Selection.SetElementIds(ids);
        return $"{ids.Count} seleccionado(s)";
    }

    // Pulsar un botón de la cinta: Revit crea el comando por su clase y lo ejecuta.
    string Run(string name)
    {
        var b = _ctl.GetRibbonPanels("Seldezo").SelectMany(p => p.GetItems()).OfType<PushButton>()
            .FirstOrDefault(x => x.ClassName == name || x.ClassName.EndsWith("." + name)) ?? throw new ArgumentException("No hay botón para " + name);
        var cmd = (IExternalCommand)Activator.CreateInstance(_asm.GetType(b.ClassName, true)!)!;
        string msg = "";
        var r = cmd.Execute(new ExternalCommandData(Ui), ref msg, new ElementSet());
        return "Result: " + r + (msg.Length > 0 ? " · " + msg : "");
    }

    string List(string? cat) => string.Join("\n", new FilteredElementCollector(Doc).WhereElementIsNotElementType()
        .Where(e => e.Category != null && (cat == null || e.Category.Name.Equals(cat, StringComparison.OrdinalIgnoreCase)))
        .Select(e => $"{e.Id}\t{e.UniqueId}\t{e.Category!.Name}\t{e.Name}"));

    public void Dispose()
    {
        _addIn.OnShutdown(_ctl);
        _stop = true;
        _thread.Join();
    }

    static void Main()
    {
        using var revit = new Revit(AppContext.BaseDirectory);
        Console.WriteLine($"Revit (sustituto) · {revit.Doc.Title} · puente en http://localhost:51791/ · escribe «quit» para salir.");
        string? line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            try { Console.WriteLine(revit.Do(line)); }
            catch (Exception e) { Console.WriteLine("Error: " + e.Message); }
    }
}
