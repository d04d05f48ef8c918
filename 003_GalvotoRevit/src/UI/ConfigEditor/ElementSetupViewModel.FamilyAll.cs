namespace Galvoto.Revit.UI.ConfigEditor;

// The pickers' "all types" rows, which the view's FamilyAllButton sends here.
public sealed partial class ElementSetupViewModel
{
    /// <summary>
    /// Ticks every concrete type of the family in the family-type picker, or unticks them all when
    /// all are ticked already. A family with no concrete type rows toggles its "*" entry.
    /// </summary>
    public void ToggleFamilyAllOption(string familyName)
    {
        if (SelectedFamily is null || string.IsNullOrWhiteSpace(familyName))
            return;

        var concreteTypes = EnumerateConcreteTypeNamesForFamily(familyName);
        var pendingTypes = PendingTypesFor(familyName);
        if (concreteTypes.Count == 0)
        {
            if (!pendingTypes.Remove("*"))
                pendingTypes.Add("*");
        }
        else if (concreteTypes.All(pendingTypes.Contains))
        {
            pendingTypes.ExceptWith(concreteTypes);
        }
        else
        {
            pendingTypes.UnionWith(concreteTypes);
        }

        if (pendingTypes.Count == 0)
            _pendingPickerTypesByFamily.Remove(familyName);

        OnPendingFamilyTypeSelectionChanged();
    }

    /// <summary>
    /// Stages every type of the row's family that the ignored picker shows, or unstages them all
    /// when all are staged already.
    /// </summary>
    public void ToggleIgnoredFamilyAll(ElementFamilyTypeOptionViewModel option)
    {
        if (option.GroupName is not { } groupName)
            return;

        var familyOptions = FamilyOptionsOf(option);
        var shownTypes = familyOptions
            .Where(IsIgnoredOptionInView)
            .Select(candidate => candidate.TypeName)
            .Where(typeName => typeName != "*")
            .ToArray();
        var key = (groupName, option.FamilyName);
        if (!_pendingIgnoredTypes.TryGetValue(key, out var types))
            _pendingIgnoredTypes[key] = types = new HashSet<string>(StringComparer.Ordinal);

        if (shownTypes.Length > 0 && shownTypes.All(types.Contains))
            types.ExceptWith(shownTypes);
        else
            types.UnionWith(shownTypes);

        if (types.Count == 0)
            _pendingIgnoredTypes.Remove(key);

        KeepTickedIgnoredTypesListed();
        UpdateIgnoredOptionFlags(familyOptions);
    }
}
