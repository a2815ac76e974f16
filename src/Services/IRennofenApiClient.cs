/*
 * Turns a path into a URI for one of six API areas, with User as the default.
 */
namespace Rennofen.WinUI.Services;

public enum RennofenApiArea
{
    User,
    Content,
    Io,
    Media,
    Im,
    Voice
}

public interface IRennofenApiClient
{
    Uri Resolve(string path, RennofenApiArea area = RennofenApiArea.User);
}
