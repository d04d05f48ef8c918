/*
 * Lists, reads, compares and writes the parameter values that a sync between Revit element
 * parameters works with. Elements of one group are collected from the active view and bucketed by
 * a projected secondary type name. For each element, the syncable options come from four sources:
 * instance parameters keyed by a stable key, numbered fabrication connector names, calculated
 * level and elevation values, and fabrication dimensions. TryReadBoundValue and TryWriteBoundValue
 * route on the identity kind, in the same way. Each value read becomes a snapshot that holds
 * canonical text and a number in project units, and AreEqual compares two snapshots with
 * tolerances before anything is written back.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Fabrication;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ParameterSync;

internal static partial class ParameterSyncRuntimeHelpers
{
	/// <summary>
	/// Differences up to this size count as equal at any magnitude. This covers values near zero,
	/// where the relative test alone would almost never pass.
	/// </summary>
	private const double NumericComparisonAbsoluteTolerance = 1E-09;

	/// <summary>
	/// Scaled by the larger magnitude of the two values. Example: 1e6 and 1e6 + 5e-7 differ by
	/// 5e-7, which is above the absolute limit but within 1e6 × 1e-12 = 1e-6, so the two are equal.
	/// </summary>
	private const double NumericComparisonRelativeTolerance = 1E-12;

	/// <summary>
	/// A lazy iterator that yields read-only calculated options. Level elevation and level name
	/// need a level built-in parameter that holds a value. Absolute elevation also needs an
	/// elevation-from-level parameter. Bottom elevation needs group support, elevation-from-level,
	/// and a height parameter found on the instance or on its type.
	/// </summary>
	public static IEnumerable<ParameterSyncParameterOption> ReadCalculatedValueOptions(Element element, ParameterSyncRevitElementGroup revitGroup)
	{
		Parameter primaryLevel = FindPrimaryLevelParameter(element);
		if (primaryLevel != null)
		{
			ParameterSyncParameterIdentity baseId = BuildIdentity(primaryLevel);
			// When the definition is null, this falls back to the name BuildIdentity stored, which
			// ReadDefinitionName sets to "<unnamed>".
			string levelParameterName = primaryLevel.Definition?.Name ?? baseId.DefinitionName;
			ParameterSyncParameterIdentity elevationId = ParameterSyncCalculatedIdentities.BuildLevelElevationIdentity(baseId, levelParameterName);
			yield return new ParameterSyncParameterOption(elevationId, elevationId.DefinitionName, elevationId.DefinitionName, IsShared: false, IsWritable: false, "Elevation of the referenced Level");
			ParameterSyncParameterIdentity nameId = ParameterSyncCalculatedIdentities.BuildLevelNameIdentity(baseId, levelParameterName);
			yield return new ParameterSyncParameterOption(nameId, nameId.DefinitionName, nameId.DefinitionName, IsShared: false, IsWritable: false, "Name of the referenced Level");
		}
		// Found once here and reused by both of the checks that follow.
		bool hasElevationFromLevel = FindElevationFromLevelParameter(element) != null;
		if (primaryLevel != null && hasElevationFromLevel)
		{
			yield return new ParameterSyncParameterOption(ParameterSyncCalculatedIdentities.BuildAbsoluteElevationIdentity(), "Absolute Elevation", "Absolute Elevation (Level elev + Elev from Level)", IsShared: false, IsWritable: false, "Level elev + Elev from Level");
		}
		// This gate uses the selected group. When the value is read later, TryReadBoundValue
		// checks the element's category instead.
		if (ParameterSyncCalculatedIdentities.SupportsBottomElevation(revitGroup) && hasElevationFromLevel && FindHeightParameter(element) != null)
		{
			yield return new ParameterSyncParameterOption(ParameterSyncCalculatedIdentities.BuildBottomElevationIdentity(), "Bottom Elevation from Level", "Bottom Elevation from Level (Elev from Level − Height/2 (rounded integer, center origin))", IsShared: false, IsWritable: false, "Elev from Level − Height/2 (rounded integer, center origin)");
		}
	}

	/// <summary>
	/// Returns null only when no matching base level parameter exists, so TryReadBoundValue reports
	/// the option as absent. A blank length snapshot means the parameter exists but names no level,
	/// or the read failed.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadLevelElevationValueSnapshot(Document document, Element element, ParameterSyncParameterIdentity identity, ParameterSyncParameterLookup lookup = null)
	{
		Parameter parameter = FindBaseLevelParameter(element, identity, lookup);
		if (parameter == null)
		{
			return null;
		}
		// Resolved up front so that every blank snapshot below still carries the project length
		// unit.
		string projectLengthUnitTypeId = ResolveProjectLengthUnitTypeId(document);
		ElementId value;
		try
		{
			value = parameter.AsElementId();
		}
		catch
		{
			return BuildBlankLengthSnapshot(projectLengthUnitTypeId);
		}
		// InvalidElementId means no level is assigned to this parameter.
		if (value == ElementId.InvalidElementId)
		{
			return BuildBlankLengthSnapshot(projectLengthUnitTypeId);
		}
		if (!(document.GetElement(value) is Level level))
		{
			return BuildBlankLengthSnapshot(projectLengthUnitTypeId);
		}
		try
		{
			// Level.Elevation is in internal units. It is converted to the project length unit,
			// and the internal value is kept as well.
			return BuildLengthSnapshotFromInternal(document, level.Elevation);
		}
		catch
		{
			return BuildBlankLengthSnapshot(projectLengthUnitTypeId);
		}
	}

	/// <summary>
	/// Same null-versus-blank rule as the elevation reader. A level that cannot be resolved yields
	/// a blank string snapshot, built from null.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadLevelNameValueSnapshot(Document document, Element element, ParameterSyncParameterIdentity identity, ParameterSyncParameterLookup lookup = null)
	{
		Parameter levelParameter = FindBaseLevelParameter(element, identity, lookup);
		if (levelParameter == null)
		{
			return null;
		}
		if (!TryResolveLevel(document, levelParameter, out Level level) || level == null)
		{
			return BuildStringSnapshot(null);
		}
		// Goes through the string snapshot, so a numeric level name such as " 02 " gets the
		// canonical text "2".
		return BuildStringSnapshot(level.Name);
	}

	/// <summary>
	/// Returns null when the level or offset parameter is absent (missingInputs). Returns a blank
	/// snapshot when both are present but cannot be read. The two inputs are combined in internal
	/// units and converted only once, at the end.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadAbsoluteElevationValueSnapshot(Document document, Element element)
	{
		if (!TryReadLevelAndOffsetInternal(document, element, out double levelElevationInternal, out double offsetInternal, out var missingInputs))
		{
			if (!missingInputs)
			{
				return BuildBlankLengthSnapshot(ResolveProjectLengthUnitTypeId(document));
			}
			return null;
		}
		double internalValue = ParameterSyncCalculatedIdentities.AbsoluteElevationInternal(levelElevationInternal, offsetInternal);
		return BuildLengthSnapshotFromInternal(document, internalValue);
	}

	/// <summary>
	/// Returns null when either input parameter is absent. Returns a blank integer snapshot when
	/// either cannot be read as a double. Otherwise the internal result is converted to project
	/// length, rounded to an integer, and stored with the unit's display label.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadBottomElevationValueSnapshot(Document document, Element element)
	{
		Parameter elevationFromLevelParameter = FindElevationFromLevelParameter(element);
		Parameter heightParameter = FindHeightParameter(element);
		if (elevationFromLevelParameter == null || heightParameter == null)
		{
			return null;
		}
		string projectLengthUnitTypeId = ResolveProjectLengthUnitTypeId(document);
		// The data type is always Length, whatever spec the height or elevation parameter itself
		// uses.
		string dataTypeId = SpecTypeId.Length.TypeId;
		if (!TryReadDoubleInternal(elevationFromLevelParameter, out var elevationFromLevelInternal) || !TryReadDoubleInternal(heightParameter, out var heightInternal))
		{
			return ParameterSyncCalculatedIdentities.BuildBlankBottomElevationIntegerSnapshot(dataTypeId, projectLengthUnitTypeId);
		}
		double internalValue = ParameterSyncCalculatedIdentities.BottomElevationFromLevelInternal(elevationFromLevelInternal, heightInternal);
		// Conversion happens before rounding, so the integer is in project units. For example,
		// with millimetres as the project unit, 3.0 internal feet becomes 914.4 before rounding.
		double snappedExpr = ConvertInternalValueToProjectValue(internalValue, projectLengthUnitTypeId);
		int roundedBottomElevation = ParameterSyncCalculatedIdentities.RoundProjectLengthToInteger(snappedExpr);
		return ParameterSyncCalculatedIdentities.BuildBottomElevationIntegerSnapshot(roundedBottomElevation, dataTypeId, projectLengthUnitTypeId, TryGetUnitDisplayLabel(projectLengthUnitTypeId));
	}

	/// <summary>
	/// Returns the trimmed display label for a unit id. It returns null for a blank id, a blank
	/// label, or any exception from the label lookup.
	/// </summary>
	private static string TryGetUnitDisplayLabel(string unitTypeId)
	{
		if (string.IsNullOrWhiteSpace(unitTypeId))
		{
			return null;
		}
		try
		{
			string label = LabelUtils.GetLabelForUnit(new ForgeTypeId(unitTypeId));
			if (string.IsNullOrWhiteSpace(label))
			{
				return null;
			}
			return label.Trim();
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Only parameters with ElementId storage and an InternalDefinition carrying a real
	/// BuiltInParameter can qualify. Shared and project parameters fail the pattern match and
	/// return false.
	/// </summary>
	private static bool IsKnownLevelBuiltInParameter(Parameter parameter)
	{
		if (parameter.StorageType != StorageType.ElementId)
		{
			return false;
		}
		if (!(parameter.Definition is InternalDefinition { BuiltInParameter: var builtInParameter }))
		{
			return false;
		}
		if (builtInParameter == BuiltInParameter.INVALID)
		{
			return false;
		}
		return IsKnownLevelBuiltIn(builtInParameter);
	}

	private static bool IsKnownLevelBuiltIn(BuiltInParameter builtIn)
	{
		long value = (long)builtIn;
		// Compares the enum's numeric value against three single values and one inclusive run of
		// three consecutive values.
		return value == -1002062L || value == -1001952L || value == -1001365L || (value >= -1001352L && value <= -1001350L);
	}

	/// <summary>
	/// The element's first level built-in parameter (reference, start or schedule level) that holds
	/// a value; null when it has none.
	/// </summary>
	private static Parameter FindPrimaryLevelParameter(Element element)
	{
		// Parameters are scanned in the element's own enumeration order, so when several level
		// parameters qualify, that order decides. Parameters without a value are skipped, so a
		// later one that holds a value can win.
		return element.Parameters.Cast<Parameter>().FirstOrDefault((Parameter parameter) => parameter != null && IsKnownLevelBuiltInParameter(parameter) && parameter.HasValue);
	}

	/// <summary>
	/// Finds the level parameter a calculated identity was built from, using the base stable key
	/// that identity carries. Unlike FindPrimaryLevelParameter, this does not require HasValue. An
	/// unset level therefore gives a blank snapshot rather than null.
	/// </summary>
	private static Parameter FindBaseLevelParameter(Element element, ParameterSyncParameterIdentity identity, ParameterSyncParameterLookup lookup)
	{
		string baseStableKey = ParameterSyncCalculatedIdentities.TryGetBaseLevelStableKey(identity);
		if (baseStableKey == null)
		{
			return null;
		}
		if (lookup != null)
		{
			// The lookup result is still checked, so a stable key that resolves to a parameter
			// which is not a level parameter is rejected.
			Parameter parameter = lookup.FindFirst(element, baseStableKey);
			if (parameter == null || !IsKnownLevelBuiltInParameter(parameter))
			{
				return null;
			}
			return parameter;
		}
		// Without a lookup, every parameter is scanned and its stable key is rebuilt, which costs
		// one ClassifyParameter call per parameter.
		return element.Parameters.Cast<Parameter>().FirstOrDefault((Parameter parameter) => parameter != null && IsKnownLevelBuiltInParameter(parameter) && string.Equals(BuildStableKey(parameter), baseStableKey, StringComparison.Ordinal));
	}

	private static Parameter FindElevationFromLevelParameter(Element element)
	{
		try
		{
			// The built-in is addressed by its numeric value. get_Parameter is wrapped because it
			// can throw; a missing or non-double result falls through to the name search.
			Parameter parameter = element.get_Parameter((BuiltInParameter)(-1001360L));
			if (parameter != null && parameter.StorageType == StorageType.Double)
			{
				return parameter;
			}
		}
		catch
		{
		}
		// Name fallback for elements that do not expose the built-in as a double.
		return FindDoubleParameterByNames(element, new string[2] { "Elevation from Level", "Offset from Level" });
	}

	/// <summary>
	/// Only elements in the mechanical equipment or generic model categories qualify. A null
	/// category or any exception gives false.
	/// </summary>
	private static bool ElementSupportsBottomElevation(Element element)
	{
		try
		{
			Category category = element.Category;
			if (category == null)
			{
				return false;
			}
			// The category id value is cast straight to BuiltInCategory. An id that is not built
			// in cannot match either of the two values compared below.
			BuiltInCategory builtInCategory = (BuiltInCategory)category.Id.GetIdValue();
			return builtInCategory == BuiltInCategory.OST_MechanicalEquipment || builtInCategory == BuiltInCategory.OST_GenericModel;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Searches the instance first and then its element type. A failure while fetching the type
	/// returns null instead of throwing.
	/// </summary>
	private static Parameter FindHeightParameter(Element element)
	{
		Parameter parameter = FindHeightParameterOnElement(element);
		if (parameter != null)
		{
			return parameter;
		}
		Element elementType;
		try
		{
			elementType = element.Document.GetElement(element.GetTypeId());
		}
		catch
		{
			return null;
		}
		if (elementType != null)
		{
			// A null type element, for example from an invalid type id, leaves the result null.
			return FindHeightParameterOnElement(elementType);
		}
		return null;
	}

	/// <summary>
	/// Fixed precedence: the names before the built-in, then the built-in height, then the names
	/// after it. The first double parameter found wins.
	/// </summary>
	private static Parameter FindHeightParameterOnElement(Element element)
	{
		Parameter parameter = FindDoubleParameterByNames(element, ParameterSyncCalculatedIdentities.HeightNamesBeforeBuiltIn);
		if (parameter != null)
		{
			return parameter;
		}
		try
		{
			Parameter builtInHeight = element.get_Parameter((BuiltInParameter)(-1001300L));
			if (IsUsableDoubleParameter(builtInHeight))
			{
				return builtInHeight;
			}
		}
		catch
		{
		}
		return FindDoubleParameterByNames(element, ParameterSyncCalculatedIdentities.HeightNamesAfterBuiltIn);
	}

	private static bool IsUsableDoubleParameter(Parameter parameter)
	{
		return parameter != null && parameter.StorageType == StorageType.Double;
	}

	/// <summary>
	/// Runs two passes. First, an exact LookupParameter for each name in list order. Second, a
	/// case-insensitive scan of all parameters, which returns the first parameter in the element's
	/// order whose name matches any entry, so list order does not decide in that pass.
	/// </summary>
	private static Parameter FindDoubleParameterByNames(Element element, IReadOnlyList<string> names)
	{
		foreach (string name in names)
		{
			Parameter parameter;
			try
			{
				parameter = element.LookupParameter(name);
			}
			catch
			{
				// A name whose lookup throws is skipped, and the remaining names are still tried.
				continue;
			}
			if (IsUsableDoubleParameter(parameter))
			{
				return parameter;
			}
		}
		try
		{
			foreach (Parameter candidate in element.Parameters)
			{
				if (!IsUsableDoubleParameter(candidate))
				{
					continue;
				}
				string candidateName = candidate.Definition?.Name;
				if (candidateName == null)
				{
					continue;
				}
				foreach (string name in names)
				{
					if (candidateName.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						return candidate;
					}
				}
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Returns true only when the parameter's ElementId resolves to a Level in the document. An
	/// invalid id, any other element type, or an exception gives false, with level null.
	/// </summary>
	private static bool TryResolveLevel(Document document, Parameter levelParameter, out Level level)
	{
		level = null;
		try
		{
			ElementId value = levelParameter.AsElementId();
			if (value == ElementId.InvalidElementId)
			{
				return false;
			}
			level = document.GetElement(value) as Level;
			return level != null;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Sets missingInputs only when a parameter is absent. Every other failure returns false with
	/// missingInputs false, so the caller returns a blank snapshot. Both outputs stay 0.0 whenever
	/// this returns false.
	/// </summary>
	private static bool TryReadLevelAndOffsetInternal(Document document, Element element, out double levelElevationInternal, out double offsetInternal, out bool missingInputs)
	{
		levelElevationInternal = 0.0;
		offsetInternal = 0.0;
		missingInputs = false;
		Parameter levelParameter = FindPrimaryLevelParameter(element);
		Parameter parameter = FindElevationFromLevelParameter(element);
		if (levelParameter == null || parameter == null)
		{
			missingInputs = true;
			return false;
		}
		if (!TryResolveLevel(document, levelParameter, out Level level) || level == null)
		{
			return false;
		}
		if (!TryReadDoubleInternal(parameter, out offsetInternal))
		{
			return false;
		}
		try
		{
			// Read last, inside its own try, because Elevation can throw after the level has been
			// resolved.
			levelElevationInternal = level.Elevation;
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Reads the raw AsDouble value in internal units, with no unit conversion. A non-double
	/// parameter or an exception gives false and 0.0.
	/// </summary>
	private static bool TryReadDoubleInternal(Parameter parameter, out double value)
	{
		value = 0.0;
		try
		{
			if (parameter.StorageType != StorageType.Double)
			{
				return false;
			}
			value = parameter.AsDouble();
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Keeps both the internal value and the project-unit value. The canonical text comes from the
	/// project value, so text comparisons depend on the project's length unit.
	/// </summary>
	private static ParameterSyncParameterValueSnapshot BuildLengthSnapshotFromInternal(Document document, double internalValue)
	{
		string projectLengthUnitTypeId = ResolveProjectLengthUnitTypeId(document);
		double projectValue = ConvertInternalValueToProjectValue(internalValue, projectLengthUnitTypeId);
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.Double, NormalizeDouble(projectValue), IsBlank: false, null, null, internalValue, null, SpecTypeId.Length.TypeId, projectValue, projectLengthUnitTypeId);
	}

	/// <summary>
	/// Returns null when the units cannot be read or the id is blank.
	/// ConvertInternalValueToProjectValue then leaves values in internal units.
	/// </summary>
	private static string ResolveProjectLengthUnitTypeId(Document document)
	{
		try
		{
			ForgeTypeId forgeTypeId = document.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
			if (string.IsNullOrWhiteSpace(forgeTypeId.TypeId))
			{
				return null;
			}
			return forgeTypeId.TypeId;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Empty canonical text and no numbers. AreEqual treats any two blank snapshots as equal.
	/// </summary>
	private static ParameterSyncParameterValueSnapshot BuildBlankLengthSnapshot(string lengthUnitTypeId)
	{
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.Double, string.Empty, IsBlank: true, null, null, null, null, SpecTypeId.Length.TypeId, null, lengthUnitTypeId);
	}

	/// <summary>
	/// Yields one read-only option per connector, numbered from 1 up to the set's Size.
	/// Non-fabrication elements yield nothing. The numbers line up with ReadNumberedConnectors,
	/// which orders connectors by Id.
	/// </summary>
	public static IEnumerable<ParameterSyncParameterOption> ReadConnectorPropertyOptions(Element element)
	{
		if (!(element is FabricationPart part))
		{
			yield break;
		}
		ConnectorSet connectorSet = ReadConnectorSet(part);
		int connectorCount = connectorSet?.Size ?? 0;
		for (int connectorNumber = 1; connectorNumber <= connectorCount; connectorNumber++)
		{
			ParameterSyncParameterIdentity connectorId = ParameterSyncConnectorIdentities.BuildValueIdentity(connectorNumber);
			yield return new ParameterSyncParameterOption(connectorId, connectorId.DefinitionName, connectorId.DefinitionName, IsShared: false, IsWritable: false, null);
		}
	}

	/// <summary>
	/// The number parsed from the identity is 1-based. For example, 2 selects the second connector
	/// in ascending Id order. Numbers above the connector count return null.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadConnectorPropertyValueSnapshot(Document document, Element element, ParameterSyncParameterIdentity identity)
	{
		if (!(element is FabricationPart part) || !ParameterSyncConnectorIdentities.TryParseValueIdentity(identity, out var connectorNumber))
		{
			return null;
		}
		IReadOnlyList<Connector> connectors = ReadNumberedConnectors(part);
		if (connectorNumber > connectors.Count)
		{
			return null;
		}
		string connectorValue = FormatFabricationConnectorValue(document, connectors[connectorNumber - 1]);
		// Null here only when formatting threw. An empty name still produces a blank string
		// snapshot.
		if (connectorValue == null)
		{
			return null;
		}
		return BuildStringSnapshot(connectorValue);
	}

	/// <summary>
	/// Returns an empty string for invalid connector info, a missing configuration or a missing
	/// name. Returns null only on an exception, which separates "no name" from "read failed".
	/// </summary>
	private static string FormatFabricationConnectorValue(Document document, Connector connector)
	{
		try
		{
			FabricationConnectorInfo fabricationConnectorInfo = connector.GetFabricationConnectorInfo();
			if (fabricationConnectorInfo == null || !fabricationConnectorInfo.IsValid())
			{
				return string.Empty;
			}
			FabricationConfiguration fabricationConfiguration = FabricationConfiguration.GetFabricationConfiguration(document);
			return fabricationConfiguration?.GetFabricationConnectorName(fabricationConnectorInfo.BodyConnectorId) ?? string.Empty;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Sorting by Id gives a numbering that does not depend on the set's iteration order. Any
	/// exception gives an empty list.
	/// </summary>
	private static IReadOnlyList<Connector> ReadNumberedConnectors(FabricationPart part)
	{
		ConnectorSet connectorSet = ReadConnectorSet(part);
		if (connectorSet == null)
		{
			return Array.Empty<Connector>();
		}
		try
		{
			return (from connector in connectorSet.Cast<Connector>()
				orderby connector.Id
				select connector).ToArray();
		}
		catch
		{
			return Array.Empty<Connector>();
		}
	}

	private static ConnectorSet ReadConnectorSet(FabricationPart part)
	{
		try
		{
			return part.ConnectorManager?.Connectors;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// One-to-one map onto the compute-side group enum. An unmapped value throws
	/// ArgumentOutOfRangeException.
	/// </summary>
	public static ElementGroup ToElementGroup(ParameterSyncRevitElementGroup group)
	{
		return group switch
		{
			ParameterSyncRevitElementGroup.Duct => ElementGroup.Duct, 
			ParameterSyncRevitElementGroup.FabricationDuctwork => ElementGroup.FabricationDuct, 
			ParameterSyncRevitElementGroup.FlexDuct => ElementGroup.FlexDuct, 
			ParameterSyncRevitElementGroup.DuctFitting => ElementGroup.DuctFitting, 
			ParameterSyncRevitElementGroup.DuctAccessory => ElementGroup.DuctAccessory, 
			ParameterSyncRevitElementGroup.AirTerminal => ElementGroup.AirTerminal, 
			ParameterSyncRevitElementGroup.MechanicalEquipment => ElementGroup.MechanicalEquipment, 
			ParameterSyncRevitElementGroup.GenericModel => ElementGroup.GenericModel, 
			ParameterSyncRevitElementGroup.DuctInsulation => ElementGroup.DuctInsulation, 
			ParameterSyncRevitElementGroup.Pipe => ElementGroup.Pipe, 
			ParameterSyncRevitElementGroup.PipeFitting => ElementGroup.PipeFitting, 
			ParameterSyncRevitElementGroup.PipeAccessory => ElementGroup.PipeAccessory, 
			ParameterSyncRevitElementGroup.PipeInsulation => ElementGroup.PipeInsulation, 
			_ => throw new ArgumentOutOfRangeException("group", group, null), 
		};
	}

	public static IReadOnlyList<Element> ReadScopedElements(Document document, View activeView, ParameterSyncScopeSelection selection)
	{
		// Flattens the buckets. Element order follows the dictionary's enumeration order, not the
		// collector order.
		return ReadScopedElementsBySecondary(document, activeView, selection).SelectMany((KeyValuePair<string, IReadOnlyList<Element>> entry) => entry.Value).ToArray();
	}

	/// <summary>
	/// Collects the group's elements in the view and resolves each one's primary and secondary
	/// names. For fabrication ductwork, this uses an identity context built once for the whole
	/// scope. The names are projected onto scope axes, elements the selection does not cover are
	/// dropped, and the rest are bucketed by projected secondary name with ordinal keys.
	/// </summary>
	public static IReadOnlyDictionary<string, IReadOnlyList<Element>> ReadScopedElementsBySecondary(Document document, View activeView, ParameterSyncScopeSelection selection)
	{
		IReadOnlyList<Element> elements = ReadElementsForGroup(document, activeView, selection.RevitGroup);
		FabricationIdentityNameContext fabricationIdentityContext = ((selection.RevitGroup == ParameterSyncRevitElementGroup.FabricationDuctwork) ? FabricationIdentityNameContext.ForScope(document, elements) : null);
		Dictionary<string, List<Element>> elementsBySecondary = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
		foreach (Element element in elements)
		{
			var (primaryName, secondaryName) = ResolveFamilyType(document, selection.RevitGroup, element, fabricationIdentityContext);
			(string, string)? projected = ParameterSyncScopeAxes.Project(selection.RevitGroup, primaryName, secondaryName);
			// A null projection means the element has no place on the scope axes, so it is
			// skipped.
			if (!projected.HasValue)
			{
				continue;
			}
			(string, string) axes = projected.Value;
			if (!selection.Covers(axes.Item1, axes.Item2))
			{
				continue;
			}
			if (!elementsBySecondary.TryGetValue(axes.Item2, out var group))
			{
				group = (elementsBySecondary[axes.Item2] = new List<Element>());
			}
			group.Add(element);
		}
		// Copied into a read-only shape that keeps the ordinal comparer, so key lookups stay
		// case-sensitive.
		return elementsBySecondary.ToDictionary((KeyValuePair<string, List<Element>> entry) => entry.Key, (KeyValuePair<string, List<Element>> entry) => (IReadOnlyList<Element>)entry.Value, StringComparer.Ordinal);
	}

	/// <summary>
	/// Collects only non-type elements that the active view can see. Fabrication ductwork is
	/// handled first because ToBuiltInCategory has no case for it and would throw.
	/// </summary>
	public static IReadOnlyList<Element> ReadElementsForGroup(Document document, View activeView, ParameterSyncRevitElementGroup group)
	{
		FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document, activeView.Id).WhereElementIsNotElementType();
		if (group == ParameterSyncRevitElementGroup.FabricationDuctwork)
		{
			return filteredElementCollector.OfCategory(BuiltInCategory.OST_FabricationDuctwork).ToElements().ToArray();
		}
		return filteredElementCollector.OfCategory(ToBuiltInCategory(group)).ToElements().ToArray();
	}

	/// <summary>
	/// Parameters with supported storage are grouped by stable key, so duplicates collapse into one
	/// option. That option is writable only when every duplicate is writable. Connector, calculated
	/// and fabrication dimension options are appended after it. The whole sequence is lazy.
	/// </summary>
	public static IEnumerable<ParameterSyncParameterOption> ReadVisibleInstanceParameters(Element element, ParameterSyncRevitElementGroup revitGroup)
	{
		IEnumerable<ParameterSyncParameterOption> first = element.Parameters.Cast<Parameter>().Where((Parameter parameter) => parameter != null && IsSupportedStorageType(parameter.StorageType))
			.GroupBy(BuildStableKey, StringComparer.Ordinal)
			.Select(delegate(IGrouping<string, Parameter> grouping)
			{
				Parameter parameter = grouping.First();
				ParameterSyncParameterIdentity identity = BuildIdentity(parameter);
				string name = parameter.Definition?.Name ?? identity.DefinitionName;
				// The name and the shared flag come from the first parameter in each group.
				return new ParameterSyncParameterOption(identity, name, name, parameter.IsShared, grouping.All((Parameter p) => !p.IsReadOnly), null);
			})
			.Concat(ReadConnectorPropertyOptions(element))
			.Concat(ReadCalculatedValueOptions(element, revitGroup));
		if (!(element is FabricationPart part))
		{
			return first;
		}
		return first.Concat(ReadFabricationDimensionOptions(part));
	}

	/// <summary>
	/// Yields one option per dimension, deduplicated by trimmed name with ordinal comparison. Null
	/// dimensions and blank names are skipped. A GetDimensions failure ends the sequence with no
	/// options.
	/// </summary>
	public static IEnumerable<ParameterSyncParameterOption> ReadFabricationDimensionOptions(FabricationPart part)
	{
		IList<FabricationDimensionDefinition> dimensions;
		try
		{
			dimensions = part.GetDimensions();
		}
		catch
		{
			yield break;
		}
		if (dimensions == null || dimensions.Count == 0)
		{
			yield break;
		}
		HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (FabricationDimensionDefinition dimension in dimensions)
		{
			if (dimension == null)
			{
				continue;
			}
			string dimensionName = dimension.Name?.Trim();
			if (!string.IsNullOrWhiteSpace(dimensionName) && seen.Add(dimensionName))
			{
				yield return new ParameterSyncParameterOption(BuildFabricationDimensionIdentity(dimensionName), dimensionName + " (Fab Dim)", dimensionName + " (Fab Dim)", IsShared: false, IsFabricationDimensionWritable(part, dimension), null);
			}
		}
	}

	public static ParameterSyncParameterIdentity BuildFabricationDimensionIdentity(string dimensionName)
	{
		// The stable key is "fabdim:" plus the trimmed name. For example, "Width" becomes
		// "fabdim:Width".
		return new ParameterSyncParameterIdentity(ParameterSyncParameterIdentityKind.FabricationDimension, "fabdim:" + dimensionName, null, null, null, dimensionName);
	}

	/// <summary>
	/// Fabrication dimensions and source-only kinds return null because no Parameter backs them.
	/// The scan below does not filter on storage type.
	/// </summary>
	public static Parameter FindVisibleInstanceParameter(Element element, ParameterSyncParameterIdentity identity, ParameterSyncParameterLookup lookup = null)
	{
		if (identity.Kind == ParameterSyncParameterIdentityKind.FabricationDimension || ParameterSyncParameterOption.IsSourceOnlyKind(identity.Kind))
		{
			return null;
		}
		if (lookup != null)
		{
			return lookup.FindFirst(element, identity.StableKey);
		}
		return element.Parameters.Cast<Parameter>().FirstOrDefault((Parameter parameter) => string.Equals(BuildStableKey(parameter), identity.StableKey, StringComparison.Ordinal));
	}

	public static FabricationDimensionDefinition FindFabricationDimension(FabricationPart part, ParameterSyncParameterIdentity identity)
	{
		if (identity.Kind != ParameterSyncParameterIdentityKind.FabricationDimension)
		{
			return null;
		}
		// Matching is on the trimmed name with ordinal comparison. The first dimension whose
		// trimmed name is equal wins.
		string targetName = identity.DefinitionName?.Trim();
		if (string.IsNullOrWhiteSpace(targetName))
		{
			return null;
		}
		IList<FabricationDimensionDefinition> dimensions;
		try
		{
			dimensions = part.GetDimensions();
		}
		catch
		{
			return null;
		}
		if (dimensions == null)
		{
			return null;
		}
		return dimensions.FirstOrDefault((FabricationDimensionDefinition dimension) => dimension != null && string.Equals(dimension.Name?.Trim(), targetName, StringComparison.Ordinal));
	}

	/// <summary>
	/// Writable only when the dimension is modifiable and the part does not calculate it. Any
	/// exception gives false.
	/// </summary>
	public static bool IsFabricationDimensionWritable(FabricationPart part, FabricationDimensionDefinition dimension)
	{
		try
		{
			if (!dimension.IsModifiable)
			{
				return false;
			}
			return !part.IsDimensionCalculated(dimension);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Routes on identity kind: fabrication dimension, connector, calculated source, then a plain
	/// parameter. displayName starts as the identity's name. The method returns true only when a
	/// non-null snapshot was produced.
	/// </summary>
	public static bool TryReadBoundValue(Document document, Element element, ParameterSyncParameterIdentity identity, out ParameterSyncParameterValueSnapshot value, out string displayName, out bool isWritable, ParameterSyncParameterLookup lookup = null)
	{
		value = null;
		displayName = identity.DefinitionName;
		isWritable = false;
		if (identity.Kind == ParameterSyncParameterIdentityKind.FabricationDimension)
		{
			if (!(element is FabricationPart part))
			{
				return false;
			}
			FabricationDimensionDefinition fabricationDimensionDefinition = FindFabricationDimension(part, identity);
			if (fabricationDimensionDefinition == null)
			{
				return false;
			}
			displayName = fabricationDimensionDefinition.Name?.Trim() ?? identity.DefinitionName;
			isWritable = IsFabricationDimensionWritable(part, fabricationDimensionDefinition);
			value = ReadFabricationDimensionValueSnapshot(document, part, fabricationDimensionDefinition);
			return value != null;
		}
		if (identity.Kind == ParameterSyncParameterIdentityKind.ConnectorProperty)
		{
			displayName = identity.DefinitionName;
			isWritable = false;
			value = ReadConnectorPropertyValueSnapshot(document, element, identity);
			return value != null;
		}
		if (ParameterSyncParameterOption.IsCalculatedSourceKind(identity.Kind))
		{
			displayName = identity.DefinitionName;
			isWritable = false;
			value = identity.Kind switch
			{
				ParameterSyncParameterIdentityKind.LevelElevation => ReadLevelElevationValueSnapshot(document, element, identity, lookup), 
				ParameterSyncParameterIdentityKind.LevelName => ReadLevelNameValueSnapshot(document, element, identity, lookup), 
				ParameterSyncParameterIdentityKind.AbsoluteElevation => ReadAbsoluteElevationValueSnapshot(document, element), 
				ParameterSyncParameterIdentityKind.BottomElevation => ElementSupportsBottomElevation(element) ? ReadBottomElevationValueSnapshot(document, element) : null, 
				_ => null, 
			};
			return value != null;
		}
		Parameter parameter = FindVisibleInstanceParameter(element, identity, lookup);
		if (parameter == null)
		{
			return false;
		}
		displayName = parameter.Definition?.Name ?? identity.DefinitionName;
		isWritable = !parameter.IsReadOnly;
		value = ReadValueSnapshot(document, parameter);
		return value != null;
	}

	/// <summary>
	/// errorCode starts as RuntimeWriteFailed and is narrowed on each rejection. The routing
	/// mirrors TryReadBoundValue, but connector and calculated kinds are always rejected. Existence
	/// and read-only state are checked again here because the element may have changed since it was
	/// read.
	/// </summary>
	public static bool TryWriteBoundValue(Element element, ParameterSyncParameterIdentity identity, ParameterSyncConvertedValue value, out string failureReason, out ParameterSyncUserErrorCode errorCode)
	{
		failureReason = string.Empty;
		errorCode = ParameterSyncUserErrorCode.RuntimeWriteFailed;
		if (identity.Kind == ParameterSyncParameterIdentityKind.FabricationDimension)
		{
			if (!(element is FabricationPart part))
			{
				failureReason = "Element is not a fabrication part.";
				errorCode = ParameterSyncUserErrorCode.TargetParameterMissing;
				return false;
			}
			FabricationDimensionDefinition fabricationDimensionDefinition = FindFabricationDimension(part, identity);
			if (fabricationDimensionDefinition == null)
			{
				failureReason = "Fabrication dimension \"" + identity.DefinitionName + "\" is no longer available.";
				errorCode = ParameterSyncUserErrorCode.TargetParameterMissing;
				return false;
			}
			if (!IsFabricationDimensionWritable(part, fabricationDimensionDefinition))
			{
				failureReason = "Fabrication dimension \"" + identity.DefinitionName + "\" is not writable.";
				errorCode = ParameterSyncUserErrorCode.TargetParameterNotWritable;
				return false;
			}
			return TrySetFabricationDimensionValue(part, fabricationDimensionDefinition, value, out failureReason, out errorCode);
		}
		if (identity.Kind == ParameterSyncParameterIdentityKind.ConnectorProperty)
		{
			failureReason = "\"" + identity.DefinitionName + "\" is a connector property and cannot be written.";
			errorCode = ParameterSyncUserErrorCode.TargetParameterNotWritable;
			return false;
		}
		if (ParameterSyncParameterOption.IsCalculatedSourceKind(identity.Kind))
		{
			failureReason = "\"" + identity.DefinitionName + "\" is a calculated source value and cannot be written.";
			errorCode = ParameterSyncUserErrorCode.TargetParameterNotWritable;
			return false;
		}
		// No lookup is passed here, so the parameters are scanned by stable key.
		Parameter parameter = FindVisibleInstanceParameter(element, identity);
		if (parameter == null)
		{
			failureReason = "Target parameter is no longer available.";
			errorCode = ParameterSyncUserErrorCode.TargetParameterMissing;
			return false;
		}
		if (parameter.IsReadOnly)
		{
			failureReason = "Target parameter became read-only.";
			errorCode = ParameterSyncUserErrorCode.TargetParameterNotWritable;
			return false;
		}
		if (!TrySetParameterValue(parameter, value, out failureReason))
		{
			errorCode = ParameterSyncUserErrorCode.RuntimeWriteFailed;
			return false;
		}
		return true;
	}

	/// <summary>
	/// The raw dimension value is converted with the project unit for the dimension's unit type. An
	/// unknown unit type means no conversion and a null data type. Any exception returns null.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadFabricationDimensionValueSnapshot(Document document, FabricationPart part, FabricationDimensionDefinition dimension)
	{
		try
		{
			double value = part.GetDimensionValue(dimension);
			string fabricationDimensionUnitTypeId = ResolveFabricationDimensionUnitTypeId(document, dimension);
			double projectValue = ConvertInternalValueToProjectValue(value, fabricationDimensionUnitTypeId);
			return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.Double, NormalizeDouble(projectValue), IsBlank: false, null, null, value, null, ResolveFabricationDimensionDataTypeId(dimension), projectValue, fabricationDimensionUnitTypeId);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Needs DoubleValue. The value goes to SetDimensionValue with no unit conversion, and an
	/// exception message becomes the failure reason.
	/// </summary>
	public static bool TrySetFabricationDimensionValue(FabricationPart part, FabricationDimensionDefinition dimension, ParameterSyncConvertedValue value, out string failureReason, out ParameterSyncUserErrorCode errorCode)
	{
		failureReason = string.Empty;
		errorCode = ParameterSyncUserErrorCode.RuntimeWriteFailed;
		double? doubleValue = value.DoubleValue;
		if (!doubleValue.HasValue)
		{
			failureReason = "Fabrication dimensions require a numeric value.";
			errorCode = ParameterSyncUserErrorCode.IncompatibleValueConversion;
			return false;
		}
		try
		{
			part.SetDimensionValue(dimension, doubleValue.Value);
			return true;
		}
		catch (Exception ex)
		{
			failureReason = ex.Message;
			errorCode = ParameterSyncUserErrorCode.RuntimeWriteFailed;
			return false;
		}
	}

	/// <summary>
	/// Distance maps to Length, Angle maps to Angle, and any other unit type gives null.
	/// </summary>
	private static string ResolveFabricationDimensionDataTypeId(FabricationDimensionDefinition dimension)
	{
		try
		{
			return dimension.UnitType switch
			{
				FabricationDimensionUnitType.Distance => SpecTypeId.Length.TypeId, 
				FabricationDimensionUnitType.Angle => SpecTypeId.Angle.TypeId, 
				_ => null, 
			};
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Returns the project's unit id for the spec that matches the dimension's unit type. It
	/// returns null for other unit types, blank ids or exceptions.
	/// </summary>
	private static string ResolveFabricationDimensionUnitTypeId(Document document, FabricationDimensionDefinition dimension)
	{
		try
		{
			ForgeTypeId specTypeId = dimension.UnitType switch
			{
				FabricationDimensionUnitType.Distance => SpecTypeId.Length, 
				FabricationDimensionUnitType.Angle => SpecTypeId.Angle, 
				_ => null, 
			};
			if (specTypeId == null || string.IsNullOrWhiteSpace(specTypeId.TypeId))
			{
				return null;
			}
			ForgeTypeId unitTypeId = document.GetUnits().GetFormatOptions(specTypeId).GetUnitTypeId();
			if (string.IsNullOrWhiteSpace(unitTypeId.TypeId))
			{
				return null;
			}
			return unitTypeId.TypeId;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Classifies the parameter and then fills at most one id slot: the int built-in id, the shared
	/// GUID or the long project id. NamedFallback fills none of them. The definition name is always
	/// stored, as "&lt;unnamed&gt;" when it is missing.
	/// </summary>
	public static ParameterSyncParameterIdentity BuildIdentity(Parameter parameter)
	{
		string definitionName = ReadDefinitionName(parameter);
		var (parameterSyncParameterIdentityKind, sharedGuid, parameterIdValue) = ClassifyParameter(parameter);
		// The int cast fits because ClassifyParameter picks BuiltIn only for ids within int range.
		return new ParameterSyncParameterIdentity(parameterSyncParameterIdentityKind, FormatStableKey(parameterSyncParameterIdentityKind, sharedGuid, parameterIdValue, definitionName), (parameterSyncParameterIdentityKind == ParameterSyncParameterIdentityKind.BuiltIn) ? new int?((int)parameterIdValue) : null, (parameterSyncParameterIdentityKind == ParameterSyncParameterIdentityKind.Shared) ? new Guid?(sharedGuid) : null, (parameterSyncParameterIdentityKind == ParameterSyncParameterIdentityKind.Project) ? new long?(parameterIdValue) : null, definitionName);
	}

	/// <summary>
	/// Produces the same key as BuildIdentity, but reads the name only for NamedFallback. Option
	/// grouping and parameter lookup rely on the two keys staying identical.
	/// </summary>
	public static string BuildStableKey(Parameter parameter)
	{
		var (parameterSyncParameterIdentityKind, sharedGuid, parameterIdValue) = ClassifyParameter(parameter);
		string definitionName = ((parameterSyncParameterIdentityKind == ParameterSyncParameterIdentityKind.NamedFallback) ? ReadDefinitionName(parameter) : null);
		return FormatStableKey(parameterSyncParameterIdentityKind, sharedGuid, parameterIdValue, definitionName);
	}

	private static string ReadDefinitionName(Parameter parameter)
	{
		return parameter.Definition?.Name ?? "<unnamed>";
	}

	/// <summary>
	/// Shared parameters are checked first by GUID. If reading the GUID throws, the id checks below
	/// run instead. A negative id in int range is BuiltIn, a positive id is Project, and zero or a
	/// negative id beyond int range falls back to the name.
	/// </summary>
	private static (ParameterSyncParameterIdentityKind Kind, Guid SharedGuid, long ParameterIdValue) ClassifyParameter(Parameter parameter)
	{
		if (parameter.IsShared)
		{
			try
			{
				return (Kind: ParameterSyncParameterIdentityKind.Shared, SharedGuid: parameter.GUID, ParameterIdValue: 0L);
			}
			catch
			{
			}
		}
		long idValue = parameter.Id.GetIdValue();
		if (idValue < 0 && idValue >= int.MinValue && idValue <= int.MaxValue)
		{
			return (Kind: ParameterSyncParameterIdentityKind.BuiltIn, SharedGuid: Guid.Empty, ParameterIdValue: idValue);
		}
		if (idValue > 0)
		{
			return (Kind: ParameterSyncParameterIdentityKind.Project, SharedGuid: Guid.Empty, ParameterIdValue: idValue);
		}
		return (Kind: ParameterSyncParameterIdentityKind.NamedFallback, SharedGuid: Guid.Empty, ParameterIdValue: idValue);
	}

	/// <summary>
	/// Example keys: "shared:" plus the hyphenated GUID, "builtin:-5", "project:12345", and
	/// "name:Mark". The name argument matters only in the fallback branch.
	/// </summary>
	private static string FormatStableKey(ParameterSyncParameterIdentityKind kind, Guid sharedGuid, long parameterIdValue, string definitionName)
	{
		return kind switch
		{
			ParameterSyncParameterIdentityKind.Shared => $"shared:{sharedGuid:D}", 
			ParameterSyncParameterIdentityKind.BuiltIn => $"builtin:{parameterIdValue}", 
			ParameterSyncParameterIdentityKind.Project => $"project:{parameterIdValue}", 
			_ => "name:" + definitionName, 
		};
	}

	/// <summary>
	/// Dispatches on storage type. StorageType.None returns null, which makes TryReadBoundValue
	/// return false.
	/// </summary>
	public static ParameterSyncParameterValueSnapshot ReadValueSnapshot(Document document, Parameter parameter)
	{
		return parameter.StorageType switch
		{
			StorageType.String => BuildStringSnapshot(parameter.AsString()), 
			StorageType.Integer => BuildIntegerSnapshot(parameter.AsInteger()), 
			StorageType.Double => BuildDoubleSnapshot(document, parameter), 
			StorageType.ElementId => BuildElementIdSnapshot(parameter.AsElementId()), 
			_ => null, 
		};
	}

	/// <summary>
	/// Two blanks are equal. When either side is Double and both carry a number, the numbers are
	/// compared with tolerance, so a string "2.5" can match a double showing 2.5. Every other case
	/// is an ordinal comparison of canonical text.
	/// </summary>
	public static bool AreEqual(ParameterSyncParameterValueSnapshot source, ParameterSyncParameterValueSnapshot target)
	{
		if (source.IsBlank && target.IsBlank)
		{
			return true;
		}
		if ((source.StorageKind == ParameterSyncParameterStorageKind.Double || target.StorageKind == ParameterSyncParameterStorageKind.Double) && source.NumericValue.HasValue && target.NumericValue.HasValue)
		{
			return AreNumericValuesEqual(source.NumericValue.Value, target.NumericValue.Value);
		}
		return string.Equals(source.CanonicalText, target.CanonicalText, StringComparison.Ordinal);
	}

	/// <summary>
	/// Example: 0.1 + 0.2 against 0.3 differs by about 5.6e-17, which passes the absolute test.
	/// 1000 against 1001 fails both tests.
	/// </summary>
	private static bool AreNumericValuesEqual(double source, double target)
	{
		double difference = Math.Abs(source - target);
		if (difference <= NumericComparisonAbsoluteTolerance)
		{
			return true;
		}
		double magnitude = Math.Max(Math.Abs(source), Math.Abs(target));
		return difference <= magnitude * NumericComparisonRelativeTolerance;
	}

	public static bool TryConvertToTargetValue(ParameterSyncParameterValueSnapshot source, ParameterSyncParameterValueSnapshot target, out ParameterSyncConvertedValue convertedValue, out string failureReason)
	{
		// Delegates unchanged to the shared conversion routine.
		return ParameterSyncValueConversion.TryConvertToTargetValue(source, target, out convertedValue, out failureReason);
	}

	/// <summary>
	/// Writes according to the converted value's storage kind. A null string is written as empty. A
	/// missing number or id returns false without calling Set. Set returning false gives a generic
	/// reason, and an exception gives its message.
	/// </summary>
	public static bool TrySetParameterValue(Parameter parameter, ParameterSyncConvertedValue value, out string failureReason)
	{
		try
		{
			bool written = value.StorageKind switch
			{
				ParameterSyncParameterStorageKind.String => parameter.Set(value.StringValue ?? string.Empty), 
				ParameterSyncParameterStorageKind.Integer => value.IntegerValue.HasValue && parameter.Set(value.IntegerValue.Value), 
				ParameterSyncParameterStorageKind.Double => value.DoubleValue.HasValue && parameter.Set(value.DoubleValue.Value), 
				ParameterSyncParameterStorageKind.ElementId => value.ElementIdValue.HasValue && parameter.Set(value.ElementIdValue.Value.CreateElementId()), 
				_ => false, 
			};
			failureReason = (written ? string.Empty : "Revit rejected the parameter write.");
			return written;
		}
		catch (Exception ex)
		{
			failureReason = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Checks in order and returns the first problem found. Null means the section is complete. The
	/// mapping loop stops at the first mapping that lacks a source or a target.
	/// </summary>
	public static ParameterSyncUserError ValidateSelection(ParameterSyncSectionDefinition section, ParameterSyncOperationKind operation)
	{
		if (!section.RevitGroup.HasValue)
		{
			return BuildError(section, operation, ParameterSyncUserErrorCode.MissingRevitGroup, "Parameter Sync Tool", "Select a Revit element group first.");
		}
		if (section.Scope == null)
		{
			return BuildError(section, operation, ParameterSyncUserErrorCode.MissingFamilyType, "Parameter Sync Tool", "Select what to sync first.");
		}
		if (section.ParameterMappings.Count == 0)
		{
			return BuildError(section, operation, ParameterSyncUserErrorCode.MissingParameterMapping, "Parameter Sync Tool", "Add at least one parameter mapping first.");
		}
		foreach (ParameterSyncParameterMapping parameterMapping in section.ParameterMappings)
		{
			if (parameterMapping.SourceParameter == null)
			{
				return BuildError(section, operation, ParameterSyncUserErrorCode.MissingSourceParameter, "Parameter Sync Tool", "Select a source parameter first.");
			}
			if (parameterMapping.TargetParameter == null)
			{
				return BuildError(section, operation, ParameterSyncUserErrorCode.MissingTargetParameter, "Parameter Sync Tool", "Select a target parameter first.");
			}
		}
		return null;
	}

	public static ParameterSyncUserError BuildError(ParameterSyncSectionDefinition section, ParameterSyncOperationKind operation, ParameterSyncUserErrorCode code, string title, string message)
	{
		return new ParameterSyncUserError(section.SectionId, operation, code, title, message);
	}

	/// <summary>
	/// Null or whitespace gives a blank snapshot that keeps the raw value. Otherwise the trimmed
	/// text is parsed as a long first, so " 007 " becomes "7". Next it is parsed as a float, so
	/// "1e3" becomes "1000". Anything else keeps the trimmed text. The storage kind stays String in
	/// every case.
	/// </summary>
	private static ParameterSyncParameterValueSnapshot BuildStringSnapshot(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.String, string.Empty, IsBlank: true, value, null, null, null, null, null, null);
		}
		string trimmed = value!.Trim();
		if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
		{
			return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.String, integer.ToString(CultureInfo.InvariantCulture), IsBlank: false, value, null, null, null, null, integer, null);
		}
		if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
		{
			return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.String, NormalizeDouble(number), IsBlank: false, value, null, null, null, null, number, null);
		}
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.String, trimmed, IsBlank: false, value, null, null, null, null, null, null);
	}

	private static ParameterSyncParameterValueSnapshot BuildIntegerSnapshot(int value)
	{
		// The integer appears both as invariant canonical text and as a number.
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.Integer, value.ToString(CultureInfo.InvariantCulture), IsBlank: false, null, value, null, null, null, value, null);
	}

	private static ParameterSyncParameterValueSnapshot BuildBlankIntegerSnapshot()
	{
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.Integer, string.Empty, IsBlank: true, null, null, null, null, null, null, null);
	}

	/// <summary>
	/// The unit comes from the parameter itself through the compatibility helper. For example, 3.0
	/// internal feet shown in millimetres gives "914.4". Without a unit, the internal value is used
	/// as is.
	/// </summary>
	private static ParameterSyncParameterValueSnapshot BuildDoubleSnapshot(Document document, Parameter parameter)
	{
		double value = parameter.AsDouble();
		string dataTypeId = ResolveDoubleDataTypeId(parameter);
		string unitTypeId = ResolveDoubleUnitTypeId(document, parameter);
		double projectValue = ConvertInternalValueToProjectValue(value, unitTypeId);
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.Double, NormalizeDouble(projectValue), IsBlank: false, null, null, value, null, dataTypeId, projectValue, unitTypeId);
	}

	private static ParameterSyncParameterValueSnapshot BuildElementIdSnapshot(ElementId value)
	{
		// A null id is stored as -1. The snapshot is never blank, even for an invalid id.
		long idValue = ((value != null) ? value.GetIdValue() : (-1));
		return new ParameterSyncParameterValueSnapshot(ParameterSyncParameterStorageKind.ElementId, idValue.ToString(CultureInfo.InvariantCulture), IsBlank: false, null, null, null, idValue, null, idValue, null);
	}

	private static string ResolveDoubleDataTypeId(Parameter parameter)
	{
		return RevitApiCompatibilityExtensions.TryGetDefinitionDataTypeId(parameter.Definition);
	}

	private static string ResolveDoubleUnitTypeId(Document document, Parameter parameter)
	{
		return RevitApiCompatibilityExtensions.TryGetParameterUnitTypeId(document, parameter);
	}

	/// <summary>
	/// Returns the value unchanged when the unit id is blank or the conversion throws. Callers
	/// therefore may get internal units back.
	/// </summary>
	private static double ConvertInternalValueToProjectValue(double internalValue, string unitTypeId)
	{
		if (string.IsNullOrWhiteSpace(unitTypeId))
		{
			return internalValue;
		}
		try
		{
			return UnitUtils.ConvertFromInternalUnits(internalValue, new ForgeTypeId(unitTypeId));
		}
		catch
		{
			return internalValue;
		}
	}

	/// <summary>
	/// Fabrication parts use the service name as the primary name and the context's identity type
	/// name as the secondary. Other elements use the names of their ElementType, which may be null
	/// when the type cannot be fetched.
	/// </summary>
	private static (string PrimaryName, string SecondaryName) ResolveFamilyType(Document document, ParameterSyncRevitElementGroup group, Element element, FabricationIdentityNameContext fabricationIdentityContext = null)
	{
		if (group == ParameterSyncRevitElementGroup.FabricationDuctwork && element is FabricationPart part)
		{
			string identityTypeName = FabricationIdentityNameContext.ResolveIdentityTypeName(fabricationIdentityContext, part);
			return (PrimaryName: FabricationIdentityNameContext.ReadServiceName(part), SecondaryName: identityTypeName);
		}
		return RevitTypeNames.Identity(document.GetElement(element.GetTypeId()) as ElementType);
	}

	private static bool IsSupportedStorageType(StorageType storageType)
	{
		// StorageType.None is the only kind excluded.
		return storageType == StorageType.Integer || storageType == StorageType.Double || storageType == StorageType.String || storageType == StorageType.ElementId;
	}

	private static BuiltInCategory ToBuiltInCategory(ParameterSyncRevitElementGroup group)
	{
		// FabricationDuctwork has no case here, so it throws. ReadElementsForGroup handles that
		// group before calling this.
		return group switch
		{
			ParameterSyncRevitElementGroup.Duct => BuiltInCategory.OST_DuctCurves, 
			ParameterSyncRevitElementGroup.FlexDuct => BuiltInCategory.OST_FlexDuctCurves, 
			ParameterSyncRevitElementGroup.DuctFitting => BuiltInCategory.OST_DuctFitting, 
			ParameterSyncRevitElementGroup.DuctAccessory => BuiltInCategory.OST_DuctAccessory, 
			ParameterSyncRevitElementGroup.AirTerminal => BuiltInCategory.OST_DuctTerminal, 
			ParameterSyncRevitElementGroup.MechanicalEquipment => BuiltInCategory.OST_MechanicalEquipment, 
			ParameterSyncRevitElementGroup.GenericModel => BuiltInCategory.OST_GenericModel, 
			ParameterSyncRevitElementGroup.DuctInsulation => BuiltInCategory.OST_DuctInsulations, 
			ParameterSyncRevitElementGroup.Pipe => BuiltInCategory.OST_PipeCurves, 
			ParameterSyncRevitElementGroup.PipeFitting => BuiltInCategory.OST_PipeFitting, 
			ParameterSyncRevitElementGroup.PipeAccessory => BuiltInCategory.OST_PipeAccessory, 
			ParameterSyncRevitElementGroup.PipeInsulation => BuiltInCategory.OST_PipeInsulations, 
			_ => throw new ArgumentOutOfRangeException("group", group, null), 
		};
	}

	/// <summary>
	/// Formats with round-trip "R" in invariant culture. Exponent forms such as "1E-10" and forms
	/// without a dot such as "3" come back unchanged. Otherwise trailing zeros and any dangling dot
	/// are removed.
	/// </summary>
	private static string NormalizeDouble(double value)
	{
		string roundTrip = value.ToString("R", CultureInfo.InvariantCulture);
		if (roundTrip.Contains('E') || roundTrip.Contains('e'))
		{
			return roundTrip;
		}
		if (!roundTrip.Contains('.'))
		{
			return roundTrip;
		}
		string trimmed = roundTrip.TrimEnd('0');
		if (!trimmed.EndsWith(".", StringComparison.Ordinal))
		{
			return trimmed;
		}
		// Drops the final dot, so "3." becomes "3".
		return trimmed[..^1];
	}
}
