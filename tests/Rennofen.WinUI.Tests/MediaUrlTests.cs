/*
 * Checks how URLs are built when every API area shares a base that carries a path prefix. API
 * paths and relative media paths keep that prefix. Media input is trimmed, an absolute URL on
 * another host is left alone, and blank input gives null. The legacy IM submission form cuts a
 * same-base upload URL down to a root-relative path, and that form resolves back to the same
 * absolute URL.
 */
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

public class MediaUrlTests
{
    [Fact]
    public void Urls_keep_the_bases_path_prefix_and_submitted_media_resolves_to_the_same_url()
    {
        var options = new RennofenClientOptions();
        // The keys are copied before the loop writes into the dictionary, so every area ends up on
        // the same prefixed base.
        foreach (var area in options.BaseUrls.Keys.ToList())
        {
            options.BaseUrls[area] = new Uri("https://cdn.example.com/app/");
        }

        var api = new RennofenApiClient(options);
        var media = new MediaUrlResolver(api);
        const string uploaded = "https://cdn.example.com/app/media/uploads/a.png?v=2";

        Assert.Equal("https://cdn.example.com/app/api/app/group-chat/messages?groupId=g&pageSize=10",
            api.Resolve("/api/app/group-chat/messages?groupId=g&pageSize=10", RennofenApiArea.Im).AbsoluteUri);
        Assert.Equal("https://cdn.example.com/app/media/a.png", media.Resolve("media/a.png")?.AbsoluteUri);
        Assert.Equal("https://other.example.com/b.png", media.Resolve(" https://other.example.com/b.png ")?.AbsoluteUri);
        Assert.Null(media.Resolve("  "));
        // Both the origin and the "/app" prefix are removed, but the query "?v=2" is kept.
        Assert.Equal("/media/uploads/a.png?v=2", media.NormalizeLegacyImSubmissionUrl(uploaded));
        Assert.Equal(media.Resolve(uploaded), media.Resolve(media.NormalizeLegacyImSubmissionUrl(uploaded)));
        Assert.Equal("https://other.example.com/b.png", media.NormalizeLegacyImSubmissionUrl("https://other.example.com/b.png"));
        // Null input gives an empty string, not null.
        Assert.Equal(string.Empty, media.NormalizeLegacyImSubmissionUrl(null));
    }
}
