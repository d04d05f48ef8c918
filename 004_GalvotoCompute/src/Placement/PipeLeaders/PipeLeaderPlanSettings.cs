namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>引出線の配置計画まわりの設定値。</summary>
public sealed class PipeLeaderPlanSettings
{
    /// <summary>既定値を持つ新しい設定。</summary>
    public static PipeLeaderPlanSettings Default => new();

    /// <summary>後から来た枝が先に置いた牽引線を再配置できる回数。</summary>
    public int RepairRounds { get; set; } = 3;

    /// <summary>1 つの配置試行で再配置できる先置き枝の数の上限。</summary>
    public int MaxNeighboursMoved { get; set; } = 3;

    /// <summary>手直しの要否を決める閾値。</summary>
    public double RegretThreshold { get; set; } = 1.0;

    /// <summary>完成させられなかった枝に足す罰点。</summary>
    public double FailureCost { get; set; } = 1000.0;
}
