/*
 * Runs the manifest validator over manifests built with the TestPack helpers, each paired with a
 * fragment of the error it must produce, or an empty string when the manifest must pass. A
 * fragment is matched as an ordinal substring of any reported error, so the wording around it can
 * change without breaking the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Revit.Host.Manifest;
using Xunit;
using static Galvoto.Host.Tests.TestPack;

namespace Galvoto.Host.Tests;

public class ManifestValidationTests
{
    /// <summary>
    /// The oversized stack holds four stacked buttons, one over the limit of three, and the
    /// missing-icon case names a relative path that cannot exist in the fresh, empty directory that
    /// Validate receives as the pack folder.
    /// </summary>
    public static IEnumerable<object[]> Cases() => new[]
    {
        new object[] { "valid", Manifest(Panel("Main", Button("AutoTag"))), "" },
        new object[] { "no panel", Manifest(), "declares no panels" },
        new object[] { "duplicate ids", Manifest(Panel("A", Button("AutoTag")), Panel("B", Button("AutoTag"))),
            "'AutoTag' appears more than once" },
        new object[] { "oversized stack", Manifest(Panel("Main", Button("Group") with
            {
                StackedButtons = new[] { Button("S1"), Button("S2"), Button("S3"), Button("S4") },
            })), "more than 3 buttons" },
        new object[] { "bad help url", Manifest(Panel("Main", Button("AutoTag") with { HelpUrl = "ftp://vendor.example/help" })),
            "'helpUrl' must be an absolute http or https URL" },
        new object[] { "missing icon", Manifest(Panel("Main", Button("AutoTag") with { LargeIconPath = "icons/auto-tag.png" })),
            "icon file 'icons/auto-tag.png' was not found" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Validate_reports_each_manifest_fault(string name, CommandPackManifest manifest, string expectedError)
    {
        var result = new CommandPackManifestValidator().Validate(manifest, new CommandPackVersion("1.4.0"), NewDirectory());

        if (expectedError.Length == 0)
        {
            Assert.True(result.IsValid, name + ": " + string.Join("; ", result.Errors));
            return;
        }

        Assert.False(result.IsValid, name);
        Assert.Contains(result.Errors, e => e.IndexOf(expectedError, StringComparison.Ordinal) >= 0);
    }
}
