// Sustituto de la API de Revit de Autodesk (no es Revit): la aplicación, el almacenamiento
// extensible y los atributos de los comandos. Una familia (.rfa) es, para este sustituto,
// un JSON: {"category":"OST_…","material":"Concrete","types":{"Tipo":{"b":0.98,…}}}
// (números en pies = parámetros de longitud; textos = parámetros de texto).
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Always gives "2026" in this stub, whereas Revit's VersionNumber reports the version of
        /// the Revit that is actually running.
        /// </summary>
        public string VersionNumber => "2026";
    }

    public class Application : ControlledApplication
    {
        public string SharedParametersFilename { get; set; } = "";
        /// <summary>El fabricante (VendorId del manifiesto) del complemento en curso: lo fija quien carga el complemento.</summary>
        public string ActiveAddInVendorId { get; set; } = "";

        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        /// <summary>Un proyecto nuevo con el contenido de una plantilla (tipos de vista, de texto, de cota…).</summary>
        public Document NewProjectDocument(string template)
        {
            // The template argument is ignored here: every new project gets the same fixed content
            // from Template.Fill plus one wall type and one floor type, whereas Revit builds the
            // new project from the template file that the path names.
            var d = new Document(this, "Proyecto1");
            Template.Fill(d);
            var w = new WallType();
            w.Bag["Name"] = "Generic - 200mm";
            w.Bag["CS"] = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 200 / 304.8, ElementId.InvalidElementId);
            var f = new FloorType();
            f.Bag["Name"] = "Generic 300mm";
            f.Bag["CS"] = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 300 / 304.8, ElementId.InvalidElementId);
            d.Add(w, force: true); d.Add(f, force: true);
            return d;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Carga una familia desde su archivo; false si ya estaba cargada.</summary>
        public bool LoadFamily(string path, out Family family)
        {
            Touch();
            var name = Path.GetFileNameWithoutExtension(path);
            family = Els.Values.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family != null) return false;
            if (!File.Exists(path)) throw new FileNotFoundException("No existe la familia.", path);
            using var js = JsonDocument.Parse(File.ReadAllText(path));
            var r = js.RootElement;
            var bic = Enum.Parse<BuiltInCategory>(r.GetProperty("category").GetString());
            var f = new Family();
            f.Bag["Name"] = name; f.Bag["Cat"] = bic;
            if (r.TryGetProperty("material", out var m))
                f.Bag["Mat"] = Enum.Parse<Autodesk.Revit.DB.Structure.StructuralMaterialType>(m.GetString());
            family = Add(f);
            foreach (var t in r.GetProperty("types").EnumerateObject())
            {
                var s = new FamilySymbol { Bic = bic };
                s.Bag["Name"] = t.Name; s.Bag["Family"] = f;
                s.AddP(BuiltInParameter.SYMBOL_NAME_PARAM, key: "Name");
                s.AddP(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                if (bic is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralFoundation)
                    s.AddP(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                foreach (var p in t.Value.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number) s.AddP(p.Name, StorageType.Double, p.Value.GetDouble());
                    else s.AddP(p.Name, StorageType.String, p.Value.GetString());
                Add(s);
            }
            return true;
        }
        public bool LoadFamily(string path) => LoadFamily(path, out _);
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name, Type t) { FieldName = name; ValueType = t; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> All = new();
        internal Schema(Guid g) { GUID = g; }
        public Guid GUID { get; }
        public string SchemaName { get; internal set; } = "";
        public string VendorId { get; internal set; } = "";
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        internal readonly List<Field> Fields = new();
        public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);
        public static Schema Lookup(Guid g) { lock (All) return All.TryGetValue(g, out var s) ? s : null; }
        internal static Schema Register(Schema s) { lock (All) { if (All.ContainsKey(s.GUID)) throw new InvalidOperationException("El esquema ya existe."); All[s.GUID] = s; } return s; }
    }

    public class SchemaBuilder
    {
        readonly Schema _s;
        public SchemaBuilder(Guid g) { _s = new Schema(g); }
        public SchemaBuilder SetSchemaName(string n) { _s.SchemaName = n; return this; }
        public SchemaBuilder SetVendorId(string v) { _s.VendorId = v; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel a) { _s.ReadAccessLevel = a; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel a) { _s.WriteAccessLevel = a; return this; }
        /// <summary>
        /// Only the field name and value type are recorded, and the returned FieldBuilder is empty,
        /// so nothing more can be set on the field; Revit's FieldBuilder offers setters such as
        /// SetSpec and SetDocumentation.
        /// </summary>
        public FieldBuilder AddSimpleField(string name, Type t) { _s.Fields.Add(new Field(name, t)); return new FieldBuilder(); }
        public Schema Finish() => Schema.Register(_s);
    }
    public class FieldBuilder { }

    public class Entity
    {
        readonly Dictionary<string, object> _v;
        public Entity() { }
        public Entity(Schema s) { Schema = s; _v = new(); }
        internal Entity(Schema s, Dictionary<string, object> v) { Schema = s; _v = new(v); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(string field, T value)
        {
            var f = Schema?.GetField(field) ?? throw new ArgumentException("El campo no existe: " + field);
            if (f.ValueType != typeof(T)) throw new ArgumentException("El campo " + field + " no es de ese tipo.");
            _v[field] = value;
        }
        public T Get<T>(string field)
        {
            if (Schema?.GetField(field) == null) throw new ArgumentException("El campo no existe: " + field);
            return _v.TryGetValue(field, out var v) ? (T)v : default;
        }
        internal Dictionary<string, object> Values => _v;
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;
    public partial class Element
    {
        public Entity GetEntity(Schema s) =>
            G<Dictionary<string, object>>("Entity:" + s.GUID, null) is { } v ? new Entity(s, v) : new Entity();
        /// <summary>Guarda la entidad; un esquema de escritura «Vendor» sólo lo escribe el complemento de ese fabricante.</summary>
        public void SetEntity(Entity e)
        {
            var s = e.Schema ?? throw new ArgumentException("Entidad inválida.");
            // Only the Vendor write level is enforced here, and GetEntity checks no read level at
            // all; Revit also restricts reads by ReadAccessLevel and enforces the Application
            // level against the schema's application id.
            if (s.WriteAccessLevel == AccessLevel.Vendor && !string.Equals(s.VendorId, Document.Application?.ActiveAddInVendorId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Escritura no permitida: el esquema es del fabricante «" + s.VendorId + "».");
            S("Entity:" + s.GUID, new Dictionary<string, object>(e.Values));
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(Autodesk.Revit.DB.TransactionMode mode) { Mode = mode; }
        public Autodesk.Revit.DB.TransactionMode Mode { get; }
    }
}

// Espacios de nombres que el complemento importa sin usar ninguno de sus tipos.
namespace Autodesk.Revit.DB.Plumbing { internal static class Namespace { } }
namespace Autodesk.Revit.DB.Electrical { internal static class Namespace { } }
namespace Autodesk.Revit.DB.Architecture { internal static class Namespace { } }
