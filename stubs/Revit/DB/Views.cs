// Sustituto de la API de Revit de Autodesk (no es Revit): vistas, plantillas, visibilidad, hojas, ventanas y tablas.

namespace Autodesk.Revit.DB
{
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    /// <summary>Una vista: su estado (escala, recorte, categorías y elementos ocultos, filtros, sustituciones)
    /// vive en Bag; lo que muestra sale de ese estado, de su plantilla y del modo temporal.</summary>
    public class View : Element
    {
        internal View()
        {
            Bic = BuiltInCategory.OST_Views;
            AddP(BuiltInParameter.VIEW_NAME, key: "Name");
            AddP(BuiltInParameter.VIEW_DESCRIPTION, "");
            AddP(BuiltInParameter.VIEW_SCALE, key: "Scale");
            AddP(BuiltInParameter.VIEW_DETAIL_LEVEL, key: "Detail");
            AddP(BuiltInParameter.VIEW_DISCIPLINE, key: "Discipline");
            AddP(BuiltInParameter.VIEW_PHASE_FILTER);
            AddP(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 0);
            AddP(BuiltInParameter.SECTION_PARENT_VIEW_NAME).Calc = () => (Document?.GetElement(G("ParentId", ElementId.InvalidElementId)) as View)?.Name;
        }
        static readonly HashSet<long> Empty = new();
        static readonly List<(long Id, bool Vis, OverrideGraphicSettings O)> NoF = new();

        public override string Name { get => base.Name; set { Check(value); base.Name = value; } }
        // Nombre válido y único entre las vistas del mismo tipo (las plantillas aparte).
        internal virtual void Check(string n)
        {
            if (string.IsNullOrWhiteSpace(n) || n.IndexOfAny(@"\:{}[]|;<>?`~".ToCharArray()) >= 0) throw new ArgumentException("Nombre de vista inválido: " + n);
            if (Document.Els.Values.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == n))
                throw new ArgumentException("Ya hay una vista de ese tipo con el nombre " + n);
        }
        public ViewType ViewType => G("VType", ViewType.Undefined);
        public bool IsTemplate => G("Tpl", false);
        public int Scale { get => Eff("Scale", BuiltInParameter.VIEW_SCALE, 100); set => S("Scale", value is >= 1 and <= 24000 ? value : throw new ArgumentException("Escala inválida.")); }
        public ViewDetailLevel DetailLevel { get => (ViewDetailLevel)Eff("Detail", BuiltInParameter.VIEW_DETAIL_LEVEL, 2); set => S("Detail", (int)value); }
        public DisplayStyle DisplayStyle { get => Eff("Style", BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_MODEL, DisplayStyle.HLR); set => S("Style", value); }
        public ViewDiscipline Discipline { get => (ViewDiscipline)Eff("Discipline", BuiltInParameter.VIEW_DISCIPLINE, 1); set => S("Discipline", (int)value); }
        public Level GenLevel => Document.GetElement(G("Level", ElementId.InvalidElementId)) as Level;

