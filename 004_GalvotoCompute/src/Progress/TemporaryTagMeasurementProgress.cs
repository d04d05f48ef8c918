namespace Galvoto.Compute.Progress;

/// <summary>
/// Reports temporary tag-template footprint measurement through the same
/// live progress path and cancellation as AutoTag.
/// </summary>
public sealed class TemporaryTagMeasurementProgress : IFootprintMeasurementProgress
{
    /// <summary>
    /// Polls without throwing. Every other member checks first, so a cancel takes effect before the
    /// next begin or unit is recorded.
    /// </summary>
    public bool IsCanceled => AutoTagLiveProgress.IsCancellationRequested;

    public void CheckCancellation()
    {
        AutoTagLiveProgress.ThrowIfCancelRequested();
    }

    public void BeginExport(int total)
    {
        CheckCancellation();
        AutoTagLiveProgress.BeginTagFootprintExport(total);
    }

    public void BeginProcessing(int total)
    {
        CheckCancellation();
        AutoTagLiveProgress.BeginTagFootprintProcessing(total);
    }

    public void ReportUnit()
    {
        CheckCancellation();
        AutoTagLiveProgress.ReportUnitDone();
    }
}
