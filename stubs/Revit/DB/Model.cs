// Sustituto de la API de Revit de Autodesk (no es Revit): niveles, ejes, familias, ejemplares,
// losas, muros, materiales y formas directas. Un pilar o una viga es una caja que sale del
// ancho y peralte de su tipo y de su colocación; una losa, su contorno extruido por su espesor;
// un muro, su trazo con su ancho y su altura.
using System.Text.Json;

namespace Autodesk.Revit.DB
{
    public abstract class Location
    {
        internal Element E;
    }
    public class LocationPoint : Location
    {
        public XYZ Point { get => E.G("Point", XYZ.Zero); set => E.S("Point", value); }
        public double Rotation => E.G("Rot", 0.0);
    }
    public class LocationCurve : Location
    {
        public Curve Curve { get => E.G<Curve>("Curve", null); set => E.S("Curve", value); }
    }

    public class Level : Element
    {
        internal Level()
        {
            Bic = BuiltInCategory.OST_Levels;
            AddP(BuiltInParameter.LEVEL_ELEV, 0.0, key: "Elev");
        }
        public double Elevation { get => G("Elev", 0.0); set => S("Elev", value); }
        public static Level Create(Document doc, double elev)
        {
            var l = new Level();
            l.Bag["Elev"] = elev;
            int n = doc.Els.Values.OfType<Level>().Count() + 1;
            while (doc.Els.Values.OfType<Level>().Any(x => x.Name == "Level " + n)) n++;
            l.Bag["Name"] = "Level " + n;
            return doc.Add(l);
        }
        public override string Name { get => base.Name; set => base.Name = Unique<Level>(value, "Ya hay un nivel con ese nombre."); }
    }

    /// <summary>Un plano de referencia con trazo propio por vista (ejes).</summary>
    public abstract class DatumPlane : Element
    {
        public Curve Curve => G<Curve>("Curve", null);
        /// <summary>
        /// The extent type is ignored. A curve set for this view is returned whatever the type;
        /// without one, the model curve is returned. Revit keeps model extents and view-specific
        /// extents apart.
        /// </summary>
        public IList<Curve> GetCurvesInView(DatumExtentType t, View v) => new List<Curve> { G<Curve>("Curve:" + v.Id.Value, Curve) };
        public void SetCurveInView(DatumExtentType t, View v, Curve c) => S("Curve:" + v.Id.Value, c);
    }

    public class Grid : DatumPlane
    {
        internal Grid() { Bic = BuiltInCategory.OST_Grids; }
        public static Grid Create(Document doc, Line line)
        {
            var g = new Grid();
            g.Bag["Curve"] = line;
            int n = doc.Els.Values.OfType<Grid>().Count() + 1;
            g.Bag["Name"] = n.ToString();
            return doc.Add(g);
        }
        public override string Name { get => base.Name; set => base.Name = Unique<Grid>(value, "Ya hay un eje con ese nombre."); }
        internal override List<GeometryObject> Geometry(Options o) => new() { Curve };
    }

    public class Family : Element
    {
        public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType => G("Mat", Autodesk.Revit.DB.Structure.StructuralMaterialType.Undefined);
        public ISet<ElementId> GetFamilySymbolIds() => Document.Els.Values.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
        /// <summary>
        /// Fixed at true here, whereas Revit reports false for families that cannot be edited.
        /// </summary>
        public bool IsEditable => true;
    }

