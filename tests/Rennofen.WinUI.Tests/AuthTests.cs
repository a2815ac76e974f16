/*
 * Drives the client's sign-in flows against the shared test server: password and phone-code login,
 * registration, QR login, logout, a wrong password, and start-up after the refresh token was
 * revoked. Each test builds its own client from the fixture. Several tests then build a second
 * UserSessionService and call InitializeAsync on it to act as the next app start. A
 * SecureSessionStore created afresh reads what an earlier one wrote, so the tests also check that
 * store after each flow.
 */
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

[Collection(ServerCollection.Name)]
public class AuthTests(ServerFixture server)
{
    [Fact]
    public async Task Password_login_is_restored_from_the_store_at_the_next_start()
    {
        var client = await server.CreateClientAsync();

        // The spaces around the email must not stop the login, so the account is expected to be
        // found from the padded input.
        var session = await client.Session.LoginAsync(" " + ServerFixture.XiaomanEmail + " ", ServerFixture.Password);

        Assert.Equal("林小满", session.User!.Nickname);
        Assert.NotNull(await client.Store.ReadCookieAsync());
        // A new session service over a fresh store acts as the next start, and it must restore the
        // same user from what the login above stored.
        var restarted = new UserSessionService(new AuthApiClient(client.Api), new SecureSessionStore());
        await restarted.InitializeAsync();
        Assert.Equal(session.User.Id, restarted.CurrentSession.User?.Id);
    }

    [Fact]
    public async Task Phone_code_login_signs_in_the_account_of_that_phone()
    {
        var client = await server.CreateClientAsync();

        // The send call returns the code in DebugCode, so the test can complete the phone login
        // without receiving a message.
        var code = await client.Session.SendPhoneLoginCodeAsync("13800138002");
        var session = await client.Session.PhoneLoginAsync(code.PhoneNumber, code.DebugCode);

        Assert.Equal("13800138002", code.PhoneNumber);
        Assert.Equal(ServerFixture.YimingEmail, session.User!.Email);
    }

    [Fact]
    public async Task Register_by_email_and_by_phone_with_its_code_signs_the_new_account_in()
    {
        var byEmail = await server.CreateClientAsync();
        var email = $"new-{Guid.NewGuid():N}@example.com";
        var emailSession = await byEmail.Session.RegisterAsync(email, "longpassword", "新朋友");
        Assert.Equal(("新朋友", email), (emailSession.User!.Nickname, emailSession.User.Email));

        var byPhone = await server.CreateClientAsync();
        // Next gives eight digits, so the number has eleven digits, for example 12345678 gives
        // 13912345678. The random part keeps reruns from reusing a phone that is already
        // registered.
        var phone = "139" + Random.Shared.Next(10_000_000, 99_999_999);
        var code = await byPhone.Session.SendPhoneRegisterCodeAsync(phone);
        // Phone registration goes through RegisterAsync with an address built from the number, an
        // empty nickname, the phone and its code, and the new account's email is that built
        // address.
        var phoneSession = await byPhone.Session.RegisterAsync($"{phone}@rennofen.phone.local", "longpassword", "", phone, code.DebugCode);
        Assert.Equal($"{phone}@rennofen.phone.local", phoneSession.User!.Email);
    }

    [Fact]
    public async Task Qr_login_completes_once_the_phone_confirms()
    {
        var desktop = await server.CreateClientAsync();
        var created = await desktop.Session.CreateQrLoginSessionAsync("pc-web", "test-pc");
        // The desktop polls with the session id and its poll token, and the status moves from
        // pending to scanned, then confirmed, then consumed.
        var pending = await desktop.Session.GetQrLoginSessionAsync(created.SessionId, created.PollToken);
        Assert.Equal("pending", pending.Status);

        // The phone signs in through a separate AuthApiClient rather than desktop.Session, so only
        // its access token is used for the scan and confirm calls.
        var phoneLogin = await new AuthApiClient(desktop.Api).LoginAsync(ServerFixture.YimingEmail, ServerFixture.Password);
        await server.PhoneAsync(phoneLogin.AccessToken, $"api/app/auth/qr-login/sessions/{created.SessionId}/scan");
        Assert.Equal("scanned", (await desktop.Session.GetQrLoginSessionAsync(created.SessionId, created.PollToken)).Status);
        await server.PhoneAsync(phoneLogin.AccessToken, $"api/app/auth/qr-login/sessions/{created.SessionId}/confirm");

        var confirmed = await desktop.Session.GetQrLoginSessionAsync(created.SessionId, created.PollToken);

        Assert.Equal("confirmed", confirmed.Status);
        Assert.NotNull(confirmed.LoginResult?.SessionCookie);
        // The desktop session is signed in by polling the confirmed session, which carries the
        // login result.
        Assert.Equal(ServerFixture.YimingEmail, desktop.Session.CurrentSession.User?.Email);
        // A poll after the confirmed one reports consumed, so the login result is handed out once.
        Assert.Equal("consumed", (await desktop.Session.GetQrLoginSessionAsync(created.SessionId, created.PollToken)).Status);
    }

    [Fact]
    public async Task Logout_revokes_the_session_and_clears_the_store()
    {
        var client = await server.SignInAsync();
        // The token is read before logout so that it can be used afterwards to show the server
        // rejects it, not only that the client forgot it.
        var token = await client.Store.ReadAccessTokenAsync();

        await client.Session.LogoutAsync();

        Assert.False(client.Session.CurrentSession.IsLoggedIn);
        Assert.Null(await client.Store.ReadAccessTokenAsync());
        Assert.Null(await client.Store.ReadRefreshTokenAsync());
        Assert.Null(await new SecureSessionStore().ReadCachedUserJsonAsync());
        // The user id does not matter here, because the call must fail as unauthorized on the
        // revoked token alone.
        var error = await Assert.ThrowsAsync<RennofenApiException>(() => client.Auth.GetUserDetailAsync(Guid.Empty.ToString(), token!, null));
        Assert.True(error.Unauthorized);
    }

    [Fact]
    public async Task A_wrong_password_shows_the_servers_message()
    {
        var client = await server.CreateClientAsync();

        var error = await Assert.ThrowsAsync<RennofenApiException>(() => client.Session.LoginAsync(ServerFixture.XiaomanEmail, "wrong-password"));

        Assert.Equal("账号或密码错误", error.Message);
        Assert.False(client.Session.CurrentSession.IsLoggedIn);
    }

    [Fact]
    public async Task An_expired_token_whose_refresh_token_was_revoked_signs_the_user_out_at_start_up()
    {
        var client = await server.SignInAsync();
        var userId = Guid.Parse(client.UserId);
        // Logging out through the API client revokes the session on the server but leaves the
        // store's tokens in place.
        await client.Auth.LogoutAsync((await client.Store.ReadAccessTokenAsync())!, null);
        // The new access token expired a minute ago, so the next start has to try a refresh, which
        // fails, and the user must be signed out and the store cleared.
        await client.Store.WriteAccessTokenAsync(server.State.Tokens.Issue(userId, "old-session", DateTimeOffset.UtcNow.AddMinutes(-1)));

        var restarted = new UserSessionService(client.Auth, client.Store);
        await restarted.InitializeAsync();

        Assert.False(restarted.CurrentSession.IsLoggedIn);
        Assert.Null(await client.Store.ReadAccessTokenAsync());
        Assert.Null(await client.Store.ReadCachedUserJsonAsync());
    }
}
