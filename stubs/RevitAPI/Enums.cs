// Stand-in for Revit's API: enumerations. Numeric values matter where the add-in casts raw numbers
// (BuiltInCategory / BuiltInParameter ids): those members carry the number the add-in uses.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Lines = -2000051,
        OST_Columns = -2000100,
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Dimensions = -2000260,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_SectionBox = -2000301,
        OST_Viewers = -2000346,
        OST_Viewports = -2000510,
        OST_Casework = -2001000,
        OST_ElectricalEquipment = -2001040,
        OST_StructConnections = -2001043,
        OST_ElectricalFixtures = -2001060,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralFramingSystem = -2001327,
        OST_StructuralColumns = -2001330,
        OST_StructuralTruss = -2001336,
        OST_RvtLinks = -2001352,
        OST_StructuralStiffener = -2001354,
        OST_Sheets = -2003100,
        OST_PlumbingFixtureTags = -2005010,
        OST_MechanicalEquipmentTags = -2005013,
        OST_DuctCurves = -2008000,
        OST_DuctTags = -2008003,
        OST_DuctFitting = -2008010,
        OST_DuctTerminal = -2008013,
        OST_DuctTerminalTags = -2008014,
        OST_DuctAccessory = -2008016,
        OST_DuctAccessoryTags = -2008017,
        OST_FlexDuctCurves = -2008020,
        OST_FlexDuctTags = -2008021,
        OST_Wire = -2008039,
        OST_PipeCurves = -2008044,
        OST_PipeTags = -2008046,
        OST_PipeFitting = -2008049,
        OST_FlexPipeCurves = -2008050,
        OST_PipeAccessory = -2008055,
        OST_PipeAccessoryTags = -2008056,
        OST_PipeFittingTags = -2008060,
        OST_DuctFittingTags = -2008061,
        OST_FlexDuctInsulations = -2008065,
        OST_TelephoneDevices = -2008075,
        OST_NurseCallDevices = -2008077,
        OST_SecurityDevices = -2008079,
        OST_CommunicationDevices = -2008081,
        OST_DataDevices = -2008083,
        OST_FireAlarmDevices = -2008085,
        OST_LightingDevices = -2008087,
        OST_Sprinklers = -2008099,
        OST_HVAC_Zone = -2008107,
        OST_PipeInsulations = -2008122,
        OST_DuctInsulations = -2008123,
        OST_DuctInsulationsTags = -2008124,
        OST_PipeInsulationsTags = -2008125,
        OST_CableTrayFitting = -2008126,
        OST_ConduitFitting = -2008128,
        OST_CableTray = -2008130,
        OST_Conduit = -2008132,
        OST_PlaceHolderDucts = -2008160,
        OST_PlaceHolderPipes = -2008161,
        OST_DuctLinings = -2008179,
        OST_CableTrayRun = -2008180,
        OST_ConduitRun = -2008181,
        OST_FabricationDuctwork = -2008193,
        OST_FabricationDuctworkTags = -2008194,
        OST_FabricationContainment = -2008203,
        OST_FabricationPipework = -2008208,
        OST_MechanicalEquipmentSet = -2008220,
        OST_AudioVisualDevices = -2008233,
        OST_FireProtection = -2008235,
        OST_MechanicalControlDevices = -2008237,
        OST_PlumbingEquipment = -2008239,
        OST_Rebar = -2009000,
        OST_PathRein = -2009001,
        OST_AreaRein = -2009003,
        OST_FabricReinforcement = -2009009,
        OST_DetailComponents = -2002000,
        OST_ProjectInformation = -2003101,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
        OST_Materials = -2000700,
        OST_DuctSystem = -2008015,
        OST_PipingSystem = -2008043,
        OST_MultiCategoryTags = -2008245,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        // Numbers the add-in casts directly (see the callers named beside each group).
        INSTANCE_ELEVATION_PARAM = -1001360,          // ParameterSync: "elevation from level"
        FAMILY_HEIGHT_PARAM = -1001300,               // ParameterSync: height
        ALL_MODEL_MANUFACTURER = -1001203,            // TagContentCorrelationReader: brand
        ALL_MODEL_MODEL = -1001405,                   // TagContentCorrelationReader: brand
        ELEMENT_ANGLE_PARAM = -1004005,               // TagContentCorrelationReader: angle
        TEXT_FONT = -1006300,                         // DimensionValueSizes: dimension type text
        TEXT_SIZE = -1006301,
        TEXT_STYLE_BOLD = -1006311,
        TEXT_STYLE_ITALIC = -1006312,
        TEXT_STYLE_UNDERLINE = -1006313,
        TEXT_WIDTH_SCALE = -1006327,
        FAMILY_ROTATE_WITH_COMPONENT = -1012807,      // TagFamilyRepairService
        RBS_PIPE_MATERIAL_PARAM = -1013405,           // TagContentCorrelationReader: material specification
        RBS_CURVE_WIDTH_PARAM = -1114101,             // RevitPlanLineExtractor: duct width, else ...
        RBS_CURVE_HEIGHT_PARAM = -1114102,
        RBS_CURVE_DIAMETER_PARAM = -1114103,          // ... its diameter
        RBS_REFERENCE_OVERALLSIZE = -1114132,         // TagContentCorrelationReader: designation code
        RBS_SYSTEM_ABBREVIATION_PARAM = -1114240,     // TagContentCorrelationReader: id
        RBS_INSTANCE_HEIGHT_PARAM = -1114358,         // TagContentCorrelationReader: height
        RBS_INSTANCE_WIDTH_PARAM = -1114360,          // TagContentCorrelationReader: width
        CURVE_ELEM_LENGTH = -1140324,                 // TagContentCorrelationReader: length
        RBS_CALCULATED_SIZE = -1150468,               // TagContentCorrelationReader: dimension (size)
        // Level parameters ParameterSync recognises by number.
        FAMILY_BASE_LEVEL_PARAM = -1001350,
        FAMILY_TOP_LEVEL_PARAM = -1001351,
        FAMILY_LEVEL_PARAM = -1001352,
        SCHEDULE_LEVEL_PARAM = -1001365,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001952,
        RBS_START_LEVEL_PARAM = -1002062,
        // Members the add-in names.
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_MARK = -1001212,
        ALL_MODEL_TYPE_NAME = -1002002,
        ALL_MODEL_FAMILY_NAME = -1002003,
        ELEM_TYPE_PARAM = -1002052,
        ARROW_SIZE = -1005106,
        LEADER_ARROWHEAD = -1006051,
        DIM_TEXT_BELOW_OFFSET = -1006432,
        DIM_TICK_OVERHANG = -1005115,
        BASEPOINT_EASTWEST_PARAM = -1001401,
        BASEPOINT_NORTHSOUTH_PARAM = -1001402,
        BASEPOINT_ELEVATION_PARAM = -1001403,
        BASEPOINT_ANGLETON_PARAM = -1001404,
        RBS_CONDUIT_BENDDIAMETER_PARAM = -1140271,
        RBS_CONDUIT_BEND_RADIUS_PARAM = -1140272,
        RBS_CONDUIT_DIAMETER_PARAM = -1140273,
        RBS_DUCT_FLOW_PARAM = -1114121,
        RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM = -1140325,
        RBS_OFFSET_PARAM = -1114004,
        RBS_PIPE_DIAMETER_PARAM = -1140220,
        RBS_PIPE_SLOPE = -1140221,
        RBS_PIPE_SYSTEM_TYPE_PARAM = -1140226,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140334,
        RBS_DUCT_SYSTEM_TYPE_PARAM = -1140335,
        RBS_SYSTEM_CLASSIFICATION_PARAM = -1140326,
        RBS_SYSTEM_NAME_PARAM = -1140327,
        RBS_START_OFFSET_PARAM = -1140330,
        RBS_END_OFFSET_PARAM = -1140331,
        VIEWER_ANNOTATION_CROP_ACTIVE = -1153019,
        VIEW_PHASE = -1012101,
        VIEW_PHASE_FILTER = -1012102,
        VIEW_SCALE = -1005000,
        VIEW_NAME = -1005001,
        SHEET_NUMBER = -1007401,
        SHEET_NAME = -1007400,
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }
    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Logical = 4, MasterSurface = 16, AnyEnd = 129, BlankEnd = 17, NodeReference = 18, EndSurface = 19, Reference = 20 }
    public enum DimensionShape { Unknown = 0, Linear = 1, Angular = 2, Radial = 3, Diameter = 4, ArcLength = 5, SpotElevation = 6 }
    public enum DimensionStyleType { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, Diameter = 7 }
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 6, Realistic = 7 }
    public enum DistributionOfNormals { AtEachPoint = 0, OnEachFacet = 1, OnePerFace = 2 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2, REFERENCE_TYPE_FOREIGN = 3, REFERENCE_TYPE_INSTANCE = 4, REFERENCE_TYPE_CUT_EDGE = 5, REFERENCE_TYPE_MESH = 6 }
    public enum ElementTypeGroup { LinearDimensionType = 1, TextNoteType = 2, ViewTypeFloorPlan = 3 }
    public enum ExportRange { VisibleRegionOfCurrentView = 0, CurrentView = 1, SetOfViews = 2 }
    public enum FabricationDimensionUnitType { Length = 0, Distance = 1, Angle = 2, Other = 3 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, ProceedWithRollBack = 2, WaitForUserInput = 3 }
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
    public enum FamilyInstanceReferenceType { Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5, Bottom = 6, CenterElevation = 7, Top = 8, NotAReference = 9, StrongReference = 10, WeakReference = 11 }
    public enum FlowDirectionType { Bidirectional = 0, In = 1, Out = 2 }
    public enum GraphicsStyleType { Projection = 0, Cut = 1 }
    public enum HorizontalTextAlignment { Left = 1, Center = 2, Right = 4 }
    public enum VerticalTextAlignment { Top = 1, Middle = 2, Bottom = 4 }
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }
    public enum LeaderShape { Straight = 0, Arc = 1, Kinked = 2 }
    public enum LinkVisibility { ByHostView = 0, ByLinkView = 1, Custom = 2 }
    public enum MEPSystemClassification { UndefinedSystemClassification = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, Sanitary = 21, DomesticHotWater = 16, DomesticColdWater = 17, OtherPipe = 19, Vent = 20, FireProtectWet = 23, OtherAir = 26 }
    public enum ModelUpdatesStatus { CurrentWithCentral = 0, UpdatedInCentral = 1, DeletedInCentral = 2, NotYetInCentral = 3 }
    public enum PartType
    {
        Undefined = 0, Normal = 1, DuctMounted = 2, JunctionBox = 3, AttachesTo = 4, BreaksInto = 5, Elbow = 6, Tee = 7,
        Transition = 8, Cross = 9, Cap = 10, TapPerpendicular = 11, TapAdjustable = 12, Offset = 13, Union = 14,
        PanelBoard = 15, Transformer = 16, SwitchBoard = 17, OtherPanel = 18, EquipmentSwitch = 19, Switch = 20,
        ValveBreaksInto = 21, SpudPerpendicular = 22, SpudAdjustable = 23, Damper = 24, Wye = 25, LateralTee = 26,
        LateralCross = 27, Pants = 28, MultiPort = 29, ValveNormal = 30, PipeMechanicalCoupling = 31,
    }
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }
    public enum RenderNodeAction { Proceed = 0, Skip = 1 }
    public enum RoundingMethod { Nearest = 0, Up = 1, Down = 2 }
    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5, MechanicalJoints = 6, TransitionsRectangularToRound = 7, TransitionsRectangularToOval = 8, TransitionsOvalToRound = 9, Caps = 10 }
    public enum ShellLayerType { Exterior = 0, Interior = 1 }
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, RevealConstraints = 4 }
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }
    public enum ViewFamily { Invalid = 101, ThreeDimensional = 102, Walkthrough = 103, ImageView = 104, Schedule = 106, CostReport = 107, Elevation = 113, Section = 114, Detail = 115, Legend = 116, FloorPlan = 109, CeilingPlan = 110, AreaPlan = 111, StructuralPlan = 112, Sheet = 117, Drafting = 118 }
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118, CostReport = 119, LoadsReport = 120, PresureLossReport = 121, ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126, Internal = 214 }
    public enum ViewportRotation { None = 0, Clockwise = 1, Counterclockwise = 2 }
    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }

    /// <summary>
    /// Category names here come from this fixed English table, while Revit's category names follow
    /// the user-interface language. A category missing from the table gets a name built from its
    /// enum identifier instead.
    /// </summary>
    internal static class Categories
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_DuctCurves] = "Ducts", [BuiltInCategory.OST_DuctFitting] = "Duct Fittings",
            [BuiltInCategory.OST_DuctAccessory] = "Duct Accessories", [BuiltInCategory.OST_DuctTerminal] = "Air Terminals",
            [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts", [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings", [BuiltInCategory.OST_PipeAccessory] = "Pipe Accessories",
            [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes", [BuiltInCategory.OST_Conduit] = "Conduits",
            [BuiltInCategory.OST_ConduitFitting] = "Conduit Fittings", [BuiltInCategory.OST_CableTray] = "Cable Trays",
            [BuiltInCategory.OST_CableTrayFitting] = "Cable Tray Fittings", [BuiltInCategory.OST_MechanicalEquipment] = "Mechanical Equipment",
            [BuiltInCategory.OST_GenericModel] = "Generic Models", [BuiltInCategory.OST_Walls] = "Walls",
            [BuiltInCategory.OST_Floors] = "Floors", [BuiltInCategory.OST_Levels] = "Levels", [BuiltInCategory.OST_Grids] = "Grids",
            [BuiltInCategory.OST_Views] = "Views", [BuiltInCategory.OST_Sheets] = "Sheets", [BuiltInCategory.OST_RvtLinks] = "RVT Links",
            [BuiltInCategory.OST_TitleBlocks] = "Title Blocks", [BuiltInCategory.OST_Lines] = "Lines",
            [BuiltInCategory.OST_Dimensions] = "Dimensions", [BuiltInCategory.OST_TextNotes] = "Text Notes",
            [BuiltInCategory.OST_GenericAnnotation] = "Generic Annotations", [BuiltInCategory.OST_DuctTags] = "Duct Tags",
            [BuiltInCategory.OST_PipeTags] = "Pipe Tags", [BuiltInCategory.OST_MechanicalEquipmentTags] = "Mechanical Equipment Tags",
            [BuiltInCategory.OST_DuctFittingTags] = "Duct Fitting Tags", [BuiltInCategory.OST_DuctAccessoryTags] = "Duct Accessory Tags",
            [BuiltInCategory.OST_DuctTerminalTags] = "Air Terminal Tags", [BuiltInCategory.OST_FlexDuctTags] = "Flex Duct Tags",
            [BuiltInCategory.OST_PipeFittingTags] = "Pipe Fitting Tags", [BuiltInCategory.OST_PipeAccessoryTags] = "Pipe Accessory Tags",
            [BuiltInCategory.OST_DuctInsulations] = "Duct Insulations", [BuiltInCategory.OST_PipeInsulations] = "Pipe Insulations",
            [BuiltInCategory.OST_DuctLinings] = "Duct Linings", [BuiltInCategory.OST_FabricationDuctwork] = "MEP Fabrication Ductwork",
            [BuiltInCategory.OST_FabricationPipework] = "MEP Fabrication Pipework", [BuiltInCategory.OST_FabricationContainment] = "MEP Fabrication Containment",
            [BuiltInCategory.OST_FabricationDuctworkTags] = "MEP Fabrication Ductwork Tags", [BuiltInCategory.OST_Viewports] = "Viewports",
            [BuiltInCategory.OST_StructuralColumns] = "Structural Columns", [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
            [BuiltInCategory.OST_Columns] = "Columns", [BuiltInCategory.OST_PlumbingFixtures] = "Plumbing Fixtures",
            [BuiltInCategory.OST_Sprinklers] = "Sprinklers", [BuiltInCategory.OST_DetailComponents] = "Detail Items",
            [BuiltInCategory.OST_ProjectInformation] = "Project Information", [BuiltInCategory.OST_Viewers] = "Views",
        };

        public static string NameOf(BuiltInCategory bic)
        {
            if (Names.TryGetValue(bic, out var n)) return n;
            // Fallback example: OST_StructuralStiffener loses its "OST_" prefix and gains a space
            // before each capital that follows a lower-case letter, giving "Structural Stiffener".
            // Underscores become spaces, so OST_HVAC_Zone gives "HVAC Zone".
            var s = bic.ToString();
            if (s.StartsWith("OST_")) s = s.Substring(4);
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i] == '_' ? ' ' : s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The category type comes from a fixed rule rather than from Revit's category data. An
        /// identifier ending in "Tags" or one of the listed categories is Annotation, the second
        /// list is Internal, and any category not listed is reported as Model.
        /// </summary>
        public static CategoryType TypeOf(BuiltInCategory bic)
        {
            var s = bic.ToString();
            if (s.EndsWith("Tags") || bic == BuiltInCategory.OST_Dimensions || bic == BuiltInCategory.OST_TextNotes
                || bic == BuiltInCategory.OST_GenericAnnotation || bic == BuiltInCategory.OST_Lines || bic == BuiltInCategory.OST_Grids
                || bic == BuiltInCategory.OST_Levels || bic == BuiltInCategory.OST_TitleBlocks || bic == BuiltInCategory.OST_Viewports
                || bic == BuiltInCategory.OST_Viewers || bic == BuiltInCategory.OST_DetailComponents)
                return CategoryType.Annotation;
            if (bic == BuiltInCategory.OST_Views || bic == BuiltInCategory.OST_Sheets || bic == BuiltInCategory.OST_ProjectInformation
                || bic == BuiltInCategory.OST_Materials || bic == BuiltInCategory.OST_DuctSystem || bic == BuiltInCategory.OST_PipingSystem)
                return CategoryType.Internal;
            return CategoryType.Model;
        }

        public static bool IsCuttable(BuiltInCategory bic) =>
            bic == BuiltInCategory.OST_Walls || bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_DuctCurves
            || bic == BuiltInCategory.OST_PipeCurves || bic == BuiltInCategory.OST_GenericModel || bic == BuiltInCategory.OST_StructuralColumns
            || bic == BuiltInCategory.OST_StructuralFraming || bic == BuiltInCategory.OST_Columns;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