    public class FamilySymbol : ElementType
    {
        public Family Family => G<Family>("Family", null);
        public new string FamilyName => Family?.Name ?? "";
        public bool IsActive => G("Active", false);
        public void Activate() => S("Active", true);
        public Autodesk.Revit.DB.Structure.StructuralSection GetStructuralSection() => G<Autodesk.Revit.DB.Structure.StructuralSection>("Section", null);
        internal override void Added() { Bag["FamilyName"] = FamilyName; }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance() { }
        public FamilySymbol Symbol => Document.GetElement(GetTypeId()) as FamilySymbol;
        public Element Host => Document.GetElement(G<ElementId>("HostId", null));
        public Autodesk.Revit.DB.Structure.StructuralType StructuralType => G("SType", Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType =>
            Symbol?.Family?.StructuralMaterialType ?? Autodesk.Revit.DB.Structure.StructuralMaterialType.Undefined;
        public ElementId StructuralMaterialId =>
            new[] { get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM), Symbol?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM) }
                .FirstOrDefault(p => p != null && p.HasValue)?.AsElementId() ?? ElementId.InvalidElementId;
        public override string Name { get => Symbol?.Name ?? ""; set => throw new InvalidOperationException("El nombre de un ejemplar es el de su tipo."); }
        public override Location Location => Bag.ContainsKey("Curve") ? new LocationCurve { E = this } : new LocationPoint { E = this };