        // ── Recorte y marco ──
        public BoundingBoxXYZ CropBox { get => Copy(G<BoundingBoxXYZ>("Crop", null) ?? new BoundingBoxXYZ()); set => S("Crop", Copy(value)); }
        internal static BoundingBoxXYZ Copy(BoundingBoxXYZ b) => new() { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform), Enabled = b.Enabled };
        public bool CropBoxActive { get => G("CropOn", false); set => S("CropOn", value); }
        public bool CropBoxVisible { get => G("CropVis", true); set => S("CropVis", value); }
        internal virtual Transform Tr => G<BoundingBoxXYZ>("Crop", null)?.Transform ?? Transform.Identity;
        public XYZ Origin => GenLevel is { } l ? new XYZ(Tr.Origin.X, Tr.Origin.Y, l.Elevation) : Tr.Origin;
        public XYZ ViewDirection => Tr.BasisZ;
        public XYZ RightDirection => Tr.BasisX;
        public XYZ UpDirection => Tr.BasisY;

        /// <summary>Contorno en la hoja (pies de papel): el recorte activo o lo que la vista muestra, entre la escala.</summary>
        public virtual BoundingBoxUV Outline
        {
            get
            {
                double s = Scale;
                var b = CropBoxActive ? CropBox : Extent(Document.Els.Values.Where(Shows), Tr.Inverse);
                return b == null ? new BoundingBoxUV() : new BoundingBoxUV(b.Min.X / s, b.Min.Y / s, b.Max.X / s, b.Max.Y / s);
            }
        }
        // Caja de los elementos en el marco dado (null si ninguno tiene caja).
        internal static BoundingBoxXYZ Extent(IEnumerable<Element> els, Transform inv)
        {
            var p = els.Select(e => e.Box()).Where(b => b != null).SelectMany(b => Enumerable.Range(0, 8).Select(i => b.Transform.OfPoint(
                new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z)))).Select(inv.OfPoint).ToList();
            if (p.Count == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
        }

        // ── Plantillas ──
        static readonly BuiltInParameter[] TplParams =
        {
            BuiltInParameter.VIEW_SCALE, BuiltInParameter.VIEW_DETAIL_LEVEL, BuiltInParameter.VIEW_DISCIPLINE, BuiltInParameter.VIEW_PHASE_FILTER,
            BuiltInParameter.VIS_GRAPHICS_MODEL, BuiltInParameter.VIS_GRAPHICS_ANNOTATION, BuiltInParameter.VIS_GRAPHICS_IMPORT, BuiltInParameter.VIS_GRAPHICS_FILTERS,
            BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_MODEL, BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_SHADOWS, BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_SKETCHY_LINES,
        };
        View Tpl => Document?.GetElement(G("TplId", ElementId.InvalidElementId)) is View { IsTemplate: true } t ? t : null;
        // El valor que rige: el de la plantilla si ella controla ese parámetro; si no, el propio.
        T Eff<T>(string k, BuiltInParameter b, T d) => Tpl is { } t && t.Controls(b) ? t.G(k, d) : G(k, d);
        bool Controls(BuiltInParameter b) => TplParams.Contains(b) && !G("NonCtl", new List<ElementId>()).Any(i => i.Value == (long)b);
        public ElementId ViewTemplateId
        {
            get => Tpl?.Id ?? ElementId.InvalidElementId;
            set
            {
                if (value == null || value == ElementId.InvalidElementId) { S("TplId", null); return; }
                if (IsTemplate || Document.GetElement(value) is not View { IsTemplate: true } t || Kind(t.ViewType) != Kind(ViewType))
                    throw new ArgumentException("La plantilla no sirve para esta vista.");
                S("TplId", value);
            }
        }
        static int Kind(ViewType t) => t switch
        {
            ViewType.FloorPlan or ViewType.EngineeringPlan or ViewType.CeilingPlan => 1,
            ViewType.Section or ViewType.Elevation or ViewType.Detail => 2,
            _ => 10 + (int)t,
        };
        public View CreateViewTemplate()
        {
            if (IsTemplate || !AreGraphicsOverridesAllowed()) throw new InvalidOperationException("De esta vista no sale una plantilla.");
            var t = (View)Activator.CreateInstance(GetType(), true);
            t.Bic = Bic;
            foreach (var kv in Bag) t.Bag[kv.Key] = kv.Value;
            foreach (var k in TKeys.Concat(new[] { "TplId", "Ovr", "HidEl", "ParentId", "Level", "TypeId" })) t.Bag.Remove(k);
            t.Bag["Tpl"] = true;
            t.Bag["Name"] = Unique(Name, n => Document.Els.Values.OfType<View>().Any(v => v.IsTemplate && v.ViewType == ViewType && v.Name == n));
            return Document.Add(t);
        }
        void TplOnly() { if (!IsTemplate) throw new InvalidOperationException("La vista no es una plantilla."); }
        public IList<ElementId> GetTemplateParameterIds() { TplOnly(); return TplParams.Select(b => new ElementId(b)).ToList(); }
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() { TplOnly(); return G("NonCtl", new List<ElementId>()).ToList(); }
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids)
        {
            TplOnly();
            if (ids.Any(i => !TplParams.Any(b => (long)b == i.Value))) throw new ArgumentException("Hay ids que no son parámetros de plantilla.");
            S("NonCtl", ids.ToList());
        }

        // ── Sustituciones gráficas ──
        public bool AreGraphicsOverridesAllowed() => ViewType is not (ViewType.DrawingSheet or ViewType.Schedule or ViewType.Report);
        void Gfx() { if (!AreGraphicsOverridesAllowed()) throw new InvalidOperationException("La vista no admite sustituciones gráficas."); }
        Dictionary<long, OverrideGraphicSettings> Ovr(string k) => G(k, new Dictionary<long, OverrideGraphicSettings>());
        void SetOvr(string k, long id, OverrideGraphicSettings o) { Gfx(); S(k, new Dictionary<long, OverrideGraphicSettings>(Ovr(k)) { [id] = o.Copy() }); }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o)
        {
            if (Document.GetElement(id) == null) throw new ArgumentException("El elemento no existe.");
            SetOvr("Ovr", id.Value, o);
        }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => Ovr("Ovr").TryGetValue(id.Value, out var o) ? o.Copy() : new();
        public void SetCategoryOverrides(ElementId cat, OverrideGraphicSettings o)
        {
            if (!CanCategoryBeHidden(cat)) throw new ArgumentException("La categoría no existe.");
            SetOvr("CatOvr", cat.Value, o);
        }

        // ── Categorías y elementos ocultos ──
        public bool CanCategoryBeHidden(ElementId id) => id != null && ViewType != ViewType.Schedule && Category.GetCategory(Document, id) != null;
        public bool GetCategoryHidden(ElementId id) => Eff("HidCat", BuiltInParameter.VIS_GRAPHICS_MODEL, Empty).Contains(id.Value);
        public void SetCategoryHidden(ElementId id, bool hide)
        {
            if (!CanCategoryBeHidden(id)) throw new ArgumentException("La categoría no se puede ocultar en esta vista.");
            var s = new HashSet<long>(G("HidCat", Empty));
            if (hide) s.Add(id.Value); else s.Remove(id.Value);
            S("HidCat", s);
        }
        public void HideElements(ICollection<ElementId> ids)
        {
            if (ids.Any(i => Document.GetElement(i) is null or ElementType or View)) throw new ArgumentException("Hay elementos que no se pueden ocultar.");
            S("HidEl", new HashSet<long>(G("HidEl", Empty).Concat(ids.Select(i => i.Value))));
        }

        // ── Filtros ──
        List<(long Id, bool Vis, OverrideGraphicSettings O)> Flts => G("Flt", NoF).Where(f => Document.GetElement(new ElementId(f.Id)) is ParameterFilterElement).ToList();
        public ICollection<ElementId> GetFilters() => Flts.Select(f => new ElementId(f.Id)).ToList();
        public void AddFilter(ElementId id)
        {
            Gfx();
            if (Document.GetElement(id) is not ParameterFilterElement) throw new ArgumentException("No es un filtro.");
            if (Flts.Any(f => f.Id == id.Value)) throw new ArgumentException("El filtro ya está en la vista.");
            S("Flt", Flts.Append((id.Value, true, new OverrideGraphicSettings())).ToList());
        }
        public void RemoveFilter(ElementId id) => S("Flt", Flts.Where(f => f.Id != id.Value).ToList());
        int Fi(ElementId id) { int i = Flts.FindIndex(f => f.Id == id.Value); return i >= 0 ? i : throw new ArgumentException("El filtro no está en la vista."); }
        void SetF(ElementId id, bool? vis, OverrideGraphicSettings o)
        {
            var l = Flts; int i = Fi(id);
            l[i] = (l[i].Id, vis ?? l[i].Vis, o?.Copy() ?? l[i].O);
            S("Flt", l);
        }
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) => SetF(id, null, o);
        public void SetFilterVisibility(ElementId id, bool on) => SetF(id, on, null);

        // ── Ocultar/aislar temporal: fuera del deshacer, como en Revit ──
        static readonly string[] TKeys = { "THidCat", "TIsoEl" };
        HashSet<long> T(string k) => G(k, Empty);
        void TAdd(string k, ICollection<ElementId> ids)
        {
            if (IsTemplate) throw new InvalidOperationException("Una plantilla no tiene modo temporal.");
            Bag[k] = new HashSet<long>(T(k).Concat(ids.Select(i => i.Value)));
        }
        public void HideCategoriesTemporary(ICollection<ElementId> ids) => TAdd("THidCat", ids);
        public void IsolateElementsTemporary(ICollection<ElementId> ids) => TAdd("TIsoEl", ids);
        /// <summary>
        /// Only the hide/isolate mode is modeled in this stub, so every other TemporaryViewMode
        /// reads as inactive here, and DisableTemporaryViewMode ignores it. Revit tracks other
        /// temporary modes as well, such as revealing hidden elements.
        /// </summary>
        public bool IsInTemporaryViewMode(TemporaryViewMode m) => m == TemporaryViewMode.TemporaryHideIsolate && TKeys.Any(k => T(k).Count > 0);
        public void DisableTemporaryViewMode(TemporaryViewMode m) { if (m == TemporaryViewMode.TemporaryHideIsolate) foreach (var k in TKeys) Bag.Remove(k); }
        bool TempHidden(Element e) => T("THidCat").Contains((long)e.Bic) || (T("TIsoEl").Count > 0 && !T("TIsoEl").Contains(e.Id.Value));
        /// <summary>¿Se ve en el modo temporal? Vale para un elemento o para una categoría.</summary>
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode m, ElementId id)
        {
            // In this stub, any mode other than hide/isolate returns true without looking at the
            // element.
            if (m != TemporaryViewMode.TemporaryHideIsolate) return true;
            if (Document.GetElement(id) is { } e) return !TempHidden(e);
            return !T("THidCat").Contains(id.Value)
                && (T("TIsoEl").Count == 0 || T("TIsoEl").Any(i => (long)(Document.GetElement(new ElementId(i))?.Bic ?? BuiltInCategory.INVALID) == id.Value));
        }
        /// <summary>Lo oculto o aislado a ratos queda oculto de verdad: categorías y elementos.</summary>
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            var cats = new HashSet<long>(G("HidCat", Empty).Concat(T("THidCat")));
            var els = new HashSet<long>(G("HidEl", Empty));
            foreach (var e in Document.Els.Values.Where(x => Sees(x, false) && TempHidden(x) && !cats.Contains((long)x.Bic))) els.Add(e.Id.Value);
            S("HidCat", cats); S("HidEl", els);
            DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        }

        /// <summary>Lo que la vista muestra: lo suyo y el modelo (y los ejes, niveles y marcas de corte donde tocan),
        /// menos lo oculto por categoría, por elemento, por filtro o por el modo temporal.</summary>
        internal bool Shows(Element e) => Sees(e, true);
        bool Sees(Element e, bool temp)
        {
            if (e is ElementType or View || IsTemplate) return false;
            if (e.OwnerViewId != Id && !(e.OwnerViewId == ElementId.InvalidElementId && Base(e))) return false;
            if (Eff("HidCat", BuiltInParameter.VIS_GRAPHICS_MODEL, Empty).Contains((long)e.Bic) || G("HidEl", Empty).Contains(e.Id.Value)) return false;
            foreach (var f in Eff("Flt", BuiltInParameter.VIS_GRAPHICS_FILTERS, NoF))
                if (!f.Vis && Document.GetElement(new ElementId(f.Id)) is ParameterFilterElement p && p.Matches(e)) return false;
            return !temp || !TempHidden(e);
        }
        bool Base(Element e) => e switch
        {
            Grid => this is ViewPlan || ViewType is ViewType.Section or ViewType.Elevation or ViewType.Detail,
            Level => ViewType is ViewType.Section or ViewType.Elevation or ViewType.Detail,
            Viewer w => this is ViewPlan || ViewType is ViewType.Section or ViewType.Elevation or ViewType.Detail
                && w.V is { } h && h != this && Math.Abs(h.ViewDirection.DotProduct(ViewDirection)) < 0.99,
            _ => e.Category?.CategoryType == CategoryType.Model
                && ViewType is not (ViewType.DraftingView or ViewType.DrawingSheet or ViewType.Schedule or ViewType.Legend or ViewType.Report),
        };

        // ── Apoyo para anotar y dibujar ──
        internal void Annotatable()
        {
            if (IsTemplate || this is View3D || this is ViewSchedule) throw new ArgumentException("La vista «" + Name + "» no admite anotaciones.");
        }
        internal void Drawable(IEnumerable<XYZ> pts)
        {
            Annotatable();
            if (pts.Any(p => Math.Abs((p - Origin).DotProduct(ViewDirection)) > 1e-3)) throw new ArgumentException("La curva no está en el plano de la vista.");
        }

        /// <summary>Los que dependen de la vista: lo suyo, sus ventanas y marcas, y sus llamadas.</summary>
        internal override IEnumerable<Element> Dependents() =>
            base.Dependents().Concat(Document.Els.Values.OfType<View>().Where(v => v.G("ParentId", ElementId.InvalidElementId) == Id));

        internal static string Unique(string b, Func<string, bool> taken, bool num = false)
        {
            var n = num ? b + " 1" : b;
            for (int i = num ? 2 : 1; taken(n); i++) n = num ? $"{b} {i}" : $"{b} ({i})";
            return n;
        }
        internal static T Init<T>(T v, Document d, ViewType vt, string name, ElementId typeId, bool num = false) where T : View
        {
            v.Bag["VType"] = vt; v.Bag["Scale"] = vt is ViewType.DrawingSheet or ViewType.Schedule ? 1 : 100;
            v.Bag["Detail"] = (int)ViewDetailLevel.Medium; v.Bag["Discipline"] = (int)ViewDiscipline.Architectural;
            if (typeId != ElementId.InvalidElementId) v.Bag["TypeId"] = typeId;
            v.Bag["Name"] = Unique(name, n => d.Els.Values.OfType<View>().Any(x => !x.IsTemplate && x.ViewType == vt && x.Name == n), num);
            return v;
        }
        internal static ViewFamilyType Vft(Document d, ElementId id, params ViewFamily[] f) =>
            d.GetElement(id) is ViewFamilyType t && f.Contains(t.ViewFamily) ? t : throw new ArgumentException("El tipo de vista no sirve para esto.");
        // La caja del modelo y de los ejes: el recorte inicial de una planta y el encuadre de una 3D.
        internal static BoundingBoxXYZ ModelBox(Document d) => Extent(d.Els.Values.Where(e => e is Grid || e is not ElementType && e.OwnerViewId == ElementId.InvalidElementId
            && e.Category?.CategoryType == CategoryType.Model), Transform.Identity) ?? new BoundingBoxXYZ();
    }

    /// <summary>La marca de un corte o de una llamada: se ve en las plantas y en los cortes que la cruzan (la de una llamada, en su vista madre).</summary>
    internal class Viewer : Element
    {
        internal View V => Document?.GetElement(G("HostId", ElementId.InvalidElementId)) as View;
        public override string Name { get => V?.Name ?? ""; set { if (V != null) V.Name = value; } }
        internal static void Make(Document d, View v, View parent)
        {
            var m = new Viewer { Bic = BuiltInCategory.OST_Viewers };
            m.Bag["HostId"] = v.Id;
            if (parent != null) m.Bag["OwnerViewId"] = parent.Id;
            d.Add(m);
        }
        internal override IEnumerable<Element> Dependents() => base.Dependents().Append(V).Where(e => e != null);
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }
        public ViewFamily ViewFamily => G("VFam", ViewFamily.Invalid);
    }

    /// <summary>El rango de una planta: nivel y desfase de cada plano.</summary>
    public class PlanViewRange
    {
        readonly Dictionary<PlanViewPlane, (ElementId Lv, double Off)> _p = new();
        // Niveles relativos a la planta: el suyo y el de abajo.
        static readonly ElementId Current = new(-2), LevelBelow = new(-4);
        internal static PlanViewRange Default(bool structural)
        {
            var r = new PlanViewRange();
            r._p[PlanViewPlane.TopClipPlane] = (Current, 2300 / 304.8);
            r._p[PlanViewPlane.CutPlane] = (Current, 1200 / 304.8);
            r._p[PlanViewPlane.BottomClipPlane] = (Current, 0);
            r._p[PlanViewPlane.ViewDepthPlane] = (structural ? LevelBelow : Current, 0);
            r._p[PlanViewPlane.UnderlayBottom] = (LevelBelow, 0);
            return r;
        }
        internal PlanViewRange Copy() { var r = new PlanViewRange(); foreach (var kv in _p) r._p[kv.Key] = kv.Value; return r; }
        public void SetLevelId(PlanViewPlane p, ElementId id) => _p[p] = (id, _p[p].Off);
        public double GetOffset(PlanViewPlane p) => _p[p].Off;
        public void SetOffset(PlanViewPlane p, double o) => _p[p] = (_p[p].Lv, o);
        // Cota absoluta de un plano en una planta del nivel dado.
        internal double Z(Document d, Level at, PlanViewPlane p)
        {
            var (id, o) = _p[p];
            double e0 = at?.Elevation ?? 0;
            var lv = d.Els.Values.OfType<Level>().Select(l => l.Elevation);
            if (id == Current) return e0 + o;
            if (id == LevelBelow) return lv.Where(z => z < e0 - 1e-6).DefaultIfEmpty(double.NegativeInfinity).Max() + o;
            return (d.GetElement(id) as Level ?? throw new ArgumentException("El rango usa un nivel que no existe.")).Elevation + o;
        }
    }

    public class ViewPlan : View
    {
        internal ViewPlan() { }
        public static ViewPlan Create(Document doc, ElementId typeId, ElementId levelId)
        {
            // This stub accepts an area-plan type and builds an ordinary floor plan from it.
            // Revit's ViewPlan.Create accepts only floor, ceiling and structural plan types and
            // rejects area-plan types, which need ViewPlan.CreateAreaPlan.
            var t = Vft(doc, typeId, ViewFamily.FloorPlan, ViewFamily.StructuralPlan, ViewFamily.CeilingPlan, ViewFamily.AreaPlan);
            var lv = doc.GetElement(levelId) as Level ?? throw new ArgumentException("No es un nivel.");
            var vt = t.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : t.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan;
            var v = Init(new ViewPlan(), doc, vt, lv.Name, typeId);
            v.Bag["Level"] = levelId;
            v.Bag["Range"] = PlanViewRange.Default(vt == ViewType.EngineeringPlan);
            v.Bag["Crop"] = ModelBox(doc);
            return doc.Add(v);
        }
        public PlanViewRange GetViewRange() => (G<PlanViewRange>("Range", null) ?? PlanViewRange.Default(false)).Copy();
        /// <summary>Arriba ≥ corte ≥ abajo ≥ profundidad, o Revit lo rechaza.</summary>
        public void SetViewRange(PlanViewRange r)
        {
            double Z(PlanViewPlane p) => r.Z(Document, GenLevel, p);
            if (!(Z(PlanViewPlane.TopClipPlane) >= Z(PlanViewPlane.CutPlane) - 1e-9 && Z(PlanViewPlane.CutPlane) >= Z(PlanViewPlane.BottomClipPlane) - 1e-9
                  && Z(PlanViewPlane.BottomClipPlane) >= Z(PlanViewPlane.ViewDepthPlane) - 1e-9))
                throw new ArgumentException("Rango de vista inválido: debe ser arriba ≥ corte ≥ abajo ≥ profundidad.");
            S("Range", r.Copy());
        }
    }

    public class ViewSection : View
    {
        internal ViewSection() { }
        /// <summary>Un corte: la caja da el recorte; su transformación, el marco (X derecha, Y arriba, Z hacia quien mira).</summary>
        public static ViewSection CreateSection(Document doc, ElementId typeId, BoundingBoxXYZ box)
        {
            var t = Vft(doc, typeId, ViewFamily.Section, ViewFamily.Detail);
            var tr = box.Transform;
            if (!(tr.BasisX.IsUnitLength() && tr.BasisY.IsUnitLength() && Math.Abs(tr.BasisX.DotProduct(tr.BasisY)) < 1e-6
                  && tr.BasisX.CrossProduct(tr.BasisY).IsAlmostEqualTo(tr.BasisZ, 1e-6)))
                throw new ArgumentException("La transformación de la caja no es ortonormal.");
            if (box.Min.X >= box.Max.X || box.Min.Y >= box.Max.Y || box.Min.Z > box.Max.Z) throw new ArgumentException("La caja del corte está vacía.");
            bool det = t.ViewFamily == ViewFamily.Detail;
            var v = Init(new ViewSection(), doc, det ? ViewType.Detail : ViewType.Section, det ? "Detail" : "Section", typeId, true);
            v.Bag["Crop"] = Copy(box); v.Bag["CropOn"] = true;
            doc.Add(v);
            Viewer.Make(doc, v, null);
            return v;
        }
        /// <summary>Una llamada sobre el rectángulo p1–p2 de su vista madre, de la misma clase que ella (o de detalle).</summary>
        public static View CreateCallout(Document doc, ElementId parentId, ElementId typeId, XYZ p1, XYZ p2)
        {
            var p = doc.GetElement(parentId) as View;
            if (p == null || p.IsTemplate || !(p is ViewPlan || p.ViewType is ViewType.Section or ViewType.Elevation or ViewType.Detail))
                throw new ArgumentException("Esa vista no admite llamadas.");
            var t = doc.GetElement(typeId) as ViewFamilyType ?? throw new ArgumentException("No es un tipo de vista.");
            bool det = t.ViewFamily == ViewFamily.Detail;
            if (!det && typeId != p.GetTypeId()) throw new ArgumentException("El tipo no sirve para una llamada de esa vista.");
            View v = p is ViewPlan && !det ? new ViewPlan() : new ViewSection();
            Init(v, doc, det ? ViewType.Detail : p.ViewType, "Callout of " + p.Name, typeId);
            var inv = p.Tr.Inverse; XYZ a = inv.OfPoint(p1), b = inv.OfPoint(p2); var pc = p.CropBox;
            v.Bag["Crop"] = new BoundingBoxXYZ
            {
                Transform = new Transform(p.Tr),
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), pc.Min.Z), Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), pc.Max.Z),
            };
            v.Bag["CropOn"] = true; v.Bag["ParentId"] = p.Id; v.Bag["Scale"] = p.Scale;
            if (p.Bag.TryGetValue("Level", out var l)) v.Bag["Level"] = l;
            if (p.Bag.TryGetValue("Range", out var r)) v.Bag["Range"] = ((PlanViewRange)r).Copy();
            doc.Add(v);
            Viewer.Make(doc, v, p);
            return v;
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        internal View3D() { }
        /// <summary>Isométrica desde el sureste y arriba, apuntando al centro del modelo.</summary>
        public static View3D CreateIsometric(Document doc, ElementId typeId)
        {
            Vft(doc, typeId, ViewFamily.ThreeDimensional);
            var v = Init(new View3D(), doc, ViewType.ThreeD, "3D View", typeId, true);
            var m = ModelBox(doc); var c = (m.Min + m.Max) / 2; var f = new XYZ(-1, 1, -1).Normalize();
            v.Bag["Ori"] = new ViewOrientation3D(c - f * Math.Max(m.Min.DistanceTo(m.Max), 1), (XYZ.BasisZ - f * f.Z).Normalize(), f);
            return doc.Add(v);
        }
        public void SetOrientation(ViewOrientation3D o)
        {
            if (o.UpDirection.IsZeroLength() || o.ForwardDirection.IsZeroLength() || Math.Abs(o.UpDirection.Normalize().DotProduct(o.ForwardDirection.Normalize())) > 1e-6)
                throw new ArgumentException("Arriba y adelante deben ser perpendiculares.");
            S("Ori", o);
        }
        internal override Transform Tr
        {
            get { var o = G<ViewOrientation3D>("Ori", null); var z = -o.ForwardDirection.Normalize(); var y = o.UpDirection.Normalize(); return new Transform(o.EyePosition, y.CrossProduct(z), y, z); }
        }
    }

    public class ViewDrafting : View
    {
        internal ViewDrafting() { }
        public static ViewDrafting Create(Document doc, ElementId typeId)
        {
            Vft(doc, typeId, ViewFamily.Drafting);
            return doc.Add(Init(new ViewDrafting(), doc, ViewType.DraftingView, "Drafting View", typeId, true));
        }
    }

    /// <summary>Una hoja: su cajetín (un ejemplar de la familia, suyo), sus ventanas y sus tablas.</summary>
    public class ViewSheet : View
    {
        internal ViewSheet()
        {
            Bic = BuiltInCategory.OST_Sheets;
            Own.Clear();   // una hoja no lleva los parámetros de vista
            AddP(BuiltInParameter.SHEET_NUMBER, key: "Number");
            AddP(BuiltInParameter.SHEET_NAME, key: "Name");
            foreach (var b in new[] { BuiltInParameter.SHEET_CURRENT_REVISION, BuiltInParameter.SHEET_APPROVED_BY, BuiltInParameter.SHEET_CHECKED_BY,
                                      BuiltInParameter.SHEET_DESIGNED_BY, BuiltInParameter.SHEET_DRAWN_BY }) AddP(b, "");
        }
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            FamilySymbol tb = null;
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
                tb = doc.GetElement(titleBlockTypeId) is FamilySymbol { Bic: BuiltInCategory.OST_TitleBlocks } s ? s : throw new ArgumentException("El id no es de un tipo de cajetín.");
            var v = Init(new ViewSheet(), doc, ViewType.DrawingSheet, "Unnamed", ElementId.InvalidElementId);
            int n = 101;
            while (doc.Els.Values.OfType<ViewSheet>().Any(x => string.Equals(x.SheetNumber, "A" + n, StringComparison.OrdinalIgnoreCase))) n++;
            v.Bag["Number"] = "A" + n; v.Bag["Name"] = "Unnamed";
            doc.Add(v);
            if (tb != null)
            {
                var fi = new FamilyInstance { Bic = BuiltInCategory.OST_TitleBlocks };
                fi.Bag["TypeId"] = tb.Id; fi.Bag["Point"] = XYZ.Zero; fi.Bag["OwnerViewId"] = v.Id;
                doc.Add(fi);
            }
            return v;
        }
        internal override void Check(string n) { if (string.IsNullOrWhiteSpace(n)) throw new ArgumentException("El nombre de la hoja está vacío."); }
        public string SheetNumber
        {
            get => G("Number", "");
            set
            {
                if (string.IsNullOrWhiteSpace(value) || Document.Els.Values.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("Número de hoja vacío o repetido: " + value);
                S("Number", value);
            }
        }
        public bool IsPlaceholder => G("Placeholder", false);
        public ISet<ElementId> GetAllPlacedViews() => Document.Els.Values.OfType<Viewport>().Where(p => p.OwnerViewId == Id).Select(p => p.ViewId).ToHashSet();
        /// <summary>El papel: el del cajetín (su ancho y alto desde su punto); sin cajetín, lo que hay en la hoja.</summary>
        public override BoundingBoxUV Outline
        {
            get
            {
                var tb = Document.Els.Values.OfType<FamilyInstance>().FirstOrDefault(f => f.OwnerViewId == Id && f.Bic == BuiltInCategory.OST_TitleBlocks);
                if (tb == null) return base.Outline;
                double D(string n) => (tb.LookupParameter(n) ?? tb.Symbol?.LookupParameter(n))?.AsDouble() ?? 0;
                var p = tb.G("Point", XYZ.Zero);
                return new BoundingBoxUV(p.X, p.Y, p.X + D("Sheet Width"), p.Y + D("Sheet Height"));
            }
        }
    }

    public class Viewport : Element
    {
        internal Viewport() { Bic = BuiltInCategory.OST_Viewports; }
        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId => G("HostId", ElementId.InvalidElementId);
        /// <summary>Una vista va en una sola hoja (salvo las leyendas); ni plantillas, ni hojas, ni tablas.</summary>
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId) =>
            doc.GetElement(sheetId) is ViewSheet && doc.GetElement(viewId) is View { IsTemplate: false } v && v is not ViewSheet && v is not ViewSchedule
            && (v.ViewType == ViewType.Legend || !doc.Els.Values.OfType<Viewport>().Any(p => p.ViewId == viewId));
        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new ArgumentException("La vista no se puede poner en esa hoja.");
            var p = new Viewport();
            p.Bag["OwnerViewId"] = sheetId; p.Bag["HostId"] = viewId; p.Bag["Center"] = new XYZ(point.X, point.Y, 0);
            p.Bag["TypeId"] = doc.Els.Values.OfType<ElementType>().FirstOrDefault(t => t.FamilyName == "Viewport")?.Id ?? ElementId.InvalidElementId;
            return doc.Add(p);
        }
        public void SetBoxCenter(XYZ c) => S("Center", new XYZ(c.X, c.Y, 0));
        /// <summary>La caja en la hoja: el contorno de la vista centrado en la ventana.</summary>
        public Outline GetBoxOutline()
        {
            var o = (Document.GetElement(ViewId) as View)?.Outline ?? new BoundingBoxUV();
            var c = G("Center", XYZ.Zero); double w = (o.Max.U - o.Min.U) / 2, h = (o.Max.V - o.Min.V) / 2;
            return new Outline(new XYZ(c.X - w, c.Y - h, 0), new XYZ(c.X + w, c.Y + h, 0));
        }
        internal override BoundingBoxXYZ Box() { var o = GetBoxOutline(); return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint }; }
    }

    // ── Tablas ──

    public class ViewSchedule : View
    {
        internal ViewSchedule() { Bic = BuiltInCategory.OST_Schedules; }
        public ScheduleDefinition Definition => new(this);
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId)
        {
            var c = categoryId == ElementId.InvalidElementId ? null : Category.GetCategory(doc, categoryId) ?? throw new ArgumentException("Categoría inválida.");
            return Make(doc, categoryId, (c?.Name ?? "Multi-Category") + " Schedule");
        }
        public static ViewSchedule CreateSheetList(Document doc) => Make(doc, new ElementId(BuiltInCategory.OST_Sheets), "Sheet List");
        static ViewSchedule Make(Document doc, ElementId cat, string name)
        {
            var v = Init(new ViewSchedule(), doc, ViewType.Schedule, name, ElementId.InvalidElementId);
            v.Bag["Cat"] = cat;
            return doc.Add(v);
        }
    }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int v) { IntegerValue = v; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object o) => Equals(o as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public class SchedulableField
    {
        internal SchedulableField(ElementId p, bool type, string name, StorageType st) { ParameterId = p; IsType = type; Name = name; Storage = st; }
        public ElementId ParameterId { get; }
        internal readonly bool IsType;
        internal readonly string Name;
        internal readonly StorageType Storage;
    }

    public class ScheduleField
    {
        readonly ViewSchedule _v;
        internal readonly SchedulableField From;
        ScheduleFieldDisplayType _dt;
        FormatOptions _fo = new();
        internal ScheduleField(ViewSchedule v, SchedulableField f, int id) { _v = v; From = f; FieldId = new ScheduleFieldId(id); _h = f.Name; }
        string _h; bool _hid; double _w = 1 / 12.0;
        // Cada cambio pide una transacción abierta, como todo lo del documento.
        T Set<T>(T v) { _v.Document.Touch(); return v; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get => _h; set => _h = Set(value); }
        public bool IsHidden { get => _hid; set => _hid = Set(value); }
        public double GridColumnWidth { get => _w; set => _w = Set(value > 0 ? value : throw new ArgumentException("Ancho inválido.")); }
        /// <summary>Totales sólo en campos numéricos.</summary>
        public ScheduleFieldDisplayType DisplayType
        {
            get => _dt;
            set => _dt = Set(value == ScheduleFieldDisplayType.Standard || From.Storage is StorageType.Double or StorageType.Integer ? value
                : throw new InvalidOperationException("El campo «" + From.Name + "» no admite totales."));
        }
        public void SetFormatOptions(FormatOptions f) => _fo = Set(f.Copy());
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId id, ScheduleFilterType t) { FieldId = id; FilterType = t; }
        public ScheduleFilter(ScheduleFieldId id, ScheduleFilterType t, string v) : this(id, t) { Value = v; }
        public ScheduleFieldId FieldId { get; }
        internal readonly ScheduleFilterType FilterType;
        internal object Value;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId id) { FieldId = id; }
        public ScheduleFieldId FieldId { get; }
    }

    /// <summary>La definición de una tabla: sus campos, filtros y orden, guardados en la tabla.</summary>
    public class ScheduleDefinition
    {
        readonly ViewSchedule _v;
        internal ScheduleDefinition(ViewSchedule v) { _v = v; }
        List<T> L<T>(string k) => _v.G(k, new List<T>());
        void Add<T>(string k, T x) => _v.S(k, L<T>(k).Append(x).ToList());
        ElementId CategoryId => _v.G("Cat", ElementId.InvalidElementId);
        /// <summary>Los parámetros de los elementos de la categoría y de sus tipos, más los compartidos vinculados a ella.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var d = _v.Document; var bic = (BuiltInCategory)CategoryId.Value;
            bool In(BuiltInCategory b) => CategoryId == ElementId.InvalidElementId ? d.Settings.Categories.Of(b)?.CategoryType == CategoryType.Model : b == bic;
            var l = new List<SchedulableField>();
            void Put(ElementId id, bool type, string n, StorageType st) { if (id != ElementId.InvalidElementId && !l.Any(x => x.ParameterId == id && x.IsType == type)) l.Add(new(id, type, n, st)); }
            var els = d.Els.Values.Where(e => In(e.Bic) && e is not ElementType && e is not View { IsTemplate: true }).ToList();
            foreach (var p in els.SelectMany(e => e.All())) Put(p.Id, false, p.Definition.Name, p.StorageType);
            foreach (var p in els.Select(e => d.GetElement(e.GetTypeId())).OfType<ElementType>().Distinct().SelectMany(t => t.All())) Put(p.Id, true, p.Definition.Name, p.StorageType);
            foreach (var (def, b) in d.ParameterBindings.Pairs)
                if (b.Categories.Any(c => In(c.BuiltInCategory))) Put(def.Id, b is TypeBinding, def.Name, def.Storage);
            return l;
        }
        public ScheduleField AddField(SchedulableField sf)
        {
            if (!GetSchedulableFields().Any(x => x.ParameterId == sf.ParameterId && x.IsType == sf.IsType)) throw new ArgumentException("El campo no se puede listar en esta tabla.");
            var f = new ScheduleField(_v, sf, L<ScheduleField>("Fields").Select(x => x.FieldId.IntegerValue + 1).DefaultIfEmpty(0).Max());
            Add("Fields", f);
            return f;
        }
        void Has(ScheduleFieldId id) { if (!L<ScheduleField>("Fields").Any(f => f.FieldId == id)) throw new ArgumentException("La tabla no tiene ese campo."); }
        public void AddFilter(ScheduleFilter f) { Has(f.FieldId); Add("Filters", f); }
        public void AddSortGroupField(ScheduleSortGroupField f) { Has(f.FieldId); Add("Sort", f); }
        public bool IsItemized { get => _v.G("Itemized", true); set => _v.S("Itemized", value); }
        public bool ShowGrandTotal { get => _v.G("GT", false); set => _v.S("GT", value); }
        public bool ShowGrandTotalCount { get => _v.G("GTC", false); set => _v.S("GTC", value); }
        public bool ShowGrandTotalTitle { get => _v.G("GTS", false); set => _v.S("GTS", value); }
        public string GrandTotalTitle { get => _v.G("GTT", "Grand total"); set => _v.S("GTT", value); }
        public bool ShowTitle { get => _v.G("Title", true); set => _v.S("Title", value); }
    }

    public class ScheduleSheetInstance : Element
    {
        internal ScheduleSheetInstance() { Bic = BuiltInCategory.OST_ScheduleGraphics; }
        public static ScheduleSheetInstance Create(Document doc, ElementId sheetId, ElementId scheduleId, XYZ origin)
        {
            if (doc.GetElement(sheetId) is not ViewSheet || doc.GetElement(scheduleId) is not ViewSchedule) throw new ArgumentException("Hoja o tabla inválida.");
            var s = new ScheduleSheetInstance();
            s.Bag["OwnerViewId"] = sheetId; s.Bag["HostId"] = scheduleId; s.Bag["Point"] = origin;
            return doc.Add(s);
        }
    }
}
