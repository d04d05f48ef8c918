namespace Galvoto.Compute.Progress;

public interface IFootprintMeasurementProgress
{
    bool IsCanceled { get; }

    void CheckCancellation();

    void BeginExport(int total);

    void BeginProcessing(int total);

    void ReportUnit();
}
