namespace Rennofen.WinUI.Services;

/// <summary>登录结果。</summary>
/// <param name="AccessToken">访问令牌（JWT）。</param>
/// <param name="RefreshToken">刷新令牌。</param>
/// <param name="UserId">用户 ID；为空时从令牌中读取。</param>
/// <param name="SessionCookie">随响应返回的会话 Cookie，形如 name=value。</param>
public sealed record AuthLoginResult(
    string AccessToken,
    string RefreshToken,
    string? UserId,
    string? SessionCookie);
