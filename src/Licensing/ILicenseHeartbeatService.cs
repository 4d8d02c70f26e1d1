namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// Sends the license heartbeat and applies its outcome.
/// </summary>
public interface ILicenseHeartbeatService
{
    /// <summary>
    /// Send one unconditional heartbeat and apply the outcome.
    /// </summary>
    /// <returns>A <see cref="Task"/> containing the <see cref="LicenseHeartbeatOutcome"/></returns>
    Task<LicenseHeartbeatOutcome> SendAsync();

    /// <summary>
    /// Called by the schedule task each time it fires: sends a heartbeat only when one is due.
    /// </summary>
    /// <returns>A <see cref="Task"/> that completes when the send (when due) finishes</returns>
    Task RunDueAsync();
}
