/*
 * Holds immutable scan counts, overall and per browser, from which each record derives a total and
 * a rounded success percentage, which is zero when nothing was counted.
 */
namespace QualeNia.Core.Services;

/// <summary>
/// Immutable copy of scan statistics — totals + per-browser success/fail.
/// </summary>
public sealed record ScanStatsSnapshot(
    long TotalOk,
    long TotalFail,
    IReadOnlyList<BrowserScanStat> PerBrowser)
{
    public long Total => TotalOk + TotalFail;
    /// <summary>
    /// With 2 ok and 1 fail, 100.0 * 2 / 3 gives 66.67, which rounds to 67; exact halves such as
    /// 12.5 round to even, giving 12.
    /// </summary>
    public int SuccessPercent => Total == 0 ? 0 : (int)Math.Round(100.0 * TotalOk / Total);
}

public sealed record BrowserScanStat(string Browser, long Ok, long Fail)
{
    public long Total => Ok + Fail;
    public int SuccessPercent => Total == 0 ? 0 : (int)Math.Round(100.0 * Ok / Total);
}
