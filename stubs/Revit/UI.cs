// Sustituto de la API de Revit de Autodesk (no es Revit): la interfaz. Revit no está aquí:
// quien hace de Revit (examples/Host) crea la UIApplication, abre el documento, carga el
// complemento y ejecuta los eventos externos pendientes en su hilo; los miembros marcados
// «gancho del sustituto» son esa parte de Revit.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _l = new();
        public bool Insert(Element e) { if (_l.Contains(e)) return false; _l.Add(e); return true; }
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public IEnumerator<Element> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Events;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        /// <summary>Gancho del sustituto: Revit arma estos datos al pulsar un botón.</summary>
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app) { Application = app; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Gancho del sustituto: abre el documento en la interfaz y activa su vista.</summary>
        public UIDocument Open(Document doc, View active)
        {
            ActiveUIDocument = new UIDocument(doc) { Ui = this };
            ActiveUIDocument.ActiveView = active;
            return ActiveUIDocument;
        }
        internal void Selected(Document d, ICollection<ElementId> ids) => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(d, ids));
        internal void Activated(Document d, View cur) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(d, cur));
    }

    public class UIControlledApplication
    {
        readonly UIApplication _ui;
        internal readonly List<(string tab, RibbonPanel panel)> Panels = new();
        internal readonly List<string> Tabs = new();
        /// <summary>Gancho del sustituto: lo que Revit pasa a OnStartup.</summary>
        public UIControlledApplication(UIApplication ui) { _ui = ui; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => _ui.Application;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged { add => _ui.SelectionChanged += value; remove => _ui.SelectionChanged -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => _ui.ViewActivated += value; remove => _ui.ViewActivated -= value; }
        public void CreateRibbonTab(string name)
        {
            if (Tabs.Contains(name)) throw new ArgumentException("La pestaña ya existe: " + name);
            Tabs.Add(name);
        }
        /// <summary>
        /// Panel names within a tab are not checked for duplicates here, whereas Revit throws when
        /// the tab already has a panel with that name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            if (!Tabs.Contains(tab)) throw new ArgumentException("No existe la pestaña: " + tab);
            var p = new RibbonPanel(name);
            Panels.Add((tab, p));
            return p;
        }
        public List<RibbonPanel> GetRibbonPanels(string tab) => Panels.Where(p => p.tab == tab).Select(p => p.panel).ToList();
    }

    public class UIDocument
    {
        internal UIApplication Ui;
        public UIDocument(Document doc) { Document = doc; Selection = new Autodesk.Revit.UI.Selection.Selection(this); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document) throw new ArgumentException("La vista no es de este documento.");
                Document.ActiveView = value;
                Ui?.Activated(Document, value);
            }
        }
        internal ICollection<ElementId> Shown = new List<ElementId>();
        /// <summary>
        /// Only the ids are stored; Revit's ShowElements also zooms and scrolls the view so that
        /// the elements can be seen.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { Shown = ids.ToList(); }
        public void ShowElements(ElementId id) => ShowElements(new List<ElementId> { id });
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Un evento externo: Raise() lo deja pendiente y Revit lo ejecuta en su hilo.</summary>
    public class ExternalEvent : IDisposable
    {
        static readonly List<ExternalEvent> Queue = new();
        static readonly AutoResetEvent Signal = new(false);
        readonly IExternalEventHandler _h;
        ExternalEvent(IExternalEventHandler h) { _h = h; }
        public static ExternalEvent Create(IExternalEventHandler h) => new(h ?? throw new ArgumentNullException(nameof(h)));
        public ExternalEventRequest Raise()
        {
            lock (Queue)
            {
                if (Queue.Contains(this)) return ExternalEventRequest.Pending;
                Queue.Add(this);
            }
            Signal.Set();
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() { lock (Queue) Queue.Remove(this); }

        /// <summary>Gancho del sustituto: espera hasta <paramref name="ms"/> a que haya un evento pendiente.</summary>
        public static bool WaitPending(int ms) => Signal.WaitOne(ms);
        /// <summary>Gancho del sustituto: ejecuta en el hilo que llama los eventos pendientes; devuelve cuántos.</summary>
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> now;
            lock (Queue) { now = Queue.ToList(); Queue.Clear(); }
            foreach (var e in now)
                try { e._h.Execute(app); }
                catch (Exception ex) { Console.Error.WriteLine($"[{e._h.GetName()}] {ex.Message}"); }
            return now.Count;
        }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    /// <summary>Escribe su texto en la consola y responde con su primer botón.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult Show()
        {
            Console.WriteLine($"[TaskDialog] {Title}: {string.Join("\n", new[] { MainInstruction, MainContent, FooterText }.Where(s => !string.IsNullOrEmpty(s)))}");
            foreach (TaskDialogCommonButtons b in Enum.GetValues(typeof(TaskDialogCommonButtons)))
                if (b != 0 && CommonButtons.HasFlag(b)) return Enum.Parse<TaskDialogResult>(b.ToString());
            return TaskDialogResult.Close;
        }
        public static TaskDialogResult Show(string title, string instruction) => new TaskDialog(title) { MainInstruction = instruction }.Show();
        public static TaskDialogResult Show(string title, string instruction, TaskDialogCommonButtons b) =>
            new TaskDialog(title) { MainInstruction = instruction, CommonButtons = b }.Show();
    }

    public enum UITheme { Light, Dark }
    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; } = "";
    }
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        { Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }
    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData d) { Name = d.Name; }
        public string Name { get; }
    }
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) : base(d) { AssemblyName = d.AssemblyName; ClassName = d.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }
    public class RibbonPanel
    {
        readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData d)
        {
            if (_items.Any(i => i.Name == d.Name)) throw new ArgumentException("Ya hay un botón con ese nombre: " + d.Name);
            var i = d is PushButtonData p ? new PushButton(p) : new RibbonItem(d);
            _items.Add(i);
            return i;
        }
        public IList<RibbonItem> GetItems() => _items.ToList();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly UIDocument _u;
        List<ElementId> _ids = new();
        internal Selection(UIDocument u) { _u = u; }
        public ICollection<ElementId> GetElementIds() => _ids.Where(i => _u.Document.GetElement(i) != null).ToList();
        public void SetElementIds(ICollection<ElementId> ids)
        {
            _ids = ids.Distinct().ToList();
            _u.Ui?.Selected(_u.Document, GetElementIds());
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class SelectionChangedEventArgs : EventArgs
    {
        readonly Document _d; readonly ICollection<ElementId> _ids;
        internal SelectionChangedEventArgs(Document d, ICollection<ElementId> ids) { _d = d; _ids = ids; }
        public Document GetDocument() => _d;
    }
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document d, View cur) { Document = d; CurrentActiveView = cur; }
        public Document Document { get; }
        public View CurrentActiveView { get; }
    }
}
