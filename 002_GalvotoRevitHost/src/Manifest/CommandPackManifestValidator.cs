/*
 * Checks a deserialized manifest and its version record against the rules the host needs,
 * gathering every problem as a message instead of stopping at the first. Top-level fields and the
 * version match come first, then each panel, then each button through a recursive helper that
 * walks stacked groups. The helper appends leaf button Ids to a shared list, and collisions across
 * all panels are found from that list at the end. Icon files are checked on disk relative to the
 * pack directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galvoto.Revit.Host.Manifest;

/// <summary>
/// IsValid is true only when Errors is empty.
/// </summary>
public sealed record ManifestValidationResult(bool IsValid, IReadOnlyList<string> Errors);

public sealed class CommandPackManifestValidator
{
    public ManifestValidationResult Validate(
        CommandPackManifest manifest,
        CommandPackVersion version,
        string packDirectory)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            errors.Add("Manifest 'version' is missing or empty.");
        }

        if (string.IsNullOrWhiteSpace(manifest.CommandAssemblyName))
        {
            errors.Add("Manifest 'commandAssemblyName' is missing or empty.");
        }

        // The match is tested only when version.json gives a value; comparison is ordinal, so
        // "1.0" and "1.0.0" differ.
        if (string.IsNullOrWhiteSpace(version.Version))
        {
            errors.Add("version.json 'version' is missing or empty.");
        }
        else if (!string.Equals(manifest.Version, version.Version, StringComparison.Ordinal))
        {
            errors.Add($"Manifest version '{manifest.Version}' does not match version.json version '{version.Version}'.");
        }

        if (manifest.Panels is null || manifest.Panels.Count == 0)
        {
            errors.Add("Manifest declares no panels. At least one panel is required.");
            // Returning here skips every panel and button check, and IsValid is always false on
            // this path.
            return new ManifestValidationResult(errors.Count == 0, errors);
        }

        // Collect all button Ids across all panels to detect global collisions.
        var allButtonIds = new List<string>();

        for (var panelIndex = 0; panelIndex < manifest.Panels.Count; panelIndex++)
        {
            var panel = manifest.Panels[panelIndex];
            // Labels are one-based, so the first panel reads "Panel #1" and its second button
            // "Panel #1 button #2".
            var panelLabel = $"Panel #{panelIndex + 1}";

            if (string.IsNullOrWhiteSpace(panel.Id))
            {
                errors.Add($"{panelLabel}: 'id' is missing or empty.");
            }

            if (string.IsNullOrWhiteSpace(panel.Title))
            {
                errors.Add($"{panelLabel}: 'title' is missing or empty.");
            }

            if (panel.Buttons is null || panel.Buttons.Count == 0)
            {
                errors.Add($"{panelLabel} ('{panel.Id}'): declares no buttons. At least one button is required.");
            }
            else
            {
                for (var buttonIndex = 0; buttonIndex < panel.Buttons.Count; buttonIndex++)
                {
                    var button = panel.Buttons[buttonIndex];
                    var buttonLabel = $"{panelLabel} button #{buttonIndex + 1}";
                    ValidateButton(button, buttonLabel, packDirectory, errors, allButtonIds);
                }
            }
        }

        // Check for Id collisions across all panels.
        var duplicateIds = allButtonIds
            .GroupBy(id => id)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        // Default string equality is case-sensitive, so "Save" and "save" don't collide; an Id
        // seen three times still adds one error.
        foreach (var dupId in duplicateIds)
        {
            errors.Add($"Button Id '{dupId}' appears more than once across all panels. Button Ids must be unique because click routing keys on Id.");
        }

        return new ManifestValidationResult(errors.Count == 0, errors);
    }

    private static void ValidateButton(
        ManifestButton button,
        string buttonLabel,
        string packDirectory,
        List<string> errors,
        List<string> allButtonIds)
    {
        // Separators add no Id, so they never count toward collisions.
        if (button.IsSeparator)
        {
            return; // Separators have no content requirements.
        }

        // Top-level stacked group: validate each inner button.
        if (button.StackedButtons is { Count: > 0 })
        {
            // An oversized group is reported but its inner buttons are still checked; the
            // recursion also accepts groups nested inside groups.
            if (button.StackedButtons.Count > 3)
            {
                errors.Add($"{buttonLabel}: stacked group cannot contain more than 3 buttons.");
            }

            for (var i = 0; i < button.StackedButtons.Count; i++)
            {
                var inner = button.StackedButtons[i];
                var innerLabel = $"{buttonLabel} stacked button #{i + 1}";
                ValidateButton(inner, innerLabel, packDirectory, errors, allButtonIds);
            }

            // The group's own Id, text and command class are neither checked nor collected.
            return; // Group container itself has no further constraints.
        }

        // Leaf button validation
        if (string.IsNullOrWhiteSpace(button.Id))
        {
            errors.Add($"{buttonLabel}: 'id' is missing or empty.");
        }
        else
        {
            // Only non-blank Ids are collected, so a missing Id reports as missing, never as a
            // duplicate.
            allButtonIds.Add(button.Id);
        }

        if (string.IsNullOrWhiteSpace(button.Text))
        {
            errors.Add($"{buttonLabel} ('{button.Id}'): 'text' is missing or empty.");
        }

        if (string.IsNullOrWhiteSpace(button.CommandClassName))
        {
            errors.Add($"{buttonLabel} ('{button.Id}'): 'commandClassName' is missing or empty.");
        }

        if (!string.IsNullOrWhiteSpace(button.LargeIconPath))
        {
            // The icon path is checked only when given, and is resolved against the pack
            // directory.
            var iconPath = Path.Combine(packDirectory, button.LargeIconPath);
            if (!File.Exists(iconPath))
            {
                errors.Add($"{buttonLabel} ('{button.Id}'): icon file '{button.LargeIconPath}' was not found in the pack.");
            }
        }

        if (!string.IsNullOrWhiteSpace(button.HelpUrl) && !IsAbsoluteHttpUrl(button.HelpUrl))
        {
            errors.Add($"{buttonLabel} ('{button.Id}'): 'helpUrl' must be an absolute http or https URL.");
        }
    }

    private static bool IsAbsoluteHttpUrl(string value)
    {
        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
