/*
 * Declares the shared vocabulary of Parameter Sync: the element groups it handles, how a parameter
 * is identified and stored, whether an operation changes values or only verifies them, user-facing
 * error codes, and what reading a calculated elevation returned. The catalog interface narrows a
 * choice step by step, from element groups to the scope catalog of one group to the parameter
 * options of a chosen scope. A section runner verifies or changes one section definition. A
 * reporter records use, and a store loads and saves tool settings per project key.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.ParameterSync;

/// <summary>The Revit element groups Parameter Sync reads and writes.</summary>
public enum ParameterSyncRevitElementGroup
{
    FabricationDuctwork,
    MechanicalEquipment,
    GenericModel,
    Duct,
    FlexDuct,
    DuctFitting,
    DuctAccessory,
    AirTerminal,
    DuctInsulation,
    Pipe,
    PipeFitting,
    PipeAccessory,
    PipeInsulation
}

public enum ParameterSyncParameterIdentityKind
{
    ConnectorProperty,
    FabricationDimension,
    LevelElevation,
    LevelName,
    AbsoluteElevation,
    BottomElevation,
    BuiltIn,
    Shared,
    Project,
    NamedFallback
}

public enum ParameterSyncParameterStorageKind
{
    Integer,
    Double,
    String,
    ElementId,
    None
}

public enum ParameterSyncOperationKind
{
    Change,
    Verify
}

public enum ParameterSyncUserErrorCode
{
    RuntimeWriteFailed,
    TargetParameterNotWritable,
    TargetParameterMissing,
    IncompatibleValueConversion,
    MissingFamilyType,
    MissingSourceParameter,
    MissingTargetParameter,
    RevitReadFailed,
    NoEligibleElementsInActiveView,
    MissingRevitGroup,
    MissingParameterMapping,
    SourceParameterMissing,
    ParameterSelectionInvalid
}

/// <summary>What reading a calculated elevation gave: no inputs, a blank, or a value.</summary>
public enum CalculatedElevationReadKind
{
    MissingInputs,
    Blank,
    Value
}

public interface IParameterSyncCatalogService
{
    IReadOnlyList<ParameterSyncRevitElementGroupOption> ReadRevitElementGroups();

    ParameterSyncScopeCatalog ReadScopeCatalog(ParameterSyncRevitElementGroup revitGroup);

    IReadOnlyList<ParameterSyncParameterCoverage> ReadParameterOptions(ParameterSyncScopeSelection selection);
}

public interface IParameterSyncSectionRunner
{
    ParameterSyncVerifyOutcome Verify(ParameterSyncSectionDefinition section);

    ParameterSyncChangeOutcome Change(ParameterSyncSectionDefinition section);
}

public interface IParameterSyncTelemetryReporter
{
    /// <summary>
    /// The document and view may be null, so use can be recorded with no document or view open.
    /// </summary>
    void RecordUsed(UIApplication application, Document? document, View? view, ParameterSyncUsedTelemetryData data);
}

public interface IParameterSyncSettingsStore
{
    /// <summary>
    /// Load may return null, so callers need defaults for a project key with no saved settings.
    /// </summary>
    ParameterSyncToolSettings? Load(string projectKey);

    void Save(string projectKey, ParameterSyncToolSettings settings);
}
