/*
 * A mapping rule has an id, a severity and the copy it reads (saved file or auto-tag), and yields
 * diagnostics for a configuration against project facts.
 */
using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.Validation;

public interface IMappingRule
{
    string Id { get; }

    ValidationSeverity Severity { get; }

    MappingCopy Reads { get; }

    IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts);
}

public enum MappingCopy { SavedFile, AutoTag }

public enum ValidationSeverity { Error, Warning, Unknown }
