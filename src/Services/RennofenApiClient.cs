namespace Rennofen.WinUI.Services;

public sealed class RennofenApiClient(RennofenClientOptions options) : IRennofenApiClient
{
    /// <summary>
    /// Appends the path, with its query, to the area's base, so a path prefix of the base is kept:
    /// "/api/x?a=1" on "https://host/prefix/" gives "https://host/prefix/api/x?a=1".
    /// </summary>
    public Uri Resolve(string path, RennofenApiArea area = RennofenApiArea.User)
    {
        return new Uri(options.BaseUrls[area].AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));
    }
}
