/*
 * Checks the server's latest WinUI release for Windows against the running assembly's version, and
 * downloads and starts that release's installer. CheckAsync sends the current version in the query
 * and reads latestVersion, mandatory and downloadUrl from the envelope data. It returns null
 * unless the server's version is strictly newer. StartInstallAsync takes the AppUpdateInfo that
 * CheckAsync built, saves the file under the user's temp folder and launches it through the shell.
 * A download or launch failure surfaces as a RennofenApiException, and cancellation passes through
 * unchanged.
 */
using System.Diagnostics;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Compares the running version with the server's latest Windows release, and downloads and
/// starts its installer.
/// </summary>
public sealed class AppUpdateService : IAppUpdateService
{
    private readonly IRennofenApiClient _apiClient;
    private readonly IMediaUrlResolver _mediaUrlResolver;

    public AppUpdateService(IRennofenApiClient apiClient, IMediaUrlResolver mediaUrlResolver)
    {
        _apiClient = apiClient;
        _mediaUrlResolver = mediaUrlResolver;
    }

    /// <summary>
    /// The app assembly's version as major.minor.build, e.g. "1.0.0".
    /// </summary>
    public string CurrentVersion { get; } = typeof(AppUpdateService).Assembly.GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}"
        : "1.0.0";

    public async Task<AppUpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
    {
        var envelope = await RennofenHttp.SendAsync(
            RennofenHttp.Create(HttpMethod.Get, _apiClient.Resolve(
                $"/api/app/client-release/latest?platform=windows&client=winui&currentVersion={Uri.EscapeDataString(CurrentVersion)}")),
            cancellationToken).ConfigureAwait(false);
        var data = envelope.Data;
        var latest = ImJsonReader.ReadString(data, string.Empty, "latestVersion");
        // Version treats a missing part as lower than zero, so a latest of "1.0" against a current
        // of "1.0.0" is not newer and gives null, while "1.0.1" gives an update. An empty or
        // unparsable latestVersion also gives null. CurrentVersion always has three parts, because
        // Math.Max turns an undefined build of -1 into 0.
        if (!Version.TryParse(latest, out var latestVersion) || latestVersion <= Version.Parse(CurrentVersion))
        {
            return null;
        }

        return new AppUpdateInfo(
            latest,
            ImJsonReader.ReadBool(data, "mandatory"),
            _mediaUrlResolver.Resolve(ImJsonReader.ReadString(data, string.Empty, "downloadUrl"))?.AbsoluteUri ?? string.Empty);
    }

    /// <summary>
    /// The installer goes to a temporary folder and is started from there.
    /// </summary>
    public async Task StartInstallAsync(AppUpdateInfo update, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(Path.GetTempPath(), "RennoFen", "updates");
        var installerPath = Path.Combine(folder, $"RennofenSetup-{update.LatestVersion}.exe");
        try
        {
            Directory.CreateDirectory(folder);
            using var response = await RennofenHttp.Client.GetAsync(update.DownloadUrl, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The stream is disposed when the try block ends, so the file is closed before
            // Process.Start opens it. File.Create overwrites an installer left by an earlier
            // download of the same version.
            await using var file = File.Create(installerPath);
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new RennofenApiException("更新包下载失败，请检查网络后重试。");
        }

        try
        {
            // UseShellExecute makes the shell open the .exe by its path.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        }
        catch (Exception)
        {
            throw new RennofenApiException("无法启动安装程序，请稍后重试。");
        }
    }
}
