// Sustituto de la API de Revit de Autodesk (no es Revit): las enumeraciones que el add-in usa.
// Los valores numéricos son propios de este sustituto.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only the categories used here are declared, while Revit's BuiltInCategory has many more
    /// members, so a Revit category name that is absent from this list does not compile against
    /// this stub.
    /// </summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_StructuralColumns = -2000100, OST_StructuralFoundation, OST_Floors, OST_Walls,
        OST_Columns, OST_GenericModel, OST_Mass, OST_Doors, OST_Windows, OST_Ceilings, OST_Roofs, OST_Stairs,
        OST_CurtainWallMullions, OST_CurtainWallPanels, OST_DuctCurves, OST_PipeCurves, OST_ConduitCurves, OST_Conduit,
        OST_CableTray, OST_Rebar, OST_AreaRein, OST_PathRein, OST_FabricAreas, OST_FabricSheets, OST_FabricWireSchedule,
        OST_RebarCurves, OST_RebarInSystemCurves, OST_RebarDistribution, OST_RebarSchedule, OST_RebarTags, OST_Rebar_Tags,
        OST_StructuralColumnTags, OST_StructuralFramingTags, OST_StructuralFoundationTags, OST_FloorTags, OST_MultiCategoryTags,
        OST_TitleBlocks, OST_Viewers, OST_Levels, OST_Grids, OST_Lines, OST_Views, OST_Sheets, OST_Viewports,
        OST_TextNotes, OST_Dimensions, OST_DetailComponents, OST_Materials, OST_Schedules, OST_ScheduleGraphics,
        OST_RvtLinks, OST_ProjectInformation, OST_GenericAnnotation, OST_SectionBox, OST_Cameras, OST_Elev, OST_Sections,
        OST_Callouts, OST_SectionHeads, OST_ReferenceLines, OST_CLines, OST_IOSModelGroups,
        OST_Furniture, OST_Casework, OST_PlumbingFixtures, OST_Railings,
        // Con el número de Revit.
        OST_StructuralFraming = -2001320,
    }

    /// <summary>
    /// Revit's BuiltInParameter likewise has far more members than this list declares.
    /// </summary>
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_TYPE_MARK = -1000099, ALL_MODEL_TYPE_NAME, ALL_MODEL_FAMILY_NAME,
        SYMBOL_NAME_PARAM, ELEM_TYPE_PARAM, DOOR_NUMBER, CLEAR_COVER_BOTTOM, CLEAR_COVER_TOP, CLEAR_COVER_OTHER,
        FAMILY_BASE_LEVEL_PARAM, FAMILY_BASE_LEVEL_OFFSET_PARAM, FAMILY_TOP_LEVEL_PARAM, FAMILY_TOP_LEVEL_OFFSET_PARAM,
        FAMILY_LEVEL_PARAM, INSTANCE_REFERENCE_LEVEL_PARAM, LEVEL_PARAM, LEVEL_ELEV, WALL_BASE_CONSTRAINT, WALL_USER_HEIGHT_PARAM,
        WALL_STRUCTURAL_SIGNIFICANT, FLOOR_ATTR_THICKNESS_PARAM, FLOOR_PARAM_IS_STRUCTURAL, FLOOR_HEIGHTABOVELEVEL_PARAM,
        MATERIAL_ID_PARAM, STRUCTURAL_MATERIAL_PARAM, NUMBER_PARTITION_PARAM,
        PROJECT_NAME, PROJECT_NUMBER, PROJECT_ADDRESS, CLIENT_NAME,
        REBAR_SYSTEM_ACTIVE_TOP_DIR_1, REBAR_SYSTEM_ACTIVE_TOP_DIR_2, REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2,
        REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2,
        REBAR_SYSTEM_SPACING_TOP_DIR_1, REBAR_SYSTEM_SPACING_TOP_DIR_2, REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, REBAR_SYSTEM_SPACING_BOTTOM_DIR_2,
        PATH_REIN_SPACING, PATH_REIN_LENGTH_1, PATH_REIN_FACE_SLAB,
        SHEET_NUMBER, SHEET_NAME, SHEET_CURRENT_REVISION, SHEET_APPROVED_BY, SHEET_CHECKED_BY, SHEET_DESIGNED_BY, SHEET_DRAWN_BY,
        VIEW_NAME, VIEW_DESCRIPTION, VIEW_DETAIL_LEVEL, VIEW_DISCIPLINE, VIEW_PHASE_FILTER, VIEW_SCALE, SECTION_PARENT_VIEW_NAME,
        VIEWER_ANNOTATION_CROP_ACTIVE, VIS_GRAPHICS_ANNOTATION, VIS_GRAPHICS_FILTERS, VIS_GRAPHICS_IMPORT, VIS_GRAPHICS_MODEL, VIS_GRAPHICS_REBAR,
        GRAPHIC_DISPLAY_OPTIONS_MODEL, GRAPHIC_DISPLAY_OPTIONS_SHADOWS, GRAPHIC_DISPLAY_OPTIONS_SKETCHY_LINES,
        TEXT_BACKGROUND, TEXT_BOX_VISIBILITY, TEXT_DIST_TO_LINE, TEXT_FONT, TEXT_SIZE, TEXT_STYLE_BOLD, TEXT_WIDTH_SCALE,
        LEADER_ARROWHEAD, LEADER_OFFSET_SHEET,
        SHEET_WIDTH, SHEET_HEIGHT,
        VIEWPORT_ATTR_SHOW_LABEL = -1005251,
        // Los de las tablas de armado, con el número de Revit.
        ALL_MODEL_MARK = -1001203, REBAR_ELEM_HOST_MARK = -1154614, REBAR_BAR_DIAMETER = -1017000, REBAR_SHAPE = -1017015,
        REBAR_ELEM_LENGTH = -1017016, REBAR_ELEM_QUANTITY_OF_BARS = -1017012, REBAR_ELEM_TOTAL_LENGTH = -1017005,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors }
    /// <summary>
    /// Revit's ViewType also has members such as AreaPlan, Walkthrough and Rendering, which this
    /// stub lacks.
    /// </summary>
    public enum ViewType { Undefined, FloorPlan, EngineeringPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, DrawingSheet, DraftingView, Legend, Schedule, Report }
    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport, PanelSchedule, GraphicalColumnSchedule, StructuralPlan, FloorPlan, CeilingPlan, AreaPlan, Elevation, Section, Detail, Drafting, Sheet, Legend }
    public enum WallKind { Unknown, Basic, Curtain, Stacked }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum StructuralAssetClass { Undefined, Basic, Generic, Metal, Concrete, Wood, Liquid, Gas, Plastic }
    public enum TemporaryViewMode { RevealHiddenElements, TemporaryHideIsolate, WorksharingDisplay, TemporaryViewProperties, RevealConstraints }
    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack, CenterElevation, Left, Right, Front, Back, Bottom, Top, StrongReference, WeakReference, NotAReference }
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }
    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L, TNLT_STRAIGHT_R, TNLT_ARC_L, TNLT_ARC_R }
    public enum LeaderEndCondition { Attached, Free }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, Diameter, LinearFixed, SpotElevation, SpotCoordinate, SpotSlope, Alignment }
    public enum DatumExtentType { Model, ViewSpecific }
    public enum GraphicsStyleType { Projection, Cut }
    public enum FillPatternTarget { Drafting, Model }
    public enum ScheduleFieldDisplayType { Standard, Totals, MinMax, Max, Min }
    public enum ScheduleFilterType { Invalid, Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasValue, HasNoValue }
    public enum ACADVersion { Default, R2010, R2013, R2018 }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, Letter }
    public enum ZoomType { FitToPage, Zoom }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum MultiplanarOption { IncludeOnlyPlanarCurves, IncludeAllMultiplanarCurves }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }
    public enum TransactionMode { Manual, ReadOnly }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
    public enum StructuralMaterialType { Undefined, Steel, Concrete, PrecastConcrete, Wood, Other, Aluminum }
    public enum RebarStyle { Standard, StirrupTie }
    public enum StructuralWallUsage { NonBearing, Bearing, Shear, Combined }
    public enum RebarTerminationOrientation { Left, Right }
}
