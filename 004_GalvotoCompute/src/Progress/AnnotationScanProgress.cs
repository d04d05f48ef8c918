
/*
 * Forwards annotation scan phases to AutoTagLiveProgress as numbered steps, from 0 to 4, each with
 * its unit total. Every step start and every finished unit checks cancellation first, so a cancel
 * request is acted on before anything new is reported.
 */
namespace Galvoto.Compute.Progress;

/// <summary>Reports annotation scan steps and cancellation to the live Auto-Tag progress.</summary>
public sealed class AnnotationScanProgress : IFootprintMeasurementProgress
{
    public bool IsCanceled => AutoTagLiveProgress.IsCancellationRequested;

    public void CheckCancellation()
        => AutoTagLiveProgress.ThrowIfCancelRequested();

    public void BeginExport(int total, bool hiddenLeaders = false)
    {
        CheckCancellation();
        AutoTagLiveProgress.BeginAnnotationScanStep(hiddenLeaders ? 2 : 0, total);
    }

    public void BeginProcessing(int total, bool hiddenLeaders = false)
    {
        CheckCancellation();
        AutoTagLiveProgress.BeginAnnotationScanStep(hiddenLeaders ? 3 : 1, total);
    }

    /// <summary>
    /// Calls made through the interface always pass true, so they get the hidden-leader step
    /// numbers 2 and 3. Direct callers get 0 and 1 unless they pass true themselves.
    /// </summary>
    void IFootprintMeasurementProgress.BeginExport(int total) => BeginExport(total, true);

    void IFootprintMeasurementProgress.BeginProcessing(int total) => BeginProcessing(total, true);

    public void BeginObstacles(int total)
    {
        CheckCancellation();
        AutoTagLiveProgress.BeginAnnotationScanStep(4, total);
    }

    public void ReportUnit()
    {
        CheckCancellation();
        AutoTagLiveProgress.ReportUnitDone();
    }
}
