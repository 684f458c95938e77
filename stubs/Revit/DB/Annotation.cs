// Sustituto de la API de Revit de Autodesk (no es Revit): anotación (cotas, etiquetas, textos, líneas y regiones de detalle), estilos, patrones, filtros, sustituciones gráficas, exportación (un archivo de muestra por vista) y el contenido de plantilla.
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        readonly byte _r, _g, _b;
        public Color(byte red, byte green, byte blue) { _r = red; _g = green; _b = blue; IsValid = true; }
        Color() { }
        public static Color InvalidColorValue { get; } = new();
        public bool IsValid { get; }
        byte V(byte x) => IsValid ? x : throw new InvalidOperationException("El color no es válido.");
        public byte Red => V(_r);
        public byte Green => V(_g);
        public byte Blue => V(_b);
        public override bool Equals(object o) => o is Color c && c.IsValid == IsValid && c._r == _r && c._g == _g && c._b == _b;
        public override int GetHashCode() => HashCode.Combine(IsValid, _r, _g, _b);
    }

    /// <summary>Sustituciones de gráficos: lo que no se fija queda sin sustituir (color o id inválidos).</summary>
    public class OverrideGraphicSettings
    {
        readonly Dictionary<string, object> _v = new();
        public OverrideGraphicSettings() { }
        internal OverrideGraphicSettings Copy() { var c = new OverrideGraphicSettings(); foreach (var kv in _v) c._v[kv.Key] = kv.Value; return c; }
        OverrideGraphicSettings W(string k, object v) { _v[k] = v; return this; }
        T R<T>(string k, T d) => _v.TryGetValue(k, out var v) ? (T)v : d;
        public OverrideGraphicSettings SetProjectionLineColor(Color c) => W("PLC", c);
        public OverrideGraphicSettings SetCutLineColor(Color c) => W("CLC", c);
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => W("SFP", id);
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) => W("SFC", c);
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) => W("SFV", v);
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => W("CFP", id);
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) => W("CFC", c);
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool v) => W("CFV", v);
        public OverrideGraphicSettings SetSurfaceTransparency(int t) => W("T", t is >= 0 and <= 100 ? t : throw new ArgumentException("La transparencia va de 0 a 100."));
        public OverrideGraphicSettings SetHalftone(bool h) => W("H", h);
        /// <summary>
        /// Only two settings have getters in this stub; the public OverrideGraphicSettings class
        /// also has getters for the cut line color, cut patterns, transparency, halftone and the
        /// rest.
        /// </summary>
        public Color ProjectionLineColor => R("PLC", Color.InvalidColorValue);
        public ElementId SurfaceForegroundPatternId => R("SFP", ElementId.InvalidElementId);
    }

    /// <summary>Un filtro de vista: categorías y un filtro de elementos.</summary>
    public class ParameterFilterElement : Element
    {
        internal ParameterFilterElement() { }
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> cats) => Create(doc, name, cats, null);
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> cats, ElementFilter f)
        {
            if (string.IsNullOrWhiteSpace(name) || doc.Els.Values.OfType<ParameterFilterElement>().Any(x => x.Name == name)) throw new ArgumentException("Nombre de filtro vacío o repetido: " + name);
            if (cats == null || cats.Count == 0) throw new ArgumentException("El filtro necesita categorías.");
            var p = new ParameterFilterElement();
            p.Bag["Name"] = name; p.Bag["Cats"] = cats.ToList();
            if (f != null) p.Bag["F"] = f;
            return doc.Add(p);
        }
        /// <summary>
        /// This stub stores the filter and always returns true without checking whether it suits
        /// the filter's categories.
        /// </summary>
        public bool SetElementFilter(ElementFilter f) { S("F", f); return true; }
        internal bool Matches(Element e) => G("Cats", new List<ElementId>()).Any(c => c.Value == (long)e.Bic) && (G<ElementFilter>("F", null)?.Passes(e) ?? true);
    }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle() { }
        public Category GraphicsStyleCategory { get; internal set; }
        public GraphicsStyleType GraphicsStyleType { get; internal set; }
    }

    public class LinePatternElement : Element { internal LinePatternElement() { } }

    public class FillPattern
    {
        internal FillPattern(string name, FillPatternTarget t, bool solid) { Name = name; Target = t; IsSolidFill = solid; }
        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        internal FillPatternElement() { }
        public FillPattern GetFillPattern() => G<FillPattern>("Pat", null);
    }

    public class FilledRegionType : ElementType
    {
        internal FilledRegionType() { Bic = BuiltInCategory.OST_DetailComponents; }
        ElementId Pat(ElementId id) => id == ElementId.InvalidElementId || Document.GetElement(id) is FillPatternElement ? id : throw new ArgumentException("No es un patrón de relleno.");
        public ElementId ForegroundPatternId { get => G("Fg", ElementId.InvalidElementId); set => S("Fg", Pat(value)); }
        public Color ForegroundPatternColor { get => G("FgC", new Color(0, 0, 0)); set => S("FgC", value); }
        public ElementId BackgroundPatternId { get => G("Bg", ElementId.InvalidElementId); set => S("Bg", Pat(value)); }
        public bool IsMasking { get => G("Mask", false); set => S("Mask", value); }
    }

    public class FilledRegion : Element
    {
        internal FilledRegion() { Bic = BuiltInCategory.OST_DetailComponents; }
        /// <summary>Contornos cerrados, en el plano de una vista que admite detalle.</summary>
        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> loops)
        {
            if (doc.GetElement(typeId) is not FilledRegionType) throw new ArgumentException("No es un tipo de región rellena.");
            var v = doc.GetElement(viewId) as View ?? throw new ArgumentException("No es una vista.");
            if (loops == null || loops.Count == 0 || loops.Any(l => l.NumberOfCurves() == 0 || l.IsOpen())) throw new ArgumentException("Los contornos deben estar cerrados.");
            v.Drawable(loops.SelectMany(l => l.SelectMany(c => c.Tessellate())));
            var r = new FilledRegion();
            r.Bag["OwnerViewId"] = viewId; r.Bag["TypeId"] = typeId; r.Bag["Loops"] = loops.Select(l => CurveLoop.Create(l.ToList())).ToList();
            return doc.Add(r);
        }
        public IList<CurveLoop> GetBoundaries() => G("Loops", new List<CurveLoop>()).ToList();
        internal override List<GeometryObject> Geometry(Options o) => GetBoundaries().SelectMany(l => l).Cast<GeometryObject>().ToList();
    }

    /// <summary>Una curva de dibujo: su curva (con referencia para acotar) y su estilo de línea.</summary>
    public class CurveElement : Element
    {
        internal CurveElement() { Bic = BuiltInCategory.OST_Lines; }
        public Curve GeometryCurve { get { var c = G<Curve>("Curve", null); if (c != null) c.Reference = new Reference(this, c); return c; } }
        public override Location Location => new LocationCurve { E = this };
        public GraphicsStyle LineStyle
        {
            get
            {
                if (Document.GetElement(G("Style", ElementId.InvalidElementId)) is GraphicsStyle g) return g;
                var l = Category.GetCategory(Document, BuiltInCategory.OST_Lines);
                return (l.SubCategories.get_Item("Thin Lines") ?? l).GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            set
            {
                var c = value?.GraphicsStyleCategory;
                if (c == null || (c.BuiltInCategory != BuiltInCategory.OST_Lines && c.Parent?.BuiltInCategory != BuiltInCategory.OST_Lines))
                    throw new ArgumentException("No es un estilo de línea.");
                S("Style", value.Id);
            }
        }
        internal override List<GeometryObject> Geometry(Options o) => new() { GeometryCurve };
    }
    public class DetailCurve : CurveElement { internal DetailCurve() { } }

    // ── Textos ──

    public class TextNoteType : ElementType { internal TextNoteType() { Bic = BuiltInCategory.OST_TextNotes; } }

    public class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
    }

    public class Leader
    {
        readonly TextNote _n; readonly int _i;
        internal Leader(TextNote n, int i) { _n = n; _i = i; }
        public XYZ End { get => _n.G("LEnd" + _i, _n.Coord); set => _n.S("LEnd" + _i, value); }
    }

    public class TextNote : Element
    {
        internal TextNote() { Bic = BuiltInCategory.OST_TextNotes; }
        public static TextNote Create(Document doc, ElementId viewId, XYZ at, string text, ElementId typeId) => Create(doc, viewId, at, 0, text, new TextNoteOptions(typeId));
        public static TextNote Create(Document doc, ElementId viewId, XYZ at, string text, TextNoteOptions o) => Create(doc, viewId, at, 0, text, o);
        public static TextNote Create(Document doc, ElementId viewId, XYZ at, double width, string text, ElementId typeId) => Create(doc, viewId, at, width, text, new TextNoteOptions(typeId));
        /// <summary>Una nota en la vista; con ancho (pies de papel) el texto se reparte en renglones.</summary>
        public static TextNote Create(Document doc, ElementId viewId, XYZ at, double width, string text, TextNoteOptions o)
        {
            (doc.GetElement(viewId) as View ?? throw new ArgumentException("No es una vista.")).Annotatable();
            if (doc.GetElement(o.TypeId) is not DB.TextNoteType) throw new ArgumentException("No es un tipo de texto.");
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("El texto está vacío.");
            if (width < 0) throw new ArgumentException("Ancho negativo.");
            var n = new TextNote();
            n.Bag["OwnerViewId"] = viewId; n.Bag["TypeId"] = o.TypeId; n.Bag["Text"] = text; n.Bag["Coord"] = at; n.Bag["Width"] = width;
            n.Bag["HA"] = o.HorizontalAlignment; n.Bag["VA"] = o.VerticalAlignment; n.Bag["Rot"] = o.Rotation;
            return doc.Add(n);
        }
        public string Text { get => G("Text", ""); set => S("Text", string.IsNullOrEmpty(value) ? throw new ArgumentException("El texto está vacío.") : value); }
        internal XYZ Coord => G("Coord", XYZ.Zero);
        public Leader AddLeader(TextNoteLeaderTypes t) { int i = G("Leaders", 0); S("Leaders", i + 1); return new Leader(this, i); }

        // Alto de letra y ancho medio de carácter, en pies de papel.
        (double sz, double cw) Font()
        {
            var t = Document.GetElement(GetTypeId());
            double sz = t?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0, wf = t?.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1;
            if (sz <= 0) sz = 2.5 / 304.8;
            return (sz, 0.6 * sz * (wf > 0 ? wf : 1));
        }
        // Los renglones: los saltos del texto y, con ancho, el reparto por palabras.
        List<string> Lines(double cw)
        {
            double w = G("Width", 0.0); int max = w > 0 ? Math.Max(1, (int)(w / cw)) : int.MaxValue;
            var l = new List<string>();
            foreach (var par in Text.Replace("\r\n", "\r").Split('\r', '\n'))
            {
                var cur = "";
                foreach (var word in par.Split(' '))
                    if (cur.Length == 0) cur = word;
                    else if (cur.Length + 1 + word.Length <= max) cur += " " + word;
                    else { l.Add(cur); cur = word; }
                l.Add(cur);
            }
            return l;
        }
        /// <summary>La caja del texto en el modelo: renglones (por ancho fijado, o el más largo) × alto, alineada y girada en el plano de su vista.</summary>
        internal override BoundingBoxXYZ Box()
        {
            if (Document.GetElement(OwnerViewId) is not View v) return null;
            var (sz, cw) = Font(); var l = Lines(cw); double k = v.Scale, a = G("Rot", 0.0);
            double w = (G("Width", 0.0) > 0 ? G("Width", 0.0) : l.Max(x => x.Length) * cw) * k, h = l.Count * 1.5 * sz * k;
            double x0 = G("HA", HorizontalTextAlignment.Left) switch { HorizontalTextAlignment.Left => 0, HorizontalTextAlignment.Center => -w / 2, _ => -w };
            double y1 = G("VA", VerticalTextAlignment.Top) switch { VerticalTextAlignment.Top => 0, VerticalTextAlignment.Middle => h / 2, _ => h };
            XYZ r = v.RightDirection * Math.Cos(a) + v.UpDirection * Math.Sin(a), u = v.UpDirection * Math.Cos(a) - v.RightDirection * Math.Sin(a);
            var p = new[] { (x0, y1), (x0 + w, y1), (x0, y1 - h), (x0 + w, y1 - h) }.Select(q => Coord + r * q.Item1 + u * q.Item2).ToList();
            return new BoundingBoxXYZ { Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
        }
    }

    // ── Etiquetas ──

    public class IndependentTag : Element
    {
        internal IndependentTag() { }
        // Qué categoría etiqueta cada categoría de etiqueta.
        static bool Fits(BuiltInCategory tag, BuiltInCategory e) => tag switch
        {
            BuiltInCategory.OST_MultiCategoryTags => true,
            BuiltInCategory.OST_RebarTags or BuiltInCategory.OST_Rebar_Tags => e is BuiltInCategory.OST_Rebar or BuiltInCategory.OST_AreaRein or BuiltInCategory.OST_PathRein,
            BuiltInCategory.OST_StructuralColumnTags => e == BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFramingTags => e == BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundationTags => e == BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_FloorTags => e == BuiltInCategory.OST_Floors,
            _ => false,
        };
        /// <summary>Etiqueta el elemento de la referencia con un tipo de etiqueta de su categoría; se borra con él.</summary>
        public static IndependentTag Create(Document doc, ElementId typeId, ElementId viewId, Reference r, bool addLeader, TagOrientation o, XYZ head)
        {
            (doc.GetElement(viewId) as View ?? throw new ArgumentException("No es una vista.")).Annotatable();
            var e = doc.GetElement(r) ?? throw new ArgumentException("La referencia no es de un elemento del documento.");
            if (doc.GetElement(typeId) is not FamilySymbol s || !Fits(s.Bic, e.Bic)) throw new ArgumentException("El tipo de etiqueta no sirve para ese elemento.");
            var t = new IndependentTag { Bic = s.Bic };
            t.Bag["OwnerViewId"] = viewId; t.Bag["TypeId"] = typeId; t.Bag["HostId"] = e.Id; t.Bag["Head"] = head; t.Bag["Leader"] = addLeader; t.Bag["Orient"] = o;
            return doc.Add(t);
        }
        public XYZ TagHeadPosition { get => G("Head", XYZ.Zero); set => S("Head", value); }
        public LeaderEndCondition LeaderEndCondition
        {
            get => G("End", LeaderEndCondition.Attached);
            set { if (!G("Leader", false)) throw new InvalidOperationException("La etiqueta no tiene directriz."); S("End", value); }
        }
        public void SetLeaderEnd(Reference r, XYZ p)
        {
            if (r?.ElementId != G("HostId", ElementId.InvalidElementId)) throw new ArgumentException("La etiqueta no es de esa referencia.");
            if (LeaderEndCondition != LeaderEndCondition.Free) throw new InvalidOperationException("La directriz no es libre.");
            S("LEnd", p);
        }
        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId> { G("HostId", ElementId.InvalidElementId) };
        /// <summary>
        /// The box here has zero size at the tag head, whereas a Revit tag's bounding box covers
        /// the extent of its drawn text.
        /// </summary>
        internal override BoundingBoxXYZ Box() => new() { Min = TagHeadPosition, Max = TagHeadPosition };
    }

    // ── Cotas ──

    /// <summary>Unidades y precisión de un valor; por omisión, las del proyecto (cm a la centésima).</summary>
    public class FormatOptions
    {
        ForgeTypeId _u = UnitTypeId.Centimeters; double _acc = 0.01;
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unit) { _u = unit; UseDefault = false; }
        public bool UseDefault { get; set; } = true;
        public double Accuracy { get => _acc; set => _acc = value > 0 ? value : throw new ArgumentException("La precisión debe ser positiva."); }
        internal FormatOptions Copy() => (FormatOptions)MemberwiseClone();
        internal string Format(double v)
        {
            // When UseDefault is set, this stub always formats in centimetres rounded to 0.01,
            // whereas Revit uses the units set in the document's project settings.
            var (u, a) = UseDefault ? (UnitTypeId.Centimeters, 0.01) : (_u, _acc);
            double x = Math.Round(UnitUtils.ConvertFromInternalUnits(v, u) / a) * a;
            return x.ToString("F" + Math.Max(0, (int)Math.Ceiling(-Math.Log10(a) - 1e-9)), CultureInfo.InvariantCulture);
        }
    }

    public class DimensionType : ElementType
    {
        internal DimensionType() { Bic = BuiltInCategory.OST_Dimensions; }
        public DimensionStyleType StyleType => G("Style", DimensionStyleType.Linear);
        internal FormatOptions GetUnitsFormatOptions() => G<FormatOptions>("Fmt", null)?.Copy() ?? new FormatOptions();
        public void SetUnitsFormatOptions(FormatOptions f) => S("Fmt", f.Copy());
    }

    /// <summary>Una cota lineal: mide, a lo largo de su línea, entre las posiciones de sus referencias.</summary>
    public class Dimension : Element
    {
        internal Dimension() { Bic = BuiltInCategory.OST_Dimensions; }
        Line Ln => G<Line>("Line", null);
        List<Reference> Refs => G("Refs", new List<Reference>());
        // Posición de cada referencia sobre la línea, de menor a mayor.
        internal double[] T => Refs.Select(r => (r.At - Ln.Origin).DotProduct(Ln.Direction)).OrderBy(x => x).ToArray();
        internal XYZ P(double t) => Ln.Origin + Ln.Direction * t;
        internal string Fmt(double v) => ((Document.GetElement(GetTypeId()) as DimensionType)?.GetUnitsFormatOptions() ?? new FormatOptions()).Format(v);
        public Curve Curve => Ln;
        public int NumberOfSegments => Refs.Count > 2 ? Refs.Count - 1 : 0;
        public DimensionSegmentArray Segments => new(Enumerable.Range(0, NumberOfSegments).Select(i => new DimensionSegment(this, i)).ToList());
        public string Above { get => G("Above", ""); set => S("Above", value); }
        public string Below { get => G("Below", ""); set => S("Below", value); }
        internal override List<GeometryObject> Geometry(Options o) { var t = T; return t[^1] - t[0] > 1e-6 ? new() { Line.CreateBound(P(t[0]), P(t[^1])) } : new(); }
    }

    public class DimensionSegment
    {
        readonly Dimension _d; readonly int _i;
        internal DimensionSegment(Dimension d, int i) { _d = d; _i = i; }
        public double? Value { get { var t = _d.T; return t[_i + 1] - t[_i]; } }
        public string ValueString => _d.Fmt(Value.Value);
        public XYZ Origin { get { var t = _d.T; return _d.P((t[_i] + t[_i + 1]) / 2); } }
        public string Above { get => _d.G("Above" + _i, ""); set => _d.S("Above" + _i, value); }
        public string Below { get => _d.G("Below" + _i, ""); set => _d.S("Below" + _i, value); }
        public XYZ TextPosition { get => _d.G("Text" + _i, Origin); set => _d.S("Text" + _i, value); }
        /// <summary>
        /// This stub always answers true, whereas in Revit the answer depends on the dimension and
        /// its segment.
        /// </summary>
        public bool IsTextPositionAdjustable() => true;
    }

    public class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        readonly List<DimensionSegment> _l;
        internal DimensionSegmentArray(List<DimensionSegment> l) { _l = l; }
        public IEnumerator<DimensionSegment> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ── Exportación: un archivo de muestra por vista u hoja, con el nombre que pide Revit ──

    public class ImageExportOptions
    {
        List<ElementId> _ids = new();
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int PixelSize { get; set; } = 512;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public string FilePath { get; set; } = "";
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public void SetViewsAndSheets(IList<ElementId> ids) => _ids = ids.ToList();
        internal IList<ElementId> GetViewsAndSheets() => _ids.ToList();
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
    }

    public class DWGExportOptions
    {
        public bool MergedViews { get; set; }
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
        public bool SharedCoords { get; set; }
    }

    public partial class Document
    {
        /// <summary>
        /// Open is the document's current transaction, so exporting while a transaction is started
        /// throws here.
        /// </summary>
        void NoTx() { if (Open != null) throw new InvalidOperationException("No se exporta con una transacción abierta."); }
        List<View> ViewsOf(IEnumerable<ElementId> ids)
        {
            var l = ids.Select(i => GetElement(i) as View is { IsTemplate: false } v ? v : throw new ArgumentException("No es una vista que se pueda exportar: " + i)).ToList();
            return l.Count > 0 ? l : throw new ArgumentException("No hay vistas que exportar.");
        }
        /// <summary>PNG de cada vista: con SetOfViews, «FilePath - tipo de vista - nombre.png» (como Revit); si no, la vista activa en «FilePath.png».</summary>
        public void ExportImage(ImageExportOptions o)
        {
            NoTx();
            bool set = o.ExportRange == ExportRange.SetOfViews;
            foreach (var v in ViewsOf(set ? o.GetViewsAndSheets() : new[] { ActiveView?.Id ?? throw new InvalidOperationException("No hay vista activa.") }))
            {
                bool shaded = v.DisplayStyle is DisplayStyle.Shading or DisplayStyle.ShadingWithEdges or DisplayStyle.Realistic or DisplayStyle.Rendering;
                // Only PNG is written here, and any other requested file type throws
                // NotSupportedException; Revit's image export also writes BMP, JPEG, TIFF and
                // Targa files.
                if ((shaded ? o.ShadowViewsFileType : o.HLRandWFViewsFileType) != ImageFileType.PNG) throw new NotSupportedException("Este sustituto sólo exporta PNG.");
                var f = set ? o.FilePath + " - " + Exports.Clean(Exports.Label(v) + " - " + Exports.Title(v)) : o.FilePath;
                if (!f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) f += ".png";
                var b = v.Outline; double w = b.Max.U - b.Min.U, h = b.Max.V - b.Min.V, r = w > 1e-9 && h > 1e-9 ? h / w : 1;
                int px = Math.Max(1, o.PixelSize);
                var (W, H) = o.FitDirection == FitDirectionType.Horizontal ? (px, (int)Math.Max(1, Math.Round(px * r))) : ((int)Math.Max(1, Math.Round(px / r)), px);
                File.WriteAllBytes(f, Exports.Png(W, H));
            }
        }
        /// <summary>PDF: combinado, «carpeta/FileName.pdf» con una página por vista; si no, «número - nombre.pdf» por hoja
        /// («tipo de vista - nombre.pdf» por vista).</summary>
        public bool Export(string folder, IList<ElementId> ids, PDFExportOptions o)
        {
            NoTx();
            var vs = ViewsOf(ids);
            Directory.CreateDirectory(folder);
            if (o.Combine) File.WriteAllBytes(Path.Combine(folder, Exports.Clean(string.IsNullOrEmpty(o.FileName) ? Title : o.FileName) + ".pdf"), Exports.Pdf(vs));
            else foreach (var v in vs)
                File.WriteAllBytes(Path.Combine(folder, Exports.Clean(v is ViewSheet ? Exports.Title(v) : Exports.Label(v) + " - " + v.Name) + ".pdf"), Exports.Pdf(new List<View> { v }));
            // The result is always true once the files are written; any failure shows up only as a
            // thrown exception.
            return true;
        }
        /// <summary>DWG (texto de muestra): una vista, «carpeta/name.dwg»; varias, «name - tipo de vista - nombre.dwg».</summary>
        public bool Export(string folder, string name, ICollection<ElementId> ids, DWGExportOptions o)
        {
            NoTx();
            var vs = ViewsOf(ids);
            Directory.CreateDirectory(folder);
            foreach (var v in vs)
                File.WriteAllText(Path.Combine(folder, Exports.Clean(vs.Count == 1 ? name : name + " - " + Exports.Label(v) + " - " + Exports.Title(v)) + ".dwg"), Exports.Dwg(this, v, o));
            return true;
        }
    }

    /// <summary>Nombres y contenidos de los archivos exportados (no hay dibujo: un PNG en blanco del tamaño pedido,
    /// un PDF con una página del tamaño de cada hoja y su título, un DWG de texto con lo que la vista muestra).</summary>
    internal static class Exports
    {
        internal static string Label(View v) => v.ViewType switch
        {
            ViewType.FloorPlan => "Floor Plan", ViewType.EngineeringPlan => "Structural Plan", ViewType.CeilingPlan => "Ceiling Plan",
            ViewType.Elevation => "Elevation", ViewType.Section => "Section", ViewType.Detail => "Detail View", ViewType.ThreeD => "3D View",
            ViewType.DrawingSheet => "Sheet", ViewType.DraftingView => "Drafting View", ViewType.Legend => "Legend", ViewType.Schedule => "Schedule",
            _ => "View",
        };
        internal static string Title(View v) => v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.Name;
        internal static string Clean(string s) => string.Concat(s.Where(c => "<>:\"/\\|?*".IndexOf(c) < 0 && !char.IsControl(c)));

        /// <summary>
        /// The image is always blank white at the requested width and height, with nothing of the
        /// view drawn on it, whereas Revit renders the view's contents into the image.
        /// </summary>
        internal static byte[] Png(int w, int h)
        {
            var raw = new byte[(w + 1) * h];
            for (int y = 0; y < h; y++) Array.Fill(raw, (byte)255, y * (w + 1) + 1, w);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string t, byte[] d)
            {
                var td = Encoding.ASCII.GetBytes(t).Concat(d).ToArray();
                o.Write(Be((uint)d.Length)); o.Write(td); o.Write(Be(Crc(td)));
            }
            Chunk("IHDR", Be((uint)w).Concat(Be((uint)h)).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return o.ToArray();
        }
        static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static uint Crc(byte[] d)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in d) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }

        /// <summary>
        /// Each view becomes one page sized from its outline, carrying only its title as text,
        /// whereas Revit's PDF export prints the drawn contents of each view or sheet.
        /// </summary>
        internal static byte[] Pdf(List<View> vs)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            foreach (var v in vs)
            {
                var b = v.Outline; string P(double f) => Math.Max(72, f * 864).ToString("0.##", CultureInfo.InvariantCulture);
                var s = "BT /F1 12 Tf 36 36 Td (" + Title(v).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
                objs.Add($"<< /Length {s.Length} >>\nstream\n{s}\nendstream");
                objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {P(b.Max.U - b.Min.U)} {P(b.Max.V - b.Min.V)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
                kids.Add(objs.Count);
            }
            objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>";
            var sb = new StringBuilder("%PDF-1.4\n"); var off = new List<int>();
            for (int i = 0; i < objs.Count; i++) { off.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int x = sb.Length;
            sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            foreach (var n in off) sb.Append($"{n:0000000000} 00000 n \n");
            sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{x}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        /// <summary>
        /// A plain-text listing is written, with a header line and one line per visible element,
        /// instead of the binary DWG drawing that Revit writes; FileVersion only changes the code
        /// on the first line.
        /// </summary>
        internal static string Dwg(Document d, View v, DWGExportOptions o)
        {
            var ver = o.FileVersion switch { ACADVersion.R2010 => "AC1024", ACADVersion.R2013 => "AC1027", _ => "AC1032" };
            var sb = new StringBuilder($"{ver} · DWG de muestra del sustituto de Revit\n{Label(v)} - {Title(v)}\n");
            foreach (var e in d.Els.Values.Where(v.Shows)) sb.Append($"{e.Category?.Name ?? e.GetType().Name}\t{e.Id}\t{(d.GetElement(e.G("HostId", ElementId.InvalidElementId)) is View h ? h.Name : e.Name)}\n");
            return sb.ToString();
        }
    }

    /// <summary>El contenido de una plantilla de proyecto que el add-in espera encontrar.</summary>
    internal static class Template
    {
        internal static void Fill(Document d)
        {
            T Add<T>(T e, string name, string fam = null) where T : Element
            {
                e.Bag["Name"] = name;
                if (fam != null) e.Bag["FamilyName"] = fam;
                return d.Add(e, force: true);
            }
            foreach (var (f, n) in new[] { (ViewFamily.FloorPlan, "Floor Plan"), (ViewFamily.StructuralPlan, "Structural Plan"), (ViewFamily.CeilingPlan, "Ceiling Plan"),
                (ViewFamily.Section, "Building Section"), (ViewFamily.Detail, "Detail View"), (ViewFamily.Elevation, "Building Elevation"),
                (ViewFamily.Drafting, "Drafting View"), (ViewFamily.ThreeDimensional, "3D View"), (ViewFamily.Legend, "Legend") })
                Add(new ViewFamilyType { Bag = { ["VFam"] = f } }, n, n);

            var arrow = Add(new ElementType(), "Arrow Filled 30 Degree", "Arrowhead");
            Add(new ElementType(), "Dot Filled 3mm", "Arrowhead");
            var tn = Add(new TextNoteType(), "2.5mm Arial", "Text");
            tn.AddP(BuiltInParameter.TEXT_SIZE, 2.5 / 304.8); tn.AddP(BuiltInParameter.TEXT_FONT, "Arial"); tn.AddP(BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            tn.AddP(BuiltInParameter.TEXT_STYLE_BOLD, 0); tn.AddP(BuiltInParameter.TEXT_BACKGROUND, 1); tn.AddP(BuiltInParameter.TEXT_BOX_VISIBILITY, 0);
            tn.AddP(BuiltInParameter.LEADER_OFFSET_SHEET, 2 / 304.8); tn.AddP(BuiltInParameter.LEADER_ARROWHEAD, arrow.Id);
            var dt = Add(new DimensionType(), "Linear - 2.5mm Arial", "Linear Dimension Style");
            dt.AddP(BuiltInParameter.TEXT_SIZE, 2.5 / 304.8); dt.AddP(BuiltInParameter.TEXT_FONT, "Arial"); dt.AddP(BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            dt.AddP(BuiltInParameter.TEXT_DIST_TO_LINE, 1 / 304.8);

            FillPatternElement Pat(string n, FillPatternTarget t, bool solid) => Add(new FillPatternElement { Bag = { ["Pat"] = new FillPattern(n, t, solid) } }, n);
            var solidFill = Pat("<Solid fill>", FillPatternTarget.Drafting, true);
            Pat("Diagonal up", FillPatternTarget.Drafting, false);
            Pat("Crosshatch", FillPatternTarget.Model, false);
            Add(new FilledRegionType { Bag = { ["Fg"] = solidFill.Id, ["FgC"] = new Color(0, 0, 0) } }, "Solid Black", "Filled region");

            var dash = Add(new LinePatternElement(), "Dash");
            Add(new LinePatternElement(), "Dot"); Add(new LinePatternElement(), "Center");
            var cats = d.Settings.Categories; var lines = Category.GetCategory(d, BuiltInCategory.OST_Lines);
            lines.GetGraphicsStyle(GraphicsStyleType.Projection);
            foreach (var (n, w) in new[] { ("Thin Lines", 1), ("Medium Lines", 3), ("Wide Lines", 5), ("Hidden Lines", 1), ("<Invisible lines>", 1) })
            {
                var c = cats.NewSubcategory(lines, n);
                c.SetLineWeight(w, GraphicsStyleType.Projection);
                if (n == "Hidden Lines") c.SetLinePatternId(dash.Id, GraphicsStyleType.Projection);
                c.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            foreach (var (n, show) in new[] { ("Title w Line", 1), ("No Title", 0) })
                Add(new ElementType { Bic = BuiltInCategory.OST_Viewports }, n, "Viewport").AddP(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, show);

            var fam = Add(new Family { Bag = { ["Cat"] = BuiltInCategory.OST_TitleBlocks } }, "A1 metric");
            var tb = Add(new FamilySymbol { Bic = BuiltInCategory.OST_TitleBlocks, Bag = { ["Family"] = fam } }, "A1");
            tb.AddP(BuiltInParameter.SYMBOL_NAME_PARAM, key: "Name"); tb.AddP(BuiltInParameter.SHEET_WIDTH, 841 / 304.8); tb.AddP(BuiltInParameter.SHEET_HEIGHT, 594 / 304.8);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View v, Line line, ReferenceArray refs) => NewDimension(v, line, refs, null);
        /// <summary>Una cota en la vista. Si sus referencias no son perpendiculares a la línea (o no miden nada),
        /// queda una falla de error sobre la cota, que se puede resolver borrándola.</summary>
        public Dimension NewDimension(View v, Line line, ReferenceArray refs, DimensionType type)
        {
            if (v == null || line == null || refs == null) throw new ArgumentNullException(v == null ? nameof(v) : line == null ? nameof(line) : nameof(refs));
            v.Annotatable();
            if (refs.Size < 2) throw new ArgumentException("Una cota necesita al menos dos referencias.");
            if (refs.Any(r => D.GetElement(r.ElementId) == null)) throw new ArgumentException("Una referencia no es de un elemento del documento.");
            type ??= D.Els.Values.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
            var d = new Dimension();
            d.Bag["OwnerViewId"] = v.Id; d.Bag["Line"] = line; d.Bag["Refs"] = refs.ToList();
            if (type != null) d.Bag["TypeId"] = type.Id;
            D.Add(d);
            var dir = line.Direction;
            bool Ok(Reference r) => r.Geo switch
            {
                PlanarFace f => Math.Abs(f.FaceNormal.DotProduct(dir)) > 0.99,
                Line l => Math.Abs(l.Direction.DotProduct(dir)) < 0.01,
                _ => r.Owner switch { Grid { Curve: Line gl } => Math.Abs(gl.Direction.DotProduct(dir)) < 0.01, Level => Math.Abs(dir.Z) > 0.99, _ => true },
            };
            var t = d.T;
            if (!refs.All(Ok) || t[^1] - t[0] < 1e-6)
                D.Pending.Add(new FailureMessage("Una o más referencias de la cota no son válidas.", FailureSeverity.Error, new[] { d.Id }) { Resolvable = true });
            return d;
        }

        /// <summary>Una línea de detalle en el plano de la vista.</summary>
        public DetailCurve NewDetailCurve(View v, Curve c)
        {
            v.Drawable(c.Tessellate());
            var d = new DetailCurve();
            d.Bag["OwnerViewId"] = v.Id; d.Bag["Curve"] = c.CreateTransformed(Transform.Identity);
            return D.Add(d);
        }
    }
}
