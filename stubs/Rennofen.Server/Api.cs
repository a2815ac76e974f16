// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;

namespace Rennofen.Server;

/// <summary>
/// The response envelope: {"code":200,"msg":...,"data":...}. Business errors are HTTP 200 with
/// another code and a message for the user; a call that needs a user and has none gets HTTP 401.
/// </summary>
public static class Api
{
    public static IResult Ok(object? data = null) => Results.Json(new { code = 200, msg = "success", data });

    public static IResult Fail(int code, string msg, string? errorCode = null) =>
        Results.Json(new { code, msg, errorCode });

    public static IResult Unauthorized() => Results.Json(new { code = 401, msg = "请先登录。" }, statusCode: 401);

    public static Guid? UserId(HttpContext context) =>
        Guid.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    /// <summary>
    /// Lets only a signed-in user through to the endpoints; anyone else gets Unauthorized().
    /// </summary>
    public static TBuilder SignedIn<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) => UserId(context.HttpContext) is null ? Unauthorized() : await next(context));
}

/// <summary>
/// A hub that only signed-in users reach (ServerApp refuses the others); UserId is the caller's.
/// </summary>
public abstract class SignedInHub : Hub
{
    protected Guid UserId => Guid.Parse(Context.UserIdentifier!);
}
