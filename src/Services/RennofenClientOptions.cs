namespace Rennofen.WinUI.Services;

/// <summary>
/// The backend's base URL for each API area. All areas share one base, read from the environment
/// variable RENNOFEN_API_BASE_URL, else the local development server.
/// </summary>
public sealed class RennofenClientOptions
{
    public const string BaseUrlVariable = "RENNOFEN_API_BASE_URL";

    public RennofenClientOptions()
    {
        var configured = Environment.GetEnvironmentVariable(BaseUrlVariable);
        var baseUrl = new Uri(string.IsNullOrWhiteSpace(configured) ? "http://127.0.0.1:5080/" : configured.Trim());
        BaseUrls = Enum.GetValues<RennofenApiArea>().ToDictionary(area => area, _ => baseUrl);
    }

    public IDictionary<RennofenApiArea, Uri> BaseUrls { get; }
}
