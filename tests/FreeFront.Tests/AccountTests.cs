/*
 * Tests sign-in, registration, email confirmation, Telegram notices and password recovery against
 * one running program per class. Its settings send mail to a local SMTP stub and Telegram calls to
 * a local HTTP stub, require email confirmation and allow two bad passwords. Every test shares
 * that program and its database, so each one registers its own email address, and tests that
 * change a setting restore it in a finally block. Errors are read through Error, which checks the
 * status and returns the JSON "message" field.
 */
using System.Net;
using System.Text.RegularExpressions;
using static FreeFront.Tests.FreeFrontHost;

namespace FreeFront.Tests;

/// <summary>Вход, регистрация и пароли, с почтой и Telegram через стенды (задачи 5-7, 21, 22).</summary>
public class AccountTests(AccountTests.Fixture fixture) : IClassFixture<AccountTests.Fixture>
{
    /// <summary>
    /// xUnit creates this once for the class, and Dispose stops the program before the stubs it
    /// talks to.
    /// </summary>
    public sealed class Fixture : IDisposable
    {
        public readonly StubsFixture Stubs = new();
        public readonly FreeFrontHost Host;

        public Fixture()
        {
            Host = new Host(Stubs);
        }

        public void Dispose()
        {
            Host.Dispose();
            Stubs.Dispose();
        }
    }

    /// <summary>
    /// TGIdAdmin lists two chat ids separated by a semicolon, and the Telegram test below expects
    /// one message per id.
    /// </summary>
    private class Host(StubsFixture stubs) : FreeFrontHost(
        ("EmailSMTPServer", "127.0.0.1"), ("EmailSMTPPort", stubs.SmtpPort.ToString()),
        ("TGApiUrl", $"http://127.0.0.1:{stubs.TelegramPort}"), ("TGEnable", "true"), ("TGIdAdmin", "111;222"),
        ("TGNewRegister", "true"), ("SecurNeedConfirmEmail", "true"), ("SecurBadPassCount", "2"));

    private FreeFrontHost host => fixture.Host;

    /// <summary>
    /// confirm defaults to the password, so only the mismatch test passes a different value.
    /// </summary>
    private Task<HttpResponseMessage> Register(string email, string password = "secret1", string? confirm = null, string returnUrl = "") =>
        host.Client().PostAsync("/api/v1/account/register",
            Form(("Email", email), ("Password", password), ("PasswordConfirm", confirm ?? password), ("Name", "Тест"), ("ReturnUrl", returnUrl)));

    private Task<HttpResponseMessage> Login(string email, string password) =>
        host.Client().PostAsync("/api/v1/account/login", Form(("Email", email), ("Password", password)));

