/*
 * Summary statistics of one set of numbers, passed positionally to the constructor.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

public sealed record NumberSpread(double Min, double Median, double P90, double Max, double Mean);
