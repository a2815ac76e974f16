namespace Rennofen.WinUI.Services;

/// <summary>可安装的新版本。</summary>
/// <param name="LatestVersion">最新版本号，形如 1.2.3。</param>
/// <param name="Mandatory">是否必须更新。</param>
/// <param name="DownloadUrl">安装包下载地址。</param>
public sealed record AppUpdateInfo(
    string LatestVersion,
    bool Mandatory,
    string DownloadUrl);
