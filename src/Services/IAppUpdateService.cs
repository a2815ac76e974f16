/*
 * Reports the running version, checks for an update and starts installing an AppUpdateInfo like
 * the one CheckAsync returns.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Rennofen.WinUI.Services;

public interface IAppUpdateService
{
    string CurrentVersion { get; }

    Task<AppUpdateInfo> CheckAsync(CancellationToken cancellationToken = default);

    Task StartInstallAsync(AppUpdateInfo update, CancellationToken cancellationToken = default);
}
