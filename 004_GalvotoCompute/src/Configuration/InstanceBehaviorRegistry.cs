/*
 * Builds a fixed, process-wide table of instance behavior definitions, one per (element group,
 * instance name) pair, and answers lookups against it. BuildDefinitions fills one list by calling
 * the per-group Add helpers in a set order, and that list becomes Definitions. Two indexes are
 * then derived from Definitions: one by group and one by (group, instance name). The public
 * lookups read only these indexes. The static initialization order matters because the indexes
 * read Definitions while they are being built. GetSupportedContentTypes adds one special case on
 * top of the table, for gravity pipes.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// All state is held in static readonly members that are built once, when the type is first used,
/// so every lookup is read-only afterwards. If two Add calls share a group and instance name,
/// building _definitionIndex throws, and the type then fails to initialize.
/// </summary>
public static class InstanceBehaviorRegistry
{
    /// <summary>
    /// Registered under GenericModel and also returned by GetDefaultInstanceName for both
    /// MechanicalEquipment and GenericModel. Changing the text changes the key that lookups must
    /// use.
    /// </summary>
    public const string GenericModelInstanceName = "General";
    /// <summary>
    /// The GenericModel entry with this name is registered with the outside-only convention, while
    /// the General entry uses the default convention.
    /// </summary>
    public const string GenericModelWallPenetrationInstanceName = "WallPenetration";

    /// <summary>
    /// This initializer must stay above the _groupIndex and _definitionIndex initializers, because
    /// static initializers run in textual order and both indexes read Definitions. If an index were
    /// moved above it, it would read Definitions while it is still null. The list keeps
    /// registration order: all duct definitions first and pipe insulation last.
    /// </summary>
    public static IReadOnlyList<InstanceBehaviorDefinition> Definitions { get; } = BuildDefinitions();

    /// <summary>
    /// Returns the definitions for the group in the order they were registered, because GroupBy
    /// keeps both the order of groups and the order of items within a group. A group with no
    /// registrations gets an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<InstanceBehaviorDefinition> GetDefinitions(ElementGroup group)
        => _groupIndex.TryGetValue(group, out var definitions) ? definitions : [];

    /// <summary>
    /// The lookup is an exact, case-sensitive match on the (group, instance name) tuple, so
    /// "elbowradius" does not find "ElbowRadius". It returns null when no such pair is registered.
    /// </summary>
    public static InstanceBehaviorDefinition? GetDefinition(ElementGroup group, string instanceName)
        => _definitionIndex.TryGetValue((group, instanceName), out var definition)
            ? definition
            : null;

    /// <summary>
    /// Gives the same answer as checking GetDefinition for non-null, without fetching the
    /// definition.
    /// </summary>
    public static bool IsValidInstance(ElementGroup group, string instanceName)
        => _definitionIndex.ContainsKey((group, instanceName));

    /// <summary>
    /// Only MechanicalEquipment and GenericModel have a default instance; every other group gets
    /// null. The switch does not check whether the returned name is registered under the group.
    /// </summary>
    public static string? GetDefaultInstanceName(ElementGroup group)
        => group switch
        {
            ElementGroup.MechanicalEquipment => GenericModelInstanceName,
            ElementGroup.GenericModel        => GenericModelInstanceName,
            _ => null
        };

    /// <summary>
    /// The result depends on the flow only for pipes. For every other group the flow argument is
    /// ignored.
    /// </summary>
    public static IReadOnlySet<ContentType> GetSupportedContentTypes(ElementGroup group, string instanceName, PipeFlow flow)
    {
        // This check runs before the table lookup and ignores instanceName. So Pipe with any name,
        // even one that is not registered, returns GravityPipe when the flow is Gravity. For
        // example, ("Pipe", Gravity) yields Size and SystemAbbreviation, which drops the Elevation
        // that the registered PipeAll set includes.
        if (group == ElementGroup.Pipe && flow == PipeFlow.Gravity)
            return ContentSets.GravityPipe;

        // If the pair is not registered, this creates a new empty set on each call instead of
        // returning null, so callers can test membership without a null check.
        return GetDefinition(group, instanceName)?.SupportedContentTypes
            ?? ReadOnlySetHelper.Create(new HashSet<ContentType>());
    }

    /// <summary>
    /// The order of the calls below sets the order of Definitions and of each per-group list. It
    /// has no effect on key lookups.
    /// </summary>
    private static IReadOnlyList<InstanceBehaviorDefinition> BuildDefinitions()
    {
        var definitions = new List<InstanceBehaviorDefinition>();

        // Each helper appends to the same list. The fabrication variants reuse the same instance
        // names under their own groups, so the tuple keys stay distinct.
        AddDuctDefinitions(definitions);
        AddFabricationDuctDefinitions(definitions);
        AddFlexDuctDefinitions(definitions);
        AddDuctFittingDefinitions(definitions);
        AddFabricationDuctFittingDefinitions(definitions);
        AddDuctAccessoryDefinitions(definitions);
        AddFabricationDuctAccessoryDefinitions(definitions);
        AddAirTerminalDefinitions(definitions);
        AddMechanicalEquipmentDefinitions(definitions);
        AddGenericModelDefinitions(definitions);
        AddDuctInsulationDefinitions(definitions);
        AddPipeDefinitions(definitions);
        AddPipeFittingDefinitions(definitions);
        AddPipeAccessoryDefinitions(definitions);
        AddPipeInsulationDefinitions(definitions);

        return definitions;
    }

    /// <summary>
    /// The three straight shapes share the same content set, geometry, convention and semantics.
    /// They differ only by instance name.
    /// </summary>
    private static void AddDuctDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        Add(definitions, ElementGroup.Duct, "StraightRectangular", ContentSets.DuctAll, InstanceGeometryBehavior.LinearDuct, InstanceConventionBehavior.RigidDuct, Semantics.AllowsInterior);
        Add(definitions, ElementGroup.Duct, "StraightRound", ContentSets.DuctAll, InstanceGeometryBehavior.LinearDuct, InstanceConventionBehavior.RigidDuct, Semantics.AllowsInterior);
        Add(definitions, ElementGroup.Duct, "StraightOval", ContentSets.DuctAll, InstanceGeometryBehavior.LinearDuct, InstanceConventionBehavior.RigidDuct, Semantics.AllowsInterior);
    }

    /// <summary>
    /// These mirror the plain Duct entries one for one, under the FabricationDuct group.
    /// </summary>
    private static void AddFabricationDuctDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        Add(definitions, ElementGroup.FabricationDuct, "StraightRectangular", ContentSets.DuctAll, InstanceGeometryBehavior.LinearDuct, InstanceConventionBehavior.RigidDuct, Semantics.AllowsInterior);
        Add(definitions, ElementGroup.FabricationDuct, "StraightRound", ContentSets.DuctAll, InstanceGeometryBehavior.LinearDuct, InstanceConventionBehavior.RigidDuct, Semantics.AllowsInterior);
        Add(definitions, ElementGroup.FabricationDuct, "StraightOval", ContentSets.DuctAll, InstanceGeometryBehavior.LinearDuct, InstanceConventionBehavior.RigidDuct, Semantics.AllowsInterior);
    }

    /// <summary>
    /// FlexDuct has a single instance, and it is the only one that uses the FlexPath geometry and
    /// the FlexDuctPath convention. It is registered as NoInterior.
    /// </summary>
    private static void AddFlexDuctDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        Add(definitions, ElementGroup.FlexDuct, "Round", ContentSets.FlexDuctAll, InstanceGeometryBehavior.FlexPath, InstanceConventionBehavior.FlexDuctPath, Semantics.NoInterior);
    }

    /// <summary>
    /// Shares the common fitting list, bound to the DuctFitting group.
    /// </summary>
    private static void AddDuctFittingDefinitions(List<InstanceBehaviorDefinition> definitions)
        => AddDuctFittingDefinitions(definitions, ElementGroup.DuctFitting);

    /// <summary>
    /// Uses the same list as DuctFitting, so both groups always register the same nine instance
    /// names with identical behaviors.
    /// </summary>
    private static void AddFabricationDuctFittingDefinitions(List<InstanceBehaviorDefinition> definitions)
        => AddDuctFittingDefinitions(definitions, ElementGroup.FabricationDuctFitting);

    /// <summary>
    /// Every content set and semantics object is a shared static instance. Both fitting groups
    /// therefore hold references to the same sets rather than copies.
    /// </summary>
    private static void AddDuctFittingDefinitions(List<InstanceBehaviorDefinition> definitions, ElementGroup group)
    {
        Add(definitions, group, "ElbowRadius", ContentSets.DuctFittingRadiusElbow, InstanceGeometryBehavior.DuctFittingElbowRadius, InstanceConventionBehavior.DuctFittingElbowRadius, Semantics.AllowsInterior);
        Add(definitions, group, "ElbowMitered", ContentSets.DuctFittingMiteredElbow, InstanceGeometryBehavior.DuctFittingElbowMitered, InstanceConventionBehavior.DuctFittingElbowMitered, Semantics.AllowsInterior);
        // Tee, Wye and Cross share the multi-port geometry. They are the only fittings registered
        // with section interior lines.
        Add(definitions, group, "Tee", ContentSets.DuctFittingTee, InstanceGeometryBehavior.DuctFittingMultiPortDefault, InstanceConventionBehavior.DuctFittingTee, Semantics.AllowsInteriorWithSectionLines);
        Add(definitions, group, "Wye", ContentSets.DuctFittingWye, InstanceGeometryBehavior.DuctFittingMultiPortDefault, InstanceConventionBehavior.DuctFittingWye, Semantics.AllowsInteriorWithSectionLines);
        Add(definitions, group, "Transition", ContentSets.DuctFittingTransition, InstanceGeometryBehavior.DuctFittingTransition, InstanceConventionBehavior.DuctFittingTransition, Semantics.AllowsInterior);
        Add(definitions, group, "Cap", ContentSets.DuctFittingEndCap, InstanceGeometryBehavior.DuctFittingCapOrUnion, InstanceConventionBehavior.DuctFittingEndCap, Semantics.AllowsInterior);
        Add(definitions, group, "Cross", ContentSets.DuctFittingCross, InstanceGeometryBehavior.DuctFittingMultiPortDefault, InstanceConventionBehavior.DuctFittingCross, Semantics.AllowsInteriorWithSectionLines);
        // Tap is the only fitting that pairs its own geometry with the fitting world-fallback
        // convention rather than a convention of its own.
        Add(definitions, group, "Tap", ContentSets.DuctFittingTap, InstanceGeometryBehavior.DuctFittingTap, InstanceConventionBehavior.DuctFittingWorldFallback, Semantics.AllowsInterior);
        // Union shares the cap-or-union geometry with Cap. Unlike Cap, it is exempt from tag
        // ownership.
        Add(definitions, group, "Union", ContentSets.DuctFittingUnion, InstanceGeometryBehavior.DuctFittingCapOrUnion, InstanceConventionBehavior.DuctFittingUnion, Semantics.AllowsInteriorExemptFromOwnership);
    }

    private static void AddDuctAccessoryDefinitions(List<InstanceBehaviorDefinition> definitions)
        => AddDuctAccessoryDefinitions(definitions, ElementGroup.DuctAccessory);

    private static void AddFabricationDuctAccessoryDefinitions(List<InstanceBehaviorDefinition> definitions)
        => AddDuctAccessoryDefinitions(definitions, ElementGroup.FabricationDuctAccessory);

    /// <summary>
    /// The same four accessories are registered for DuctAccessory and FabricationDuctAccessory, all
    /// with point-like solid geometry and interior placement allowed.
    /// </summary>
    private static void AddDuctAccessoryDefinitions(List<InstanceBehaviorDefinition> definitions, ElementGroup group)
    {
        Add(definitions, group, "Damper", ContentSets.Damper, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.DamperSides, Semantics.AllowsInterior);
        Add(definitions, group, "Silencer", ContentSets.IdentifierAndModelType, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.DuctAccessoryDefault, Semantics.AllowsInterior);
        Add(definitions, group, "AccessDoor", ContentSets.AccessDoor, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.DuctAccessoryDefault, Semantics.AllowsInterior);
        // Only this entry builds its content set inline. Each of the two group registrations
        // therefore gets its own set of Size and Identifier, not a shared one.
        Add(definitions, group, "FlexConnector", ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.Size, ContentType.Identifier }), InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.FlexConnectorPath, Semantics.AllowsInterior);
    }

    private static void AddAirTerminalDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        // Every air terminal is NoInteriorExemptFromOwnership: it takes no interior placement and
        // is exempt from tag ownership.
        Add(definitions, ElementGroup.AirTerminal, "Diffuser", ContentSets.AirTerminalAll, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.AirTerminalDefault, Semantics.NoInteriorExemptFromOwnership);
        Add(definitions, ElementGroup.AirTerminal, "LinearSlotDiffuser", ContentSets.AirTerminalAll, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.AirTerminalDefault, Semantics.NoInteriorExemptFromOwnership);
        Add(definitions, ElementGroup.AirTerminal, "Grille", ContentSets.AirTerminalAll, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.AirTerminalDefault, Semantics.NoInteriorExemptFromOwnership);
    }

    /// <summary>
    /// Registers one entry per value of the MechanicalEquipmentInstance enum, using the value's
    /// ToString text as the instance name. Adding an enum member therefore registers a new instance
    /// automatically, without any edit here.
    /// </summary>
    private static void AddMechanicalEquipmentDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        foreach (var instance in Enum.GetValues<MechanicalEquipmentInstance>())
        {
            // WallPenetration is limited to the outside-only convention. All other members use the
            // default convention.
            var conventionBehavior = instance is MechanicalEquipmentInstance.WallPenetration
                ? InstanceConventionBehavior.MechanicalEquipmentOutsideOnly
                : InstanceConventionBehavior.MechanicalEquipmentDefault;
            // Unclassified stays registered but with an empty content set. It counts as a valid
            // instance that offers nothing to annotate.
            var supportedContentTypes = instance == MechanicalEquipmentInstance.Unclassified
                ? ContentSets.MechanicalEquipmentUnsupported
                : ContentSets.MechanicalEquipmentAll;

            // Every mechanical equipment instance shares point-like geometry and interior
            // placement. Only the convention and the content set vary, as decided above.
            Add(definitions, ElementGroup.MechanicalEquipment, instance.ToString(), supportedContentTypes, InstanceGeometryBehavior.SolidPointLike, conventionBehavior, Semantics.AllowsInterior);
        }
    }

    /// <summary>
    /// GenericModel has exactly two hand-written instances, named by the public constants so that
    /// callers and GetDefaultInstanceName use the same strings.
    /// </summary>
    private static void AddGenericModelDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        // Reuses the mechanical equipment content set and default convention, so General behaves
        // like a mechanical equipment entry for content and convention.
        Add(definitions, ElementGroup.GenericModel, GenericModelInstanceName, ContentSets.MechanicalEquipmentAll, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.MechanicalEquipmentDefault, Semantics.AllowsInterior);
        // Differs from General only in the convention, which is outside-only.
        Add(definitions, ElementGroup.GenericModel, GenericModelWallPenetrationInstanceName, ContentSets.MechanicalEquipmentAll, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.MechanicalEquipmentOutsideOnly, Semantics.AllowsInterior);
    }

    private static void AddDuctInsulationDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        // Insulation entries use the Default geometry with the world-fallback convention, and
        // offer insulation thickness only.
        Add(definitions, ElementGroup.DuctInsulation, "DuctInsulation", ContentSets.Insulation, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
    }

    private static void AddPipeDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        // The single Pipe entry lists PipeAll. GetSupportedContentTypes still bypasses it for
        // gravity flow.
        Add(definitions, ElementGroup.Pipe, "Pipe", ContentSets.PipeAll, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
    }

    private static void AddPipeFittingDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        // Elbow is the only pipe fitting with its own set, which adds Angle. The other six pipe
        // fittings share the multi-arm set.
        Add(definitions, ElementGroup.PipeFitting, "Elbow", ContentSets.PipeElbow, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
        Add(definitions, ElementGroup.PipeFitting, "Tee", ContentSets.PipeFittingMultiArm, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
        Add(definitions, ElementGroup.PipeFitting, "Wye", ContentSets.PipeFittingMultiArm, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
        Add(definitions, ElementGroup.PipeFitting, "Transition", ContentSets.PipeFittingMultiArm, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
        Add(definitions, ElementGroup.PipeFitting, "Cap", ContentSets.PipeFittingMultiArm, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
        Add(definitions, ElementGroup.PipeFitting, "Cross", ContentSets.PipeFittingMultiArm, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
        Add(definitions, ElementGroup.PipeFitting, "Coupling", ContentSets.PipeFittingMultiArm, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
    }

    private static void AddPipeAccessoryDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        // Valve has point-like solid geometry like the duct accessories, but it is registered as
        // NoInterior.
        Add(definitions, ElementGroup.PipeAccessory, "Valve", ContentSets.PipeAccessoryValve, InstanceGeometryBehavior.SolidPointLike, InstanceConventionBehavior.PipeAccessoryValve, Semantics.NoInterior);
    }

    private static void AddPipeInsulationDefinitions(List<InstanceBehaviorDefinition> definitions)
    {
        Add(definitions, ElementGroup.PipeInsulation, "PipeInsulation", ContentSets.Insulation, InstanceGeometryBehavior.Default, InstanceConventionBehavior.WorldFallback, Semantics.NoInterior);
    }

    /// <summary>
    /// Built after Definitions by textual order. Each list is materialized with ToList, so later
    /// reads do not re-run the grouping.
    /// </summary>
    private static readonly IReadOnlyDictionary<ElementGroup, IReadOnlyList<InstanceBehaviorDefinition>> _groupIndex =
        Definitions.GroupBy(definition => definition.Group)
                   .ToDictionary(group => group.Key, group => (IReadOnlyList<InstanceBehaviorDefinition>)group.ToList());

    /// <summary>
    /// ToDictionary throws on a duplicate key. Any repeated (group, instance name) pair among the
    /// Add calls would therefore stop the whole type from initializing.
    /// </summary>
    private static readonly IReadOnlyDictionary<(ElementGroup Group, string InstanceName), InstanceBehaviorDefinition>
        _definitionIndex = Definitions.ToDictionary(definition => (definition.Group, definition.InstanceName));

    /// <summary>
    /// Only appends. Duplicate detection happens later, when _definitionIndex is built.
    /// </summary>
    private static void Add(
        List<InstanceBehaviorDefinition> definitions,
        ElementGroup group,
        string instanceName,
        IReadOnlySet<ContentType> supportedContentTypes,
        InstanceGeometryBehavior geometryBehavior,
        InstanceConventionBehavior conventionBehavior,
        ElementPlacementSemantics placementSemantics)
    {
        definitions.Add(new InstanceBehaviorDefinition(
            group,
            instanceName,
            supportedContentTypes,
            geometryBehavior,
            conventionBehavior,
            placementSemantics));
    }

    /// <summary>
    /// Shared placement-semantics instances. Each definition holds a reference to one of these
    /// objects rather than its own copy.
    /// </summary>
    private static class Semantics
    {
        public static readonly ElementPlacementSemantics AllowsInterior = new(AllowsOwnInteriorPlacement: true, HasInteriorCollisionFeatures: true);
        /// <summary>
        /// The same two flags as AllowsInterior, plus section interior lines, which are set through
        /// an object initializer.
        /// </summary>
        public static readonly ElementPlacementSemantics AllowsInteriorWithSectionLines = new(AllowsOwnInteriorPlacement: true, HasInteriorCollisionFeatures: true)
        {
            HasSectionInteriorLines = true
        };
        /// <summary>
        /// Both constructor flags are false: no own-interior placement and no interior collision
        /// features.
        /// </summary>
        public static readonly ElementPlacementSemantics NoInterior = new(false, false);
        /// <summary>
        /// NoInterior plus the tag-ownership exemption. It is used by every air terminal.
        /// </summary>
        public static readonly ElementPlacementSemantics NoInteriorExemptFromOwnership = new(false, false)
        {
            IsExemptFromTagOwnership = true
        };
        /// <summary>
        /// AllowsInterior plus the tag-ownership exemption. It is used only by duct and fabrication
        /// duct unions.
        /// </summary>
        public static readonly ElementPlacementSemantics AllowsInteriorExemptFromOwnership = new(true, true)
        {
            IsExemptFromTagOwnership = true
        };
    }

    /// <summary>
    /// Shared content-type sets, each wrapped by ReadOnlySetHelper.Create. The same instance can be
    /// referenced by several definitions and by several groups.
    /// </summary>
    private static class ContentSets
    {
        /// <summary>
        /// Shared by every straight rigid duct shape in both the Duct and FabricationDuct groups.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> DuctAll = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Elevation,
            ContentType.InsulationThickness,
            ContentType.Length,
            ContentType.LiningThickness,
            ContentType.Number,
            ContentType.Size,
            ContentType.SystemAbbreviation
        });

        public static readonly IReadOnlySet<ContentType> FlexDuctAll = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Length,
            ContentType.Size,
            ContentType.SystemAbbreviation
        });

        /// <summary>
        /// The radius elbow alone lists BendRadius and the top and bottom extensions. The mitered
        /// elbow lists Throat instead.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> DuctFittingRadiusElbow = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Number,
            ContentType.Angle,
            ContentType.BendRadius,
            ContentType.TopExtension,
            ContentType.BottomExtension
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingMiteredElbow = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Number,
            ContentType.Angle,
            ContentType.Throat
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingUnsupported = ReadOnlySetHelper.Create(new HashSet<ContentType>());

        /// <summary>
        /// Wye, Union, Tee and EndCap hold equal contents but are separate set instances, so
        /// editing one does not change the others.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> DuctFittingWye = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier,
            ContentType.Number
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingUnion = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier,
            ContentType.Number
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingTee = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier,
            ContentType.Number
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingCross = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.ShoulderLength,
            ContentType.Identifier,
            ContentType.Number
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingTap = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Length,
            ContentType.Identifier,
            ContentType.Number
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingEndCap = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier,
            ContentType.Number
        });

        public static readonly IReadOnlySet<ContentType> DuctFittingTransition = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Length,
            ContentType.Number,
            ContentType.TransitionType
        });

        public static readonly IReadOnlySet<ContentType> Damper = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.DamperPosition,
            ContentType.FireRating,
            ContentType.Identifier,
            ContentType.ModelType
        });

        public static readonly IReadOnlySet<ContentType> IdentifierAndModelType = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier,
            ContentType.ModelType
        });

        public static readonly IReadOnlySet<ContentType> AccessDoor = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.AccessDoorIndicator,
            ContentType.Identifier
        });

        /// <summary>
        /// Shared by all three air terminal instances.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> AirTerminalAll = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.SystemName,
            ContentType.AirTerminalType,
            ContentType.Airflow
        });

        public static readonly IReadOnlySet<ContentType> MechanicalEquipmentAll = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier,
            ContentType.ModelType
        });

        /// <summary>
        /// Used only for the Unclassified equipment instance, which is valid yet offers no content
        /// types.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> MechanicalEquipmentUnsupported = ReadOnlySetHelper.Create(new HashSet<ContentType>());

        public static readonly IReadOnlySet<ContentType> Insulation = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.InsulationThickness
        });

        public static readonly IReadOnlySet<ContentType> PipeAll = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Elevation,
            ContentType.Size,
            ContentType.SystemAbbreviation
        });

        /// <summary>
        /// Returned only by the gravity shortcut in GetSupportedContentTypes. It is never attached
        /// to a registered definition.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> GravityPipe = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Size,
            ContentType.SystemAbbreviation
        });

        /// <summary>
        /// Equal to PipeFittingMultiArm plus Angle.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> PipeElbow = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Angle,
            ContentType.ConnectionSizes,
            ContentType.Elevation,
            ContentType.SystemAbbreviation
        });

        /// <summary>
        /// Shared by six pipe fittings, from Tee through Coupling.
        /// </summary>
        public static readonly IReadOnlySet<ContentType> PipeFittingMultiArm = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.ConnectionSizes,
            ContentType.Elevation,
            ContentType.SystemAbbreviation
        });

        public static readonly IReadOnlySet<ContentType> PipeAccessoryValve = ReadOnlySetHelper.Create(new HashSet<ContentType>
        {
            ContentType.Identifier
        });
    }
}
