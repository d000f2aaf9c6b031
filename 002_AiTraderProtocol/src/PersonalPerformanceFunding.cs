/*
 * Adds initial and later deposits, treating one missing part as zero; both missing, or an infinite
 * sum, gives null.
 */
namespace AiTrader.Protocol;

/// <summary>个人业绩统计口径：入金是首次入金与后续入金之和。</summary>
public static class PersonalPerformanceFunding
{
    public static double? TotalDeposits(double? initialDeposit, double? subsequentDeposits)
    {
        if (initialDeposit is null && subsequentDeposits is null) return null;
        var total = initialDeposit.GetValueOrDefault() + subsequentDeposits.GetValueOrDefault();
        return double.IsFinite(total) ? total : null;
    }
}
