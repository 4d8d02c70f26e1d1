using Nop.Plugin.Misc.ReportBuilder.Licensing;

namespace Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks;

/// <summary>
/// Keeps the corporate license fresh with a heartbeat. Each run hands over to
/// <see cref="ILicenseHeartbeatService"/>, which decides whether a round is due.
/// </summary>
public class LicenseHeartbeatTask : Nop.Services.ScheduleTasks.IScheduleTask
{
    private readonly ILicenseHeartbeatService _heartbeatService;

    /// <inheritdoc />
    public LicenseHeartbeatTask(ILicenseHeartbeatService heartbeatService)
    {
        _heartbeatService = heartbeatService;
    }

    /// <inheritdoc />
    public async Task ExecuteAsync()
    {
        // The task itself holds no schedule logic; whether a heartbeat round is due is decided
        // entirely inside RunDueAsync on every run.
        await _heartbeatService.RunDueAsync();
    }
}
