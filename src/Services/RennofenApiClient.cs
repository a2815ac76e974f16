namespace Rennofen.WinUI.Services;

public sealed class RennofenApiClient : IRennofenApiClient
{
    private readonly RennofenClientOptions _options;

    public RennofenApiClient(RennofenClientOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Appends the path, with its query, to the area's base, so a path prefix of the base is kept:
    /// "/api/x?a=1" on "https://host/prefix/" gives "https://host/prefix/api/x?a=1".
    /// </summary>
    public Uri Resolve(string path, RennofenApiArea area = RennofenApiArea.User)
    {
        return new Uri(_options.BaseUrls[area].AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));
    }
}
