namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// The entitlement gateway: resolves the current license state and answers capability questions.
/// </summary>
public interface IReportBuilderLicenseService
{
    /// <summary>
    /// The current license state.
    /// </summary>
    /// <returns>A <see cref="Task"/> containing the <see cref="ReportBuilderLicenseStatus"/></returns>
    Task<ReportBuilderLicenseStatus> GetStatusAsync();

    /// <summary>
    /// May the caller save one more report?
    /// </summary>
    /// <param name="storeId">The store the save targets</param>
    /// <returns>A <see cref="Task"/> containing True when another report may be saved</returns>
    Task<bool> IsWithinSavedReportLimitAsync(int storeId);

    /// <summary>
    /// May seeded templates be saved, edited and exported?
    /// </summary>
    /// <param name="storeId">The store in question</param>
    /// <returns>A <see cref="Task"/> containing True when templates are unlocked</returns>
    Task<bool> AreTemplatesUnlockedAsync(int storeId);

    /// <summary>
    /// May the caller duplicate a report?
    /// </summary>
    /// <param name="storeId">The store in question</param>
    /// <returns>A <see cref="Task"/> containing True when duplication is allowed</returns>
    Task<bool> CanDuplicateAsync(int storeId);

    /// <summary>
    /// Saved-report usage against the trial cap, as (used, cap).
    /// </summary>
    /// <returns>A <see cref="Task"/> containing the (used, cap) pair</returns>
    Task<(int Used, int Cap)> GetTrialSavedReportUsageAsync();

    /// <summary>
    /// Drop the cached entitlement so the next status read re-verifies.
    /// </summary>
    void InvalidateCache();
}
