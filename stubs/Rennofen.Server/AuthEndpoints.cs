// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Rennofen.Server;

/// <summary>
/// Sign-in: password and phone-code login, registration, QR login (with the scan and confirm
/// calls of the phone app), token refresh, user detail and logout.
/// </summary>
public static partial class AuthEndpoints
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CodeRetryAfter = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan QrLifetime = TimeSpan.FromMinutes(2);

    public static void Map(WebApplication app, ServerState state)
    {
        app.MapPost("/api/app/auth/login", (LoginRequest body, HttpContext context) =>
        {
            lock (state.Sync)
            {
                var account = body.Username?.Trim() ?? string.Empty;
                var user = state.Users.FirstOrDefault(item =>
                    string.Equals(item.Email, account, StringComparison.OrdinalIgnoreCase) ||
                    (item.Phone is not null && item.Phone == account));
                if (user is null || user.Password != body.Password)
                {
                    return Api.Fail(400, "账号或密码错误");
                }

                return SignIn(context, state.StartSession(user));
            }
        });

        app.MapPost("/api/app/auth/phone/send-login-code", (PhoneRequest body) =>
            SendCode(state, "login", body.PhoneNumber, registered: true));

        app.MapPost("/api/app/auth/phone/send-register-code", (PhoneRequest body) =>
            SendCode(state, "register", body.PhoneNumber, registered: false));

        app.MapPost("/api/app/auth/phone/login", (PhoneLoginRequest body, HttpContext context) =>
        {
            lock (state.Sync)
            {
                var phone = body.PhoneNumber ?? string.Empty;
                if (!TakeCode(state, "login", phone, body.Code))
                {
                    return Api.Fail(400, "验证码错误或已过期");
                }

                var user = state.Users.FirstOrDefault(item => item.Phone == phone);
                return user is null
                    ? Api.Fail(404, "该手机号未注册")
                    : SignIn(context, state.StartSession(user));
            }
        });

        app.MapPost("/api/app/auth/register", (RegisterRequest body) =>
        {
            lock (state.Sync)
            {
                var email = body.Email?.Trim() ?? string.Empty;
                var phone = string.IsNullOrWhiteSpace(body.PhoneNumber) ? null : body.PhoneNumber.Trim();
                if (!EmailPattern().IsMatch(email))
                {
                    return Api.Fail(400, "请输入正确的邮箱");
                }

                if ((body.Password ?? string.Empty).Length < 8)
                {
                    return Api.Fail(400, "密码至少 8 位");
                }

                if (state.Users.Any(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase)) ||
                    (phone is not null && state.Users.Any(user => user.Phone == phone)))
                {
                    return Api.Fail(409, "该账号已注册");
                }

                if (phone is not null && (email != phone + "@rennofen.phone.local" || !TakeCode(state, "register", phone, body.PhoneCode)))
                {
                    return Api.Fail(400, "验证码错误或已过期");
                }

                var created = new UserAccount
                {
                    Id = Guid.NewGuid(),
                    Email = email,
                    Phone = phone,
                    Password = body.Password!,
                    Nickname = string.IsNullOrWhiteSpace(body.Nickname) ? "RennoFen 用户" : body.Nickname.Trim(),
                    LevelTitle = "新人",
                    SpCode = "RF" + RandomNumberGenerator.GetInt32(20000, 99999)
                };
                state.Users.Add(created);
                return Api.Ok();
            }
        });

        app.MapPost("/api/app/auth/qr-login/sessions", (QrCreateRequest body) =>
        {
            lock (state.Sync)
            {
                var session = new QrLoginSession(Guid.NewGuid(), body.ClientType ?? "pc-web", ServerState.NewSecret(), DateTimeOffset.UtcNow.Add(QrLifetime));
                state.QrSessions[session.Id] = session;
                return Api.Ok(new
                {
                    sessionId = session.Id,
                    clientType = session.ClientType,
                    qrPayload = "rennofen://qr-login?sessionId=" + session.Id,
                    expiresAt = session.ExpiresAt,
                    expiresInSeconds = (int)QrLifetime.TotalSeconds,
                    pollIntervalMs = 1500,
                    pollToken = session.PollToken
                });
            }
        });

        app.MapGet("/api/app/auth/qr-login/sessions/{sessionId:guid}", (Guid sessionId, string? pollToken, HttpContext context) =>
        {
            lock (state.Sync)
            {
                if (!state.QrSessions.TryGetValue(sessionId, out var session) || session.PollToken != pollToken)
                {
                    return Api.Fail(404, "二维码不存在");
                }

                if (IsExpired(session))
                {
                    return Results.Json(new { code = 410, msg = "二维码已过期" }, statusCode: 410);
                }

                // The login result is handed out once; later polls see the session consumed.
                var login = session.Status == "confirmed" ? session.Login : null;
                var body = new { sessionId = session.Id, clientType = session.ClientType, status = session.Status, expiresAt = session.ExpiresAt, loginResult = login };
                if (login is null)
                {
                    return Api.Ok(body);
                }

                session.Status = "consumed";
                session.Login = null;
                return SignIn(context, login, body);
            }
        });

        // The phone app's side of QR login: a signed-in user scans, then confirms.
        app.MapPost("/api/app/auth/qr-login/sessions/{sessionId:guid}/{action:regex(^(scan|confirm)$)}", (Guid sessionId, string action, HttpContext context) =>
        {
            lock (state.Sync)
            {
                if (!state.QrSessions.TryGetValue(sessionId, out var session) || IsExpired(session))
                {
                    return Api.Fail(404, "二维码已失效");
                }

                var allowed = action == "scan" ? session.Status == "pending" : session.Status is "pending" or "scanned";
                if (!allowed)
                {
                    return Api.Fail(409, "二维码状态已变化");
                }

                session.Status = action == "scan" ? "scanned" : "confirmed";
                if (action == "confirm")
                {
                    session.Login = state.StartSession(state.FindUser(Api.UserId(context)!.Value)!);
                }

                return Api.Ok(new { sessionId = session.Id, status = session.Status });
            }
        }).SignedIn();

        app.MapPost("/api/app/auth/refresh", (RefreshRequest body, HttpContext context) =>
        {
            lock (state.Sync)
            {
                var session = state.Sessions.Values.FirstOrDefault(item => !item.Revoked && item.RefreshToken == body.RefreshToken);
                if (session is null || string.IsNullOrEmpty(body.RefreshToken))
                {
                    return Api.Fail(401, "登录已失效，请重新登录", "REFRESH_INVALID");
                }

                session.RefreshToken = ServerState.NewSecret();
                return SignIn(context, state.IssueTokens(session));
            }
        });

        app.MapGet("/api/app/user/{userId:guid}", (Guid userId) =>
        {
            lock (state.Sync)
            {
                return state.FindUser(userId) is { } user ? Api.Ok(user.ToPublic()) : Api.Fail(404, "用户不存在");
            }
        }).SignedIn();

        app.MapPost("/api/app/auth/logout", (HttpContext context) =>
        {
            lock (state.Sync)
            {
                state.Sessions[context.User.FindFirst("sid")!.Value].Revoked = true;
            }

            context.Response.Cookies.Delete(ServerState.SessionCookieName);
            return Api.Ok();
        }).SignedIn();
    }

    private static IResult SignIn(HttpContext context, LoginResult login, object? body = null)
    {
        context.Response.Cookies.Append(ServerState.SessionCookieName, login.SessionId, new CookieOptions { HttpOnly = true, Path = "/" });
        return Api.Ok(body ?? login);
    }

    private static IResult SendCode(ServerState state, string purpose, string? phoneNumber, bool registered)
    {
        var phone = phoneNumber?.Trim() ?? string.Empty;
        if (!PhonePattern().IsMatch(phone))
        {
            return Api.Fail(400, "请输入正确的手机号");
        }

        lock (state.Sync)
        {
            if (state.Users.Any(user => user.Phone == phone) != registered)
            {
                return registered
                    ? Api.Fail(404, "该手机号未注册")
                    : Api.Fail(409, "该手机号已注册");
            }

            var now = DateTimeOffset.UtcNow;
            if (state.PhoneCodes.TryGetValue((purpose, phone), out var sent) && now - sent.SentAt < CodeRetryAfter)
            {
                return Api.Fail(429, "验证码发送过于频繁，请稍后再试");
            }

            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            state.PhoneCodes[(purpose, phone)] = new PhoneCode(code, now.Add(CodeLifetime), now);
            // The development server hands the code back so the client can fill it in.
            return Api.Ok(new
            {
                phoneNumber = phone,
                expiresInSeconds = (int)CodeLifetime.TotalSeconds,
                retryAfterSeconds = (int)CodeRetryAfter.TotalSeconds,
                debugCode = code
            });
        }
    }

    /// <summary>
    /// True when the code matches a live one, which is then used up. Call under Sync.
    /// </summary>
    private static bool TakeCode(ServerState state, string purpose, string phone, string? code)
    {
        if (!state.PhoneCodes.TryGetValue((purpose, phone), out var sent) || sent.Code != code?.Trim() || sent.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return false;
        }

        state.PhoneCodes.Remove((purpose, phone));
        return true;
    }

    private static bool IsExpired(QrLoginSession session) =>
        session.Status is not ("confirmed" or "consumed") && session.ExpiresAt <= DateTimeOffset.UtcNow;

    [GeneratedRegex("^1[3-9]\\d{9}$")]
    private static partial Regex PhonePattern();

    [GeneratedRegex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")]
    private static partial Regex EmailPattern();

    public sealed record LoginRequest(string? Username, string? Password);

    public sealed record PhoneRequest(string? PhoneNumber);

    public sealed record PhoneLoginRequest(string? PhoneNumber, string? Code);

    public sealed record RegisterRequest(string? Email, string? Password, string? Nickname, string? PhoneNumber, string? PhoneCode, string? InviteCode);

    public sealed record QrCreateRequest(string? ClientType, string? DeviceName, string? ReturnUrl);

    public sealed record RefreshRequest(string? RefreshToken);
}