        double TypeDim(params string[] names)
        {
            foreach (var n in names)
                if ((LookupParameter(n) ?? Symbol?.LookupParameter(n)) is { StorageType: StorageType.Double, HasValue: true } p) return p.AsDouble();
            return 0;
        }
        double Lv(BuiltInParameter bip) => Document.GetElement(get_Parameter(bip)?.AsElementId() ?? ElementId.InvalidElementId) is Level l ? l.Elevation : 0;
        double Off(BuiltInParameter bip) => get_Parameter(bip)?.AsDouble() ?? 0;
        bool Vertical => get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM) != null;

        public Transform GetTransform()
        {
            if (Location is LocationCurve lc)
            {
                var a = lc.Curve.GetEndPoint(0); var x = (lc.Curve.GetEndPoint(1) - a).Normalize();
                var y = XYZ.BasisZ.CrossProduct(x); y = y.IsZeroLength() ? XYZ.BasisY : y.Normalize();
                return new Transform(a, x, y, x.CrossProduct(y));
            }
            var p = ((LocationPoint)Location).Point; var r = ((LocationPoint)Location).Rotation;
            return new Transform(p, new XYZ(Math.Cos(r), Math.Sin(r), 0), new XYZ(-Math.Sin(r), Math.Cos(r), 0), XYZ.BasisZ);
        }
        public Transform GetTotalTransform() => GetTransform();

        /// <summary>La caja del ejemplar en sus ejes locales (origen en su punto o en el inicio de su eje).</summary>
        internal Solid LocalBox()
        {
            if (Location is LocationCurve lc)
            {
                double w = TypeDim("b", "Width", "Ancho", "bf", "B"), d = TypeDim("h", "Depth", "Peralte", "d", "H", "Height");
                if (w <= 0 || d <= 0) return null;
                return Solid.Box(new XYZ(0, -w / 2, -d), XYZ.BasisX * lc.Curve.Length, XYZ.BasisY * w, XYZ.BasisZ * d);
            }
            double z = ((LocationPoint)Location).Point.Z;
            if (Vertical)
            {
                double b = TypeDim("b", "Width", "Ancho", "bf", "B"), h = TypeDim("h", "Depth", "Peralte", "d", "H");
                double z0 = Lv(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) + Off(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                double z1 = Lv(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM) + Off(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                if (b <= 0 || h <= 0 || z1 - z0 <= 1e-6) return null;
                return Solid.Box(new XYZ(-b / 2, -h / 2, z0 - z), XYZ.BasisX * b, XYZ.BasisY * h, XYZ.BasisZ * (z1 - z0));
            }
            double W = TypeDim("Width", "b", "Ancho"), L = TypeDim("Length", "Largo", "Depth", "h"), T = TypeDim("Foundation Thickness", "Thickness", "Height", "Espesor", "Altura");
            if (L <= 0) L = W;
            if (W <= 0 || T <= 0) return null;
            bool down = Bic == BuiltInCategory.OST_StructuralFoundation;
            return Solid.Box(new XYZ(-W / 2, -L / 2, down ? -T : 0), XYZ.BasisX * W, XYZ.BasisY * L, XYZ.BasisZ * T);
        }
        internal override List<GeometryObject> Geometry(Options o)
        {
            var s = LocalBox();
            if (s == null) return new();
            s.Owner = this;
            return new() { Solid.Moved(s, GetTransform()) };
        }
        public GeometryElement GetOriginalGeometry(Options o) => LocalBox() is { } s ? new GeometryElement(new() { s }) : null;

        /// <summary>Los planos de referencia de la caja: caras izquierda/derecha (x), frente/fondo (y), abajo/arriba (z).</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType t)
        {
            var s = LocalBox();
            if (s == null) return new List<Reference>();
            var want = t switch
            {
                FamilyInstanceReferenceType.Left => -XYZ.BasisX, FamilyInstanceReferenceType.Right => XYZ.BasisX,
                FamilyInstanceReferenceType.Front => -XYZ.BasisY, FamilyInstanceReferenceType.Back => XYZ.BasisY,
                FamilyInstanceReferenceType.Bottom => -XYZ.BasisZ, FamilyInstanceReferenceType.Top => XYZ.BasisZ,
                _ => null,
            };
            if (want == null) return new List<Reference>();
            var tr = GetTransform();
            return s.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.IsAlmostEqualTo(want, 1e-6))
                .Select(f => { var m = f.Moved(tr); m.Owner = this; return new Reference(this, m); }).ToList();
        }
    }

    public class HostObject : Element
    {
        /// <summary>
        /// All four flags are ignored. Every family instance whose stored host id equals this
        /// element's id is returned. Revit filters the result by openings, shadows, embedded walls
        /// and shared embedded inserts.
        /// </summary>
        public IList<ElementId> FindInserts(bool openings, bool shadows, bool embedded, bool shared) =>
            Document.Els.Values.Where(e => e.G<ElementId>("HostId", null) == Id && e is FamilyInstance).Select(e => e.Id).ToList();
        internal List<GeometryObject> Prism(List<XYZ> outer, List<List<XYZ>> holes, XYZ v)
        {
            if (outer.Count < 3 || v.IsZeroLength()) return new();
            return new() { new Solid(outer, holes, v) { Owner = this } };
        }
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure GetCompoundStructure() => G<CompoundStructure>("CS", null);
        public void SetCompoundStructure(CompoundStructure cs) => S("CS", cs);
        internal double Thickness => GetCompoundStructure()?.GetWidth() ?? 0;
    }

    public class FloorType : HostObjAttributes
    {
        internal FloorType() { Bic = BuiltInCategory.OST_Floors; Bag["FamilyName"] = "Floor"; }
        public bool IsFoundationSlab => G("Found", false);
    }

    public class Floor : HostObject
    {
        internal Floor() { }
        public FloorType FloorType => Document.GetElement(GetTypeId()) as FloorType;
        public static Floor Create(Document doc, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) =>
            Create(doc, profile, typeId, levelId, false, null, 0);
        /// <summary>
        /// slopeArrow and slope are ignored, so the floor is always flat. Revit slopes the floor
        /// along the arrow by the given slope.
        /// </summary>
        public static Floor Create(Document doc, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, bool structural, Curve slopeArrow, double slope)
        {
            var t = doc.GetElement(typeId) as FloorType ?? throw new ArgumentException("No es un tipo de suelo.");
            var f = new Floor { Bic = t.IsFoundationSlab ? BuiltInCategory.OST_StructuralFoundation : BuiltInCategory.OST_Floors };
            f.Bag["TypeId"] = typeId; f.Bag["LevelId"] = levelId;
            f.Bag["Loops"] = profile.Select(l => l.Points()).ToList();
            f.AddP(BuiltInParameter.ALL_MODEL_MARK); f.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            f.AddP(BuiltInParameter.LEVEL_PARAM, key: "LevelId", ro: true);
            f.AddP(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, structural || t.IsFoundationSlab ? 1 : 0);
            f.AddP(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            f.AddP(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM).Calc = () => f.FloorType?.Thickness;
            f.AddP(BuiltInParameter.CLEAR_COVER_TOP); f.AddP(BuiltInParameter.CLEAR_COVER_BOTTOM); f.AddP(BuiltInParameter.CLEAR_COVER_OTHER);
            f.AddP(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM).Calc = () =>
                t.GetCompoundStructure() is { } cs && cs.LayerCount > 0 ? cs.GetMaterialId(Math.Max(0, cs.StructuralMaterialIndex)) : null;
            return doc.Add(f);
        }
        internal override List<GeometryObject> Geometry(Options o)
        {
            var loops = G<List<List<XYZ>>>("Loops", null);
            double top = (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;
            top += get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();
            double th = FloorType?.Thickness ?? 0;
            if (loops == null || th <= 0) return new();
            var at = loops.Select(l => l.Select(p => new XYZ(p.X, p.Y, top - th)).ToList()).ToList();
            return Prism(at[0], at.Skip(1).ToList(), XYZ.BasisZ * th);
        }
    }

    public class WallType : HostObjAttributes
    {
        internal WallType() { Bag["FamilyName"] = "Basic Wall"; Bic = BuiltInCategory.OST_Walls; }
        public WallKind Kind => G("Kind", WallKind.Basic);
        public double Width => Thickness;
    }

    public class Wall : HostObject
    {
        internal Wall() { Bic = BuiltInCategory.OST_Walls; }
        public WallType WallType => Document.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? 0;
        public Autodesk.Revit.DB.Structure.StructuralWallUsage StructuralUsage
        {
            get => G("Usage", Autodesk.Revit.DB.Structure.StructuralWallUsage.NonBearing);
            set => S("Usage", value);
        }
        public override Location Location => new LocationCurve { E = this };
        /// <summary>
        /// offset is never stored, so the wall always starts at its level's elevation, whereas
        /// Revit applies it as the wall's base offset. flip is stored but takes no part in the
        /// geometry below.
        /// </summary>
        public static Wall Create(Document doc, Curve c, ElementId typeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (doc.GetElement(typeId) is not Autodesk.Revit.DB.WallType) throw new ArgumentException("No es un tipo de muro.");
            var w = new Wall();
            w.Bag["Curve"] = c; w.Bag["TypeId"] = typeId; w.Bag["LevelId"] = levelId; w.Bag["Flip"] = flip;
            w.Bag["Usage"] = structural ? Autodesk.Revit.DB.Structure.StructuralWallUsage.Bearing : Autodesk.Revit.DB.Structure.StructuralWallUsage.NonBearing;
            w.AddP(BuiltInParameter.ALL_MODEL_MARK); w.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            w.AddP(BuiltInParameter.WALL_BASE_CONSTRAINT, key: "LevelId");
            w.AddP(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            w.AddP(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
            w.AddP(BuiltInParameter.CLEAR_COVER_OTHER);
            return doc.Add(w);
        }
        internal override List<GeometryObject> Geometry(Options o)
        {
            var c = G<Curve>("Curve", null);
            // Only a straight curve yields a solid here, so a wall along an arc gets no geometry.
            // Revit builds walls along arcs too.
            if (c is not Line ln || Width <= 0) return new();
            double z = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + 0;
            double h = get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
            var a = ln.GetEndPoint(0); var d = ln.GetEndPoint(1) - a;
            var n = XYZ.BasisZ.CrossProduct(d).Normalize() * (Width / 2);
            var o0 = new XYZ(a.X, a.Y, z) - n;
            return new() { new Solid(new() { o0, o0 + d, o0 + d + n * 2, o0 + n * 2 }, new(), XYZ.BasisZ * h) { Owner = this } };
        }
    }

    public class WallFoundation : HostObject
    {
        public ElementId WallId => G("WallId", ElementId.InvalidElementId);
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment f, ElementId mat) { Width = width; Function = f; MaterialId = mat; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class CompoundStructure
    {
        readonly List<CompoundStructureLayer> _l;
        CompoundStructure(List<CompoundStructureLayer> l) { _l = l; }
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment f, double width, ElementId mat) =>
            new(new() { new CompoundStructureLayer(width, f, mat) });
        public IList<CompoundStructureLayer> GetLayers() => _l.ToList();
        public int LayerCount => _l.Count;
        public int StructuralMaterialIndex => _l.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
        public ElementId GetMaterialId(int i) => _l[i].MaterialId;
        public double GetWidth() => _l.Sum(l => l.Width);
    }

    public class Material : Element
    {
        internal Material() { Bic = BuiltInCategory.OST_Materials; }
        public string MaterialClass { get => G("Class", ""); set => S("Class", value); }
        public ElementId StructuralAssetId { get => G("Asset", ElementId.InvalidElementId); set => S("Asset", value); }
        public Color Color { get => G("Color", new Color(128, 128, 128)); set => S("Color", value); }
        public static ElementId Create(Document doc, string name)
        {
            if (doc.Els.Values.OfType<Material>().Any(m => m.Name == name)) throw new ArgumentException("Ya existe el material " + name);
            var m = new Material();
            m.Bag["Name"] = name;
            return doc.Add(m).Id;
        }
    }

    public class StructuralAsset
    {
        public StructuralAsset(string name, StructuralAssetClass c) { Name = name; StructuralAssetClass = c; }
        public string Name { get; set; }
        public StructuralAssetClass StructuralAssetClass { get; }
        /// <summary>Resistencia a compresión del concreto, en unidades internas (N/ft²).</summary>
        public double ConcreteCompression { get; set; }
    }

    public class PropertySetElement : Element
    {
        public StructuralAsset GetStructuralAsset() => G<StructuralAsset>("Asset", null);
        public static PropertySetElement Create(Document doc, StructuralAsset a)
        {
            var p = new PropertySetElement();
            p.Bag["Asset"] = a; p.Bag["Name"] = a.Name;
            return doc.Add(p);
        }
    }

    public class DirectShape : Element
    {
        public static DirectShape CreateElement(Document doc, ElementId categoryId)
        {
            var d = new DirectShape { Bic = (BuiltInCategory)categoryId.Value };
            d.AddP(BuiltInParameter.ALL_MODEL_MARK); d.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return doc.Add(d);
        }
        public void SetShape(IList<GeometryObject> shape) => S("Shape", shape.ToList());
        public void SetName(string n) => S("Name", n);
        internal override List<GeometryObject> Geometry(Options o) => G("Shape", new List<GeometryObject>());
    }

    public static class ElementTransformUtils
    {
        public static void RotateElement(Document doc, ElementId id, Line axis, double a) =>
            Apply(doc, id, Transform.CreateRotationAtPoint(axis.Direction, a, axis.Origin), a * Math.Sign(axis.Direction.Z));
        /// <summary>
        /// Only elements stored with a curve or a point can move. Others, such as floors in this
        /// stub, throw, whereas Revit rotates them as well. For point-placed elements, Rot changes
        /// only when the axis has a Z component.
        /// </summary>
        static void Apply(Document doc, ElementId id, Transform t, double dRot)
        {
            var e = doc.GetElement(id) ?? throw new ArgumentException("El elemento no existe.");
            if (e.Bag.ContainsKey("Curve")) e.S("Curve", e.G<Curve>("Curve", null).CreateTransformed(t));
            else if (e.Bag.ContainsKey("Point")) { e.S("Point", t.OfPoint(e.G("Point", XYZ.Zero))); e.S("Rot", e.G("Rot", 0.0) + dRot); }
            else throw new InvalidOperationException("El elemento no se puede mover.");
        }
    }

    public static class HostObjectUtils
    {
        static IList<Reference> Faces(HostObject h, Func<PlanarFace, bool> f) =>
            h.Geometry(null).OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>()).Where(f).Select(x => new Reference(h, x)).ToList();
        public static IList<Reference> GetTopFaces(HostObject h) => Faces(h, f => f.FaceNormal.Z > 0.999);
    }

    /// <summary>Uniones de geometría: pares (corta, cortado) guardados en el documento.</summary>
    public static class JoinGeometryUtils
    {
        static List<(long a, long b)> Joins(Document d) { if (!d.ProjectInformation.Bag.TryGetValue("Joins", out var j)) d.ProjectInformation.Bag["Joins"] = j = new List<(long, long)>(); return (List<(long, long)>)j; }
        static int Find(Document d, Element a, Element b) => Joins(d).FindIndex(p => (p.a == a.Id.Value && p.b == b.Id.Value) || (p.a == b.Id.Value && p.b == a.Id.Value));
        public static bool AreElementsJoined(Document d, Element a, Element b) => Find(d, a, b) >= 0;
        public static void JoinGeometry(Document d, Element a, Element b)
        {
            d.Touch();
            if (AreElementsJoined(d, a, b)) throw new ArgumentException("Los elementos ya están unidos.");
            if (!new ElementIntersectsElementFilter(a).Passes(b)) throw new ArgumentException("Los elementos no se intersecan.");
            var l = Joins(d); var p = (a.Id.Value, b.Id.Value); l.Add(p); d.Log(() => l.Remove(p));
        }
        public static bool IsCuttingElementInJoin(Document d, Element a, Element b)
        {
            int i = Find(d, a, b);
            if (i < 0) throw new ArgumentException("Los elementos no están unidos.");
            return Joins(d)[i].a == a.Id.Value;
        }
        public static void SwitchJoinOrder(Document d, Element a, Element b)
        {
            d.Touch();
            int i = Find(d, a, b);
            if (i < 0) throw new ArgumentException("Los elementos no están unidos.");
            var l = Joins(d); var old = l[i]; l[i] = (old.b, old.a); d.Log(() => l[l.IndexOf((old.b, old.a))] = old);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public partial class Document
    {
        internal readonly Autodesk.Revit.DB.Document D;
        internal Document(Autodesk.Revit.DB.Document d) { D = d; }

        FamilyInstance Make(FamilySymbol s, Level lv, StructuralType st)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (!s.IsActive) throw new InvalidOperationException("El tipo no está activo: llama a Activate() antes.");
            var f = new FamilyInstance { Bic = s.Bic };
            f.Bag["TypeId"] = s.Id; f.Bag["SType"] = st;
            if (lv != null) f.Bag["LevelId"] = lv.Id;
            f.AddP(BuiltInParameter.ALL_MODEL_MARK); f.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (s.Bic == BuiltInCategory.OST_Doors) f.AddP(BuiltInParameter.DOOR_NUMBER);
            if (s.Bic is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralFoundation)
            {
                f.AddP(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                f.AddP(BuiltInParameter.CLEAR_COVER_OTHER);
            }
            return f;
        }

        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Level lv, StructuralType st)
        {
            var f = Make(s, lv, st);
            f.Bag["Point"] = p;
            if (s.Bic is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns)
            {
                var up = D.Els.Values.OfType<Level>().Where(l => l.Elevation > lv.Elevation + 1e-6).OrderBy(l => l.Elevation).FirstOrDefault();
                f.AddP(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, lv.Id, key: "LevelId");
                f.AddP(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, p.Z - lv.Elevation);
                f.AddP(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, (up ?? lv).Id);
                f.AddP(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, up == null ? 10.0 : 0.0);
            }
            else f.AddP(BuiltInParameter.FAMILY_LEVEL_PARAM, lv?.Id, key: "LevelId");
            return D.Add(f);
        }

        public FamilyInstance NewFamilyInstance(Curve c, FamilySymbol s, Level lv, StructuralType st)
        {
            var f = Make(s, lv, st);
            f.Bag["Curve"] = c;
            f.AddP(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, lv?.Id, key: "LevelId");
            return D.Add(f);
        }

        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Element host, Level lv, StructuralType st)
        {
            var f = Make(s, lv, st);
            f.Bag["Point"] = p; f.Bag["HostId"] = host.Id;
            f.AddP(BuiltInParameter.FAMILY_LEVEL_PARAM, lv?.Id, key: "LevelId");
            return D.Add(f);
        }

        /// <summary>Un ejemplar de anotación (cajetín, componente de detalle) en una vista.</summary>
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, View v)
        {
            var f = Make(s, null, StructuralType.NonStructural);
            f.Bag["Point"] = p; f.Bag["OwnerViewId"] = v.Id;
            return D.Add(f);
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>La sección estructural de un tipo; este sustituto no la calcula.</summary>
    public abstract class StructuralSection { }
}
