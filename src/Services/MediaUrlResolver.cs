namespace Rennofen.WinUI.Services;

public sealed class MediaUrlResolver : IMediaUrlResolver
{
    private readonly IRennofenApiClient _apiClient;

    public MediaUrlResolver(IRennofenApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Absolute URLs are kept; a path such as "/media/a.png" or "media/a.png" is resolved against
    /// the Media base. Blank or unreadable values give null.
    /// </summary>
    public Uri? Resolve(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // A leading slash is a server path, even where the platform would read it as a file path.
        if (!text.StartsWith('/') && Uri.TryCreate(text, UriKind.Absolute, out var absolute))
        {
            return absolute;
        }

        try
        {
            return _apiClient.Resolve("/" + text.TrimStart('/'), RennofenApiArea.Media);
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The IM server stores media as paths on the media host, so a URL under the Media base is
    /// sent as its path and anything else unchanged; resolving either form gives the same URL.
    /// </summary>
    public string NormalizeLegacyImSubmissionUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var mediaBase = _apiClient.Resolve("/", RennofenApiArea.Media).AbsoluteUri.TrimEnd('/');
        var text = value.Trim();
        return Resolve(text)?.AbsoluteUri is { } url && url.StartsWith(mediaBase + "/", StringComparison.OrdinalIgnoreCase)
            ? url[mediaBase.Length..]
            : text;
    }
}
