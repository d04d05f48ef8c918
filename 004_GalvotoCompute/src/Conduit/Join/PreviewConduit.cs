namespace Galvoto.Compute.Conduit.Join;

/// <summary>A selected conduit's axis and diameter: what the panel draws and
/// what feeds the join plan.</summary>
/// <param name="Start"></param>
/// <param name="End"></param>
/// <param name="DiameterMm"></param>
public sealed record PreviewConduit(MillimetrePoint Start, MillimetrePoint End, double DiameterMm);
