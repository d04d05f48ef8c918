using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Describes the final cascade decision for one semantic element.
/// </summary>
/// <param name="Identity">The frozen semantic identity for the element.</param>
/// <param name="InstanceName">The approved or retained generator alias.</param>
/// <param name="Confidence">The final confidence for the element outcome.</param>
/// <param name="Policy">The effective versioned policy for the element.</param>
/// <param name="Rationale">The source-backed rationale for the chosen outcome.</param>
/// <param name="Disposition">The outcome state unresolved, retained, or replaced.</param>
public sealed record ElementDecision(
    ElementIdentity Identity,
    string InstanceName,
    MappingConfidence Confidence,
    PolicyStatus Policy,
    string Rationale,
    ElementDecisionDisposition Disposition);
