using System;
using System.Text.Json;

namespace Rennofen.WinUI.Services;

/// <summary>手机号验证码发送结果。</summary>
/// <param name="PhoneNumber">脱敏后的手机号。</param>
/// <param name="ExpiresInSeconds">验证码有效期，单位：秒。</param>
/// <param name="RetryAfterSeconds">下一次重发最小等待时间，单位：秒。</param>
/// <param name="DebugCode">开发环境返回的调试验证码。</param>
public sealed record SendPhoneLoginCodeResult(
    string PhoneNumber,
    int ExpiresInSeconds,
    int RetryAfterSeconds,
    string DebugCode)
{
}

/// <summary>注册账号请求体。</summary>
public sealed record RegisterAccountRequest(
    string Email,
    string Password,
    string Nickname,
    string PhoneNumber,
    string PhoneCode,
    string InviteCode)
{
}

/// <summary>二维码登录会话创建结果。</summary>
/// <param name="SessionId">二维码登录会话 ID。</param>
/// <param name="ClientType">客户端类型。</param>
/// <param name="QrPayload">二维码内容。</param>
/// <param name="ExpiresAt">过期时间。</param>
/// <param name="ExpiresInSeconds">剩余有效秒数。</param>
/// <param name="PollIntervalMs">建议轮询间隔，单位：毫秒。</param>
/// <param name="PollToken">轮询凭证 token；普通客户端必须保存。</param>
public sealed record QrLoginSessionCreatedResult(
    string SessionId,
    string ClientType,
    string QrPayload,
    DateTimeOffset? ExpiresAt,
    int ExpiresInSeconds,
    int PollIntervalMs,
    string PollToken)
{
}

/// <summary>二维码登录状态查询结果。</summary>
/// <param name="SessionId">二维码登录会话 ID。</param>
/// <param name="ClientType">客户端类型。</param>
/// <param name="Status">会话状态。</param>
/// <param name="ExpiresAt">过期时间。</param>
/// <param name="LoginResult">确认后返回的登录结果；未确认时为 null。</param>
public sealed record QrLoginSessionStatusResult(
    string SessionId,
    string ClientType,
    string Status,
    DateTimeOffset? ExpiresAt,
    AuthLoginResult? LoginResult)
{
}

/// <summary>
/// Holds the response payload as a JsonElement together with the session cookie that came with it.
/// A JsonElement read from a JsonDocument stops being valid once that document is disposed, so Data
/// must come from JsonElement.Clone() or from a document that outlives this record. SessionCookie
/// is nullable, so callers have to check it for null before using it.
/// </summary>
internal sealed record ApiEnvelope(JsonElement Data, string? SessionCookie);
