namespace Rennofen.WinUI.Services;

/// <summary>浏览中心缓存占用摘要</summary>
/// <param name="TotalBytes">缓存总字节数</param>
/// <param name="FileCount">缓存文件数量</param>
/// <param name="RootPath">缓存根目录绝对路径</param>
public sealed record BrowsingCenterCacheSummary(
    long TotalBytes,
    int FileCount,
    string RootPath);
