/*
 * Pairs the Revit command result of a healthcheck run with its collected notice strings.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Healthcheck;

public sealed record HealthcheckRunOutcome(
    Result Result,
    IReadOnlyList<string> Notices);
