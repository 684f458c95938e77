// Sustituto de la API de Revit de Autodesk (no es Revit): armado. Una barra es su eje de
// curvas repetido a lo largo de la normal según su distribución; un refuerzo de área o de
// camino es un registro con sus parámetros y su contorno.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarBarType : ElementType
    {
        internal RebarBarType() { Bic = BuiltInCategory.OST_Rebar; Bag["FamilyName"] = "Rebar Bar"; }
        public static RebarBarType Create(Document doc)
        {
            var t = new RebarBarType();
            int n = doc.Els.Values.OfType<RebarBarType>().Count() + 1;
            t.Bag["Name"] = "Bar " + n;
            return doc.Add(t);
        }
        public double BarNominalDiameter { get => G("Dn", 0.0); set => S("Dn", value); }
        public double BarModelDiameter { get => G("Dm", BarNominalDiameter); set => S("Dm", value); }
        public double StandardBendDiameter { get => G("Bend", 0.0); set => S("Bend", value); }
        public double StandardHookBendDiameter { get => G("HookBend", 0.0); set => S("HookBend", value); }
        public double StirrupTieBendDiameter { get => G("TieBend", 0.0); set => S("TieBend", value); }
    }

    public class RebarHookType : ElementType
    {
        internal RebarHookType() { Bic = BuiltInCategory.OST_Rebar; Bag["FamilyName"] = "Rebar Hook"; }
        public static RebarHookType Create(Document doc, double angle, double multiplier)
        {
            if (angle <= 0 || angle > Math.PI) throw new ArgumentException("Ángulo de gancho inválido.");
            var h = new RebarHookType();
            h.Bag["Angle"] = angle; h.Bag["Mult"] = multiplier;
            h.Bag["Name"] = $"Hook {Math.Round(angle * 180 / Math.PI)}";
            return doc.Add(h);
        }
        public double HookAngle => G("Angle", 0.0);
        public double StraightLineMultiplier { get => G("Mult", 0.0); set => S("Mult", value); }
        public RebarStyle Style { get => G("Style", RebarStyle.Standard); set => S("Style", value); }
    }

    public class RebarCoverType : ElementType
    {
        public double CoverDistance { get => G("Cover", 0.0); set => S("Cover", value); }
        public static RebarCoverType Create(Document doc, string name, double d)
        {
            var c = new RebarCoverType();
            c.Bag["Name"] = name; c.Bag["Cover"] = d;
            return doc.Add(c);
        }
    }

    /// <summary>Una forma: su estilo, el número de tramos y los ganchos de cada extremo.</summary>
    public class RebarShape : ElementType
    {
        internal RebarShape() { Bic = BuiltInCategory.OST_Rebar; Bag["FamilyName"] = "Rebar Shape"; }
        internal string Key => G("Key", "");
        public RebarStyle RebarStyle => G("Style", RebarStyle.Standard);
    }

    public class BarTerminationsData
    {
        public BarTerminationsData(Document doc) { }
        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;
        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;
        public RebarTerminationOrientation TerminationOrientationAtStart { get; set; }
        public RebarTerminationOrientation TerminationOrientationAtEnd { get; set; }
    }

    public class Subelement
    {
        readonly Element _e;
        internal Subelement(Element e) { _e = e; }
        public Element Element => _e;
        public Reference GetReference() => new(_e);
    }

    public class Rebar : Element
    {
        internal Rebar() { Bic = BuiltInCategory.OST_Rebar; }
        List<Curve> Axis => G("Axis", new List<Curve>());
        RebarBarType Bar => Document.GetElement(GetTypeId()) as RebarBarType;
        public int Quantity => G("N", 1);
        public int NumberOfBarPositions => Quantity;
        public double MaxSpacing => G("Sp", 0.0);
        XYZ Normal => G("Normal", XYZ.BasisZ);
        public ElementId GetHostId() => G("HostId", ElementId.InvalidElementId);
        public ElementId GetShapeId() => G("Shape", ElementId.InvalidElementId);

        /// <summary>
        /// A hook adds only its straight-line multiplier times the nominal bar diameter, with no
        /// bend arc, and the joints between axis curves add nothing; Revit's bar lengths take bend
        /// radii into account.
        /// </summary>
        double Hook(string k) => Document.GetElement(G(k, ElementId.InvalidElementId)) is RebarHookType h ? h.StraightLineMultiplier * (Bar?.BarNominalDiameter ?? 0) : 0;
        /// <summary>Largo total de todas las barras, con la cola recta de sus ganchos.</summary>
        public double TotalLength => Quantity * (Axis.Sum(c => c.Length) + Hook("HookA") + Hook("HookB"));

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType bar, Element host, XYZ norm,
            IList<Curve> curves, BarTerminationsData term, bool useExistingShapeIfPossible, bool createNewShape)
        {
            if (bar == null || curves == null || curves.Count == 0) throw new ArgumentException("Faltan el tipo de barra o sus curvas.");
            var hd = RebarHostData.GetRebarHostData(host);
            if (hd == null || !hd.IsValidHost()) throw new ArgumentException("El anfitrión no puede alojar armado.");
            for (int i = 1; i < curves.Count; i++)
                if (!curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0), 1e-4)) throw new ArgumentException("Las curvas no son contiguas.");
            var ha = term?.HookTypeIdAtStart ?? ElementId.InvalidElementId; var hb = term?.HookTypeIdAtEnd ?? ElementId.InvalidElementId;
            string Deg(ElementId h) => doc.GetElement(h) is RebarHookType t ? Math.Round(t.HookAngle * 180 / Math.PI).ToString() : "0";
            // Shapes here match only on the style, the curve count and the two hook angles rounded
            // to whole degrees, so bars with different segment lengths or bend angles share one
            // shape; Revit matches shapes by their geometry.
            var key = $"{style}|{curves.Count}|{Deg(ha)}|{Deg(hb)}";
            var shape = useExistingShapeIfPossible ? doc.Els.Values.OfType<RebarShape>().FirstOrDefault(s => s.Key == key) : null;
            if (shape == null)
            {
                if (!createNewShape) throw new InvalidOperationException("Ninguna forma de armado coincide con las curvas.");
                shape = new RebarShape();
                shape.Bag["Key"] = key; shape.Bag["Style"] = style;
                shape.Bag["Name"] = "Forma " + (doc.Els.Values.OfType<RebarShape>().Count() + 1);
                doc.Add(shape);
            }
            var r = new Rebar();
            r.Bag["TypeId"] = bar.Id; r.Bag["HostId"] = host.Id; r.Bag["Axis"] = curves.ToList();
            r.Bag["Normal"] = norm.Normalize(); r.Bag["Shape"] = shape.Id; r.Bag["HookA"] = ha; r.Bag["HookB"] = hb;
            r.AddP(BuiltInParameter.ALL_MODEL_MARK); r.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            r.AddP(BuiltInParameter.NUMBER_PARTITION_PARAM);
            r.AddP(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS).Calc = () => r.Quantity;
            r.AddP(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH).Calc = () => r.TotalLength;
            r.AddP(BuiltInParameter.REBAR_BAR_DIAMETER).Calc = () => r.Bar?.BarNominalDiameter;
            r.AddP(BuiltInParameter.REBAR_SHAPE).Calc = () => r.GetShapeId();
            r.AddP(BuiltInParameter.REBAR_ELEM_LENGTH).Calc = () => r.TotalLength / r.Quantity;
            r.AddP(BuiltInParameter.REBAR_ELEM_HOST_MARK).Calc = () => doc.GetElement(r.GetHostId())?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            return doc.Add(r);
        }

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new(this);
        public bool DoesBarExistAtPosition(int i) => i >= 0 && i < Quantity;

        /// <summary>El eje de la barra i-ésima: la primera corrida i separaciones sobre la normal.</summary>
        public IList<Curve> GetTransformedCenterlineCurves(bool adjust, bool suppressHooks, bool suppressBends, MultiplanarOption o, int i)
        {
            if (!DoesBarExistAtPosition(i)) throw new ArgumentException("No hay barra en esa posición.");
            var t = Transform.CreateTranslation(Normal * (MaxSpacing * i));
            return Axis.Select(c => c.CreateTransformed(t)).ToList();
        }
        /// <summary>
        /// adjust, suppressHooks, suppressBends and the multiplanar option are ignored here: both
        /// methods return only the stored axis curves shifted to bar i, never hook or bend
        /// segments, whereas Revit includes hook curves unless suppressHooks is true.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjust, bool suppressHooks, bool suppressBends, MultiplanarOption o, int i) =>
            GetTransformedCenterlineCurves(adjust, suppressHooks, suppressBends, o, i);
        internal override List<GeometryObject> Geometry(Options o) =>
            Enumerable.Range(0, Quantity).SelectMany(i => GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i)).Cast<GeometryObject>().ToList();
        public IList<Subelement> GetSubelements() => new List<Subelement> { new(this) };

        public void SetUnobscuredInView(View v, bool on) => S("Unobscured:" + v.Id.Value, on);
        public bool IsUnobscuredInView(View v) => G("Unobscured:" + v.Id.Value, false);
    }

    public class RebarShapeDrivenAccessor
    {
        readonly Rebar _r;
        internal RebarShapeDrivenAccessor(Rebar r) { _r = r; }
        /// <summary>
        /// includeFirst and includeLast are ignored, so every index from 0 to n−1 always holds a
        /// bar, while Revit leaves out the first or last bar when they are false; a false
        /// barsOnNormalSide negates the stored normal on each call, so two such calls bring it back
        /// to its first direction.
        /// </summary>
        public void SetLayoutAsNumberWithSpacing(int n, double spacing, bool barsOnNormalSide, bool includeFirst, bool includeLast)
        {
            if (n < 1 || spacing <= 0) throw new ArgumentException("Distribución inválida.");
            _r.S("N", n); _r.S("Sp", spacing);
            if (!barsOnNormalSide) _r.S("Normal", -_r.G("Normal", XYZ.BasisZ));
        }
    }

    public class RebarInSystem : Element
    {
        public void SetUnobscuredInView(View v, bool on) => S("Unobscured:" + v.Id.Value, on);
        public bool IsUnobscuredInView(View v) => G("Unobscured:" + v.Id.Value, false);
    }

    public class AreaReinforcementType : ElementType
    {
        public static ElementId CreateDefaultAreaReinforcementType(Document doc)
        {
            var t = new AreaReinforcementType { Bic = BuiltInCategory.OST_AreaRein };
            t.Bag["Name"] = "Area Reinforcement 1";
            return doc.Add(t).Id;
        }
    }

    public class PathReinforcementType : ElementType
    {
        public static ElementId CreateDefaultPathReinforcementType(Document doc)
        {
            var t = new PathReinforcementType { Bic = BuiltInCategory.OST_PathRein };
            t.Bag["Name"] = "Path Reinforcement 1";
            return doc.Add(t).Id;
        }
    }

    public class AreaReinforcement : Element
    {
        public static AreaReinforcement Create(Document doc, Element host, IList<Curve> loop, XYZ majorDir, ElementId typeId, ElementId barTypeId, ElementId hookTypeId)
        {
            if (RebarHostData.GetRebarHostData(host)?.IsValidHost() != true) throw new ArgumentException("El anfitrión no puede alojar armado.");
            if (loop.Count < 3) throw new ArgumentException("El contorno no cierra.");
            var a = new AreaReinforcement { Bic = BuiltInCategory.OST_AreaRein };
            a.Bag["TypeId"] = typeId; a.Bag["HostId"] = host.Id; a.Bag["Loop"] = loop.ToList(); a.Bag["Dir"] = majorDir;
            a.AddP(BuiltInParameter.ALL_MODEL_MARK); a.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); a.AddP(BuiltInParameter.NUMBER_PARTITION_PARAM);
            foreach (var face in new[] { "TOP", "BOTTOM" })
                for (int d = 1; d <= 2; d++)
                {
                    a.AddP(Enum.Parse<BuiltInParameter>($"REBAR_SYSTEM_ACTIVE_{face}_DIR_{d}"), 1);
                    a.AddP(Enum.Parse<BuiltInParameter>($"REBAR_SYSTEM_BAR_TYPE_{face}_DIR_{d}"), barTypeId);
                    a.AddP(Enum.Parse<BuiltInParameter>($"REBAR_SYSTEM_SPACING_{face}_DIR_{d}"), 1.0);
                }
            return doc.Add(a);
        }
        internal override List<GeometryObject> Geometry(Options o) => G("Loop", new List<Curve>()).Cast<GeometryObject>().ToList();
    }

    public class PathReinforcement : Element
    {
        public static PathReinforcement Create(Document doc, Element host, IList<Curve> path, bool flip, ElementId typeId, ElementId barTypeId, ElementId startHook, ElementId endHook)
        {
            if (RebarHostData.GetRebarHostData(host)?.IsValidHost() != true) throw new ArgumentException("El anfitrión no puede alojar armado.");
            var p = new PathReinforcement { Bic = BuiltInCategory.OST_PathRein };
            p.Bag["TypeId"] = typeId; p.Bag["HostId"] = host.Id; p.Bag["Path"] = path.ToList(); p.Bag["Flip"] = flip;
            p.AddP(BuiltInParameter.ALL_MODEL_MARK); p.AddP(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); p.AddP(BuiltInParameter.NUMBER_PARTITION_PARAM);
            p.AddP(BuiltInParameter.PATH_REIN_SPACING, 1.0);
            p.AddP(BuiltInParameter.PATH_REIN_LENGTH_1, 3.0);
            p.AddP(BuiltInParameter.PATH_REIN_FACE_SLAB, 0);
            return doc.Add(p);
        }
        /// <summary>La franja que cubren las barras: el camino corrido su largo hacia su lado, en la cara de la losa.</summary>
        internal override List<GeometryObject> Geometry(Options o)
        {
            var hb = Document.GetElement(G("HostId", ElementId.InvalidElementId))?.get_BoundingBox(null);
            if (hb == null) return new();
            const double cover = 0.1;
            double z = get_Parameter(BuiltInParameter.PATH_REIN_FACE_SLAB).AsInteger() == 0 ? hb.Max.Z - cover : hb.Min.Z + cover;
            double len = get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1).AsDouble();
            var l = new List<GeometryObject>();
            foreach (var c in G("Path", new List<Curve>()))
            {
                XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                var side = XYZ.BasisZ.CrossProduct(new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize()) * (G("Flip", false) ? -len : len);
                a = new XYZ(a.X, a.Y, z); b = new XYZ(b.X, b.Y, z);
                l.Add(Line.CreateBound(a, b)); l.Add(Line.CreateBound(a + side, b + side));
            }
            return l;
        }
    }

    public class RebarHostData
    {
        readonly Element _h;
        RebarHostData(Element h) { _h = h; }
        /// <summary>Columnas, vigas, cimentaciones, losas y muros pueden alojar armado.</summary>
        public static RebarHostData GetRebarHostData(Element e) =>
            e != null && e is not ElementType && (e is Floor || e is Wall || e is WallFoundation || (e is FamilyInstance &&
                e.Bic is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralFoundation))
                ? new RebarHostData(e) : null;
        /// <summary>De concreto: un ejemplar por el material de su familia; una losa si es estructural.</summary>
        public bool IsValidHost() => _h switch
        {
            FamilyInstance fi => fi.StructuralMaterialType is StructuralMaterialType.Concrete or StructuralMaterialType.PrecastConcrete,
            Floor f => f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1,
            _ => true,
        };
        IEnumerable<T> In<T>() where T : Element => _h.Document.Els.Values.OfType<T>().Where(r => r.G<ElementId>("HostId", null) == _h.Id);
        public IList<Rebar> GetRebarsInHost() => In<Rebar>().ToList();
        public IList<AreaReinforcement> GetAreaReinforcementsInHost() => In<AreaReinforcement>().ToList();
        public IList<PathReinforcement> GetPathReinforcementsInHost() => In<PathReinforcement>().ToList();
    }
}
