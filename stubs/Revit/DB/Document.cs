// Sustituto de la API de Revit de Autodesk (no es Revit): el documento en memoria, sus
// vínculos de parámetros compartidos y el archivo de parámetros compartidos.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly SortedDictionary<long, Element> Els = new();
        internal long NextId = 100;
        internal readonly List<Action> UndoLog = new();
        internal Transaction Open;
        internal int Groups;
        internal readonly List<FailureMessage> Pending = new();
        internal readonly List<FailureMessage> Warnings = new();

        internal Document(Application app, string title)
        {
            Application = app; Title = title;
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ProjectInformation = Add(new ProjectInfo(), force: true);
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        /// <summary>
        /// Always false in this stub, whereas in Revit a document can report itself as read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public ProjectInfo ProjectInformation { get; }
        public View ActiveView { get; internal set; }

        internal void Touch() { if (Open == null) throw new ModificationOutsideTransactionException(); }
        internal void Log(Action undo) { if (Open != null || Groups > 0) UndoLog.Add(undo); }
        internal void UndoTo(int mark)
        {
            for (int i = UndoLog.Count - 1; i >= mark; i--) UndoLog[i]();
            UndoLog.RemoveRange(mark, UndoLog.Count - mark);
        }

        /// <summary>Registra un elemento nuevo (dentro de una transacción, salvo los internos).</summary>
        internal T Add<T>(T e, bool force = false) where T : Element
        {
            if (!force) Touch();
            e.Document = this;
            e.Id = new ElementId(NextId++);
            e.UniqueId = Guid.NewGuid().ToString() + "-" + e.Id.Value.ToString("x8");
            Els[e.Id.Value] = e;
            var id = e.Id.Value;
            Log(() => Els.Remove(id));
            e.Added();
            return e;
        }

        public Element GetElement(ElementId id) => id != null && Els.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uid) => string.IsNullOrEmpty(uid) ? null : Els.Values.FirstOrDefault(e => e.UniqueId == uid);
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            Touch();
            var gone = new List<Element>();
            void Take(Element e)
            {
                if (e == null || gone.Contains(e)) return;
                gone.Add(e);
                foreach (var d in e.Dependents().ToList()) Take(d);
            }
            foreach (var id in ids)
                Take(GetElement(id) ?? throw new ArgumentException("El elemento " + id + " no existe en el documento."));
            foreach (var e in gone)
            {
                Els.Remove(e.Id.Value);
                var k = e;
                Log(() => Els[k.Id.Value] = k);
            }
            return gone.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Only checks that a transaction is open and recomputes nothing; Revit's Regenerate
        /// updates the model's geometry and dependent data.
        /// </summary>
        public void Regenerate() { Touch(); }
        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
        internal void Post(string text, FailureSeverity sev, params ElementId[] ids) => Pending.Add(new FailureMessage(text, sev, ids));

        /// <summary>
        /// Returns the first FamilySymbol of the matching category, or InvalidElementId if there is
        /// none; Revit instead returns the type set as the document's default for that category.
        /// </summary>
        public ElementId GetDefaultFamilyTypeId(ElementId categoryId) =>
            Els.Values.OfType<FamilySymbol>().FirstOrDefault(s => (long)s.Bic == categoryId.Value)?.Id ?? ElementId.InvalidElementId;
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo()
        {
            Bic = BuiltInCategory.OST_ProjectInformation;
            Bag["Name"] = "Project Information";
            AddP(BuiltInParameter.PROJECT_NAME, "Proyecto");
            AddP(BuiltInParameter.PROJECT_NUMBER, "0001");
            AddP(BuiltInParameter.PROJECT_ADDRESS, "");
            AddP(BuiltInParameter.CLIENT_NAME, "");
        }
        public override string Name { get => get_Parameter(BuiltInParameter.PROJECT_NAME).AsString(); set => get_Parameter(BuiltInParameter.PROJECT_NAME).Set(value); }
        public string Number { get => get_Parameter(BuiltInParameter.PROJECT_NUMBER).AsString(); set => get_Parameter(BuiltInParameter.PROJECT_NUMBER).Set(value); }
    }

    // ── Parámetros compartidos ──

    public class SharedParameterElement : Element
    {
        internal InternalDefinition Def;
        public Guid GuidValue => Def.Guid;
        public static SharedParameterElement Lookup(Document doc, Guid g) =>
            doc.Els.Values.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == g);
    }

    public class CategorySet : IEnumerable<Category>
    {
        internal readonly List<Category> L = new();
        public bool Insert(Category c) { if (c == null || L.Contains(c)) return false; L.Add(c); return true; }
        public bool Contains(Category c) => L.Contains(c);
        internal bool Contains(BuiltInCategory b) => L.Any(c => c.BuiltInCategory == b);
        public int Size => L.Count;
        public bool IsEmpty => L.Count == 0;
        public IEnumerator<Category> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet cats) { Categories = cats ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet c) : base(c) { } public InstanceBinding() : base(null) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet c) : base(c) { } public TypeBinding() : base(null) { } }

    public class BindingMap : IEnumerable<Binding>
    {
        readonly Document _doc;
        readonly List<(InternalDefinition def, ElementBinding b)> _m = new();
        internal BindingMap(Document d) { _doc = d; }
        internal IEnumerable<(InternalDefinition, ElementBinding)> Pairs => _m;
        public int Size => _m.Count;

        InternalDefinition Resolve(Definition d, bool create)
        {
            if (d is InternalDefinition i) return i;
            var x = (ExternalDefinition)d;
            var spe = SharedParameterElement.Lookup(_doc, x.GUID);
            if (spe == null && create)
            {
                spe = new SharedParameterElement();
                spe.Def = new InternalDefinition(x.Name, x.Storage, x.Spec, BuiltInParameter.INVALID, ElementId.InvalidElementId) { Guid = x.GUID };
                spe.Bag["Name"] = x.Name;
                _doc.Add(spe);
                spe.Def.Id = spe.Id;
            }
            return spe?.Def;
        }
        public bool Contains(Definition d) { var i = Resolve(d, false); return i != null && _m.Any(p => p.def == i); }
        public Binding get_Item(Definition d) { var i = Resolve(d, false); return _m.FirstOrDefault(p => p.def == i).b; }
        public bool Insert(Definition d, Binding b) => Insert(d, b, GroupTypeId.Data);
        /// <summary>
        /// The group argument is ignored here, so the binding records no parameter group, unlike
        /// Revit, which places the parameter under the given group.
        /// </summary>
        public bool Insert(Definition d, Binding b, ForgeTypeId group)
        {
            _doc.Touch();
            if (Contains(d)) return false;
            var i = Resolve(d, true);
            var e = (i, (ElementBinding)b);
            _m.Add(e);
            _doc.Log(() => _m.Remove(e));
            return true;
        }
        public bool ReInsert(Definition d, Binding b) => ReInsert(d, b, GroupTypeId.Data);
        public bool ReInsert(Definition d, Binding b, ForgeTypeId group)
        {
            _doc.Touch();
            var i = Resolve(d, true);
            int k = _m.FindIndex(p => p.def == i);
            if (k < 0) return Insert(d, b, group);
            var old = _m[k];
            _m[k] = (i, (ElementBinding)b);
            _doc.Log(() => { int j = _m.FindIndex(p => p.def == i); if (j >= 0) _m[j] = old; });
            return true;
        }
        public DefinitionBindingMapIterator ForwardIterator() => new(_m.ToList());
        public IEnumerator<Binding> GetEnumerator() => _m.Select(p => (Binding)p.b).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<(InternalDefinition def, ElementBinding b)> _l;
        int _i = -1;
        internal DefinitionBindingMapIterator(List<(InternalDefinition, ElementBinding)> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public Definition Key => _l[_i].def;
        public object Current => _l[_i].b;
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { Name = name; Spec = spec; }
        public string Name { get; set; }
        internal ForgeTypeId Spec;
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid g, DefinitionGroup owner)
            : base(name, StorageOf(spec), spec) { GUID = g; OwnerGroup = owner; }
        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public bool Visible { get; internal set; } = true;
        public string Description { get; internal set; } = "";
        internal static StorageType StorageOf(ForgeTypeId s) =>
            s == SpecTypeId.String.Text ? StorageType.String
            : s == SpecTypeId.Int.Integer || s == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : s.TypeId.StartsWith("spec:reference") ? StorageType.ElementId : StorageType.Double;
    }

    public class Definitions : IEnumerable<Definition>
    {
        readonly DefinitionGroup _g;
        internal readonly List<ExternalDefinition> L = new();
        internal Definitions(DefinitionGroup g) { _g = g; }
        public int Size => L.Count;
        public Definition get_Item(string name) => L.FirstOrDefault(d => d.Name == name);
        public bool Contains(Definition d) => L.Contains(d);
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            if (L.Any(d => d.Name == o.Name)) throw new ArgumentException("Ya existe el parámetro " + o.Name);
            var d = new ExternalDefinition(o.Name, o.Spec, o.GUID == Guid.Empty ? Guid.NewGuid() : o.GUID, _g)
            { Visible = o.Visible, Description = o.Description ?? "" };
            L.Add(d);
            _g.File.Save();
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => L.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile f, string name) { File = f; Name = name; Definitions = new Definitions(this); }
        internal readonly DefinitionFile File;
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        readonly DefinitionFile _f;
        internal readonly List<DefinitionGroup> L = new();
        internal DefinitionGroups(DefinitionFile f) { _f = f; }
        public int Size => L.Count;
        public DefinitionGroup get_Item(string name) => L.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new ArgumentException("Ya existe el grupo " + name);
            var g = new DefinitionGroup(_f, name);
            L.Add(g);
            _f.Save();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>El archivo de parámetros compartidos: texto separado por tabuladores
    /// (líneas GROUP id nombre y PARAM guid nombre tipo grupo).</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
            var ids = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(path))
            {
                var c = line.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3) { var g = new DefinitionGroup(this, c[2]); Groups.L.Add(g); ids[c[1]] = g; }
                else if (c[0] == "PARAM" && c.Length >= 5 && ids.TryGetValue(c[4], out var og))
                    og.Definitions.L.Add(new ExternalDefinition(c[2], new ForgeTypeId(c[3]), Guid.Parse(c[1]), og));
            }
        }
        public string Filename { get; }
        public DefinitionGroups Groups { get; }
        /// <summary>
        /// Writes only the guid, name, data type and group number for each parameter, and renumbers
        /// groups from 1, so Visible and Description are lost when the file is read back; Revit's
        /// shared parameter file also keeps those columns.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string> { "# Archivo de parámetros compartidos", "*GROUP\tID\tNAME", };
            for (int i = 0; i < Groups.L.Count; i++) lines.Add($"GROUP\t{i + 1}\t{Groups.L[i].Name}");
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tGROUP");
            for (int i = 0; i < Groups.L.Count; i++)
                foreach (var d in Groups.L[i].Definitions.L) lines.Add($"PARAM\t{d.GUID}\t{d.Name}\t{d.GetDataType().TypeId}\t{i + 1}");
            File.WriteAllLines(Filename, lines);
        }
    }
}