    [Fact]
    public async Task AdminSignsInAndOut()
    {
        // SignIn asserts a 200 on login and returns a client holding the auth cookie; after logout
        // the same client must get 401 on both calls.
        var admin = await host.SignIn("login@mail.com");
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/v1/account/itsauthorize")).StatusCode);
        // getrole answers with a JSON string, hence the quotes in the expected value.
        Assert.Equal("\"admin\"", await admin.GetStringAsync("/api/v1/account/getrole"));
        Assert.Equal("1", await admin.GetStringAsync("/api/v1/account/getid"));
        Assert.Equal("login@mail.com", (await Json(await admin.GetAsync("/api/v1/account/getmyprofile")))["email"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/v1/account/logout")).StatusCode);
        Assert.Equal("Пользователь не авторизован", await Error(await admin.GetAsync("/api/v1/account/itsauthorize"), HttpStatusCode.Unauthorized));
        Assert.Equal("Ошибка авторизации", await Error(await admin.GetAsync("/api/v1/account/getrole"), HttpStatusCode.Unauthorized));
    }

    [Fact]
    public async Task SignInRefusesEmptyFieldsUnknownAndBlockedUsers()
    {
        Assert.Equal("Заполните верно все поля", await Error(await Login("login@mail.com", ""), HttpStatusCode.BadRequest));
        Assert.Equal("Пользователь не найден", await Error(await Login("nobody@mail.com", "login"), HttpStatusCode.NotFound));
        // A blocked account gets 404, the same status as an unknown one, but with its own message.
        Assert.Equal("Пользователь заблокирован", await Error(await Login("login4@mail.com", "login"), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task BadPasswordsLockTheUserUntilTheBlockedTimeIsOver()
    {
        await Json(await Register("lock@mail.com"));
        // With SecurBadPassCount at 2, the first two wrong passwords give plain 400s and the third
        // reports too many attempts. After that even the right password is refused as blocked.
        Assert.Equal(HttpStatusCode.BadRequest, (await Login("lock@mail.com", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Login("lock@mail.com", "wrong")).StatusCode);
        Assert.Equal("Превышено допустимое количество попыток входа", await Error(await Login("lock@mail.com", "wrong"), HttpStatusCode.BadRequest));
        Assert.Equal("Пользователь заблокирован", await Error(await Login("lock@mail.com", "secret1"), HttpStatusCode.NotFound));

        // A blocked time of 0 ends the lock at once, so the right password works again.
        await host.SaveSettings(("SecurBadPassBlockedTime", "0"));
        Assert.Equal(HttpStatusCode.OK, (await Login("lock@mail.com", "secret1")).StatusCode);

        await Json(await Register("typo@mail.com"));
        // The order is two wrong, one right, two wrong, one right. A successful sign-in in between
        // keeps the user from reaching a third wrong attempt in a row, so no lock happens.
        foreach (var password in new[] { "wrong", "wrong", "secret1", "wrong", "wrong", "secret1" })
        {
            Assert.Equal(password == "wrong" ? HttpStatusCode.BadRequest : HttpStatusCode.OK, (await Login("typo@mail.com", password)).StatusCode);
        }
    }

    [Fact]
    public async Task RegisteredUserSignsInAsUser()
    {
        Assert.Equal("user", (await Json(await Register("new@mail.com")))["role"]!.GetValue<string>());
        var user = await host.SignIn("new@mail.com", "secret1");
        Assert.Equal("\"user\"", await user.GetStringAsync("/api/v1/account/getrole"));

        // A return URL pointing to another site is not followed; the answer redirects to the site
        // root instead.
        var back = await Register("back@mail.com", returnUrl: "https://example.org/");
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        Assert.Equal("/", back.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task RegisterRefusesBadPasswordsTakenEmailAndClosedRegistration()
    {
        Assert.Equal("Пароли не совпадают", await Error(await Register("a@mail.com", "secret1", "secret2"), HttpStatusCode.BadRequest));
        Assert.Equal("Короткий пароль", await Error(await Register("a@mail.com", "abc"), HttpStatusCode.BadRequest));
        Assert.Equal("Пользователь с данным email уже зарегистрирован", await Error(await Register("login@mail.com"), HttpStatusCode.BadRequest));
        await host.SaveSettings(("SecurEnableRegistered", "false"));
        try
        {
            Assert.Equal("Регистрация на сайте запрещена", await Error(await Register("a@mail.com"), HttpStatusCode.BadRequest));
        }
        finally
        {
            await host.SaveSettings(("SecurEnableRegistered", "true"));
        }
    }

    [Fact]
    public async Task RegisterMailsTheLinkThatConfirmsTheEmail()
    {
        await Json(await Register("confirm@mail.com"));
        // Takes the first href in the confirmation mail caught by the SMTP stub, which must point
        // at this host's confirmemail endpoint.
        var link = Regex.Match(fixture.Stubs.Mail("confirm@mail.com").HtmlBody!, "href=\"([^\"]+)\"").Groups[1].Value;
        Assert.StartsWith($"{host.Address}api/v1/account/confirmemail/", link);

        var admin = await host.SignIn("login@mail.com");
        var user = (await Json(await admin.GetAsync("/api/v1/users/find?name=confirm@mail.com")))[0]!;
        Assert.False(user["itsEmailConfirmed"]!.GetValue<bool>());
        // Opening the link anonymously redirects and flips itsEmailConfirmed from false to true.
        Assert.Equal(HttpStatusCode.Redirect, (await host.Client().GetAsync(link)).StatusCode);
        user = (await Json(await admin.GetAsync("/api/v1/users/find?name=confirm@mail.com")))[0]!;
        Assert.True(user["itsEmailConfirmed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task RegisterNotifiesEachTelegramAdmin()
    {
        await Json(await Register("telegram@mail.com"));
        // Only messages mentioning this address are counted, since other registrations in the
        // class also reach the stub.
        var messages = fixture.Stubs.TelegramMessages().Where(x => x.Contains("telegram@mail.com")).ToArray();
        Assert.Equal(2, messages.Length);
        Assert.Contains(messages, x => x.Contains("\"chat_id\":111"));
        Assert.Contains(messages, x => x.Contains("\"chat_id\":222"));

        // With an empty bot key, registration must still succeed and return the user role.
        await host.SaveSettings(("TGBotKey", ""));
        try
        {
            Assert.Equal("user", (await Json(await Register("nokey@mail.com")))["role"]!.GetValue<string>());
        }
        finally
        {
            await host.SaveSettings(("TGBotKey", "123456:BOT_TOKEN"));
        }
    }

    [Fact]
    public async Task RestoredTemporaryPasswordSignsInAndIsChanged()
    {
        await Json(await Register("restore@mail.com"));
        var restore = await host.Client().PostAsync("/api/v1/account/restorepassword", Form(("Email", "restore@mail.com")));
        Assert.Equal(HttpStatusCode.OK, restore.StatusCode);
        // The temporary password is the run of non-space characters after "FreeFront: " in the
        // mail body.
        var temporary = Regex.Match(fixture.Stubs.Mail("restore@mail.com").HtmlBody!, @"FreeFront: (\S+)").Groups[1].Value;

        var user = await host.SignIn("restore@mail.com", temporary);
        var change = await user.PostAsync("/api/v1/account/changepassword", Form(("Password", temporary), ("PasswordNew", "changed1")));
        Assert.Equal(HttpStatusCode.OK, change.StatusCode);
        await host.SignIn("restore@mail.com", "changed1");
        // After the change, the temporary password no longer signs in.
        Assert.Equal(HttpStatusCode.BadRequest, (await Login("restore@mail.com", temporary)).StatusCode);

        restore = await host.Client().PostAsync("/api/v1/account/restorepassword", Form(("Email", "restore@mail.com"), ("ReturnUrl", "https://example.org/")));
        Assert.Equal("/", restore.Headers.Location!.OriginalString);
        // A freshly freed port has no SMTP server behind it, so sending the restore mail fails and
        // the endpoint answers 500.
        await host.SaveSettings(("EmailSMTPPort", FreePort().ToString()));
        try
        {
            Assert.Equal(HttpStatusCode.InternalServerError, (await host.Client().PostAsync("/api/v1/account/restorepassword", Form(("Email", "restore@mail.com")))).StatusCode);
        }
        finally
        {
            await host.SaveSettings(("EmailSMTPPort", fixture.Stubs.SmtpPort.ToString()));
        }
    }
}
