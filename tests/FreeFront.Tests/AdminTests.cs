/*
 * Tests admin features against one shared program: page-view analytics, user management, settings,
 * the generated API description and file logging. CORS is tested in a second class that starts its
 * own program with CORS enabled. Each check signs in through fresh clients, so roles never share a
 * session, and settings changed along the way are put back so later tests see the defaults.
 */
using System.Net;
using System.Text.Json.Nodes;
using static FreeFront.Tests.FreeFrontHost;

namespace FreeFront.Tests;

/// <summary>Аналитика, пользователи, настройки, документация API и логи (задачи 4, 13, 14, 18, 20).</summary>
public class AdminTests(FreeFrontHost host) : IClassFixture<FreeFrontHost>
{
    [Fact]
    public async Task VisitsAreCountedPerUrlAndDayForTheAdmin()
    {
        // Makes two anonymous visits to a URL with a query no other test uses, so its counter for
        // today is exactly 2.
        await host.Client().GetAsync("/login?from=analytics");
        await host.Client().GetAsync("/login?from=analytics");
        var admin = await host.SignIn("login@mail.com");
        var views = (await Json(await admin.GetAsync("/api/v1/analitics/get"))).AsArray();
        var visit = views.Single(x => x!["urlShort"]!.GetValue<string>() == "/login?from=analytics")!;
        Assert.Equal(2, visit["views"]!.GetValue<int>());
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd"), visit["dateShort"]!.GetValue<string>());
        // With startDate set to today, that URL still comes back exactly once, as one row per URL
        // and day.
        Assert.Single((await Json(await admin.GetAsync($"/api/v1/analitics/get?startDate={DateTime.Now:yyyy-MM-dd}"))).AsArray(), x => x!["urlShort"]!.GetValue<string>() == "/login?from=analytics");

        // takeDays=2 yields two day entries, and the first must already include the two visits
        // above.
        var days = (await Json(await admin.GetAsync("/api/v1/analitics/getviews?takeDays=2"))).AsArray();
        Assert.Equal(2, days.Count);
        Assert.True(days[0]!["views"]!.GetValue<int>() >= 2);

        // A signed-in ordinary user is refused for lack of rights, while an anonymous client is
        // refused as an unknown user; both get 401.
        Assert.Equal("Не достаточно прав доступа", await Error(await (await host.SignIn("login3@mail.com")).GetAsync("/api/v1/analitics/get"), HttpStatusCode.Unauthorized));
        Assert.Equal("Пользователь не найден", await Error(await host.Client().GetAsync("/api/v1/analitics/getviews?takeDays=1"), HttpStatusCode.Unauthorized));
    }

    [Fact]
    public async Task UserIsSavedFoundBlockedAndRemovedByTheAdmin()
    {
        var admin = await host.SignIn("login@mail.com");
        // The password is sent as plain text in PasswordHash, and the sign-in below shows that
        // login accepts it afterwards.
        var user = await Json(await admin.PostAsync("/api/v1/users/save",
            Form(("Name", "Иван"), ("Email", "ivan@mail.com"), ("PasswordHash", "secret1"), ("Avatar", "/ivan.png"), ("Role", "author"))));
        var id = user["id"]!.ToString();
        Assert.Equal("\"author\"", await (await host.SignIn("ivan@mail.com", "secret1")).GetStringAsync("/api/v1/account/getrole"));

        // Sending back the returned passwordHash keeps the old password valid, while sending a new
        // plain value in the next save replaces it.
        var edit = Form(("Id", id), ("Name", "Иван Петров"), ("Email", "ivan@mail.com"), ("PasswordHash", user["passwordHash"]!.GetValue<string>()), ("Avatar", "/ivan.png"), ("Role", "author"));
        await Json(await admin.PostAsync("/api/v1/users/save", edit));
        Assert.Equal("Иван Петров", (await Json(await admin.GetAsync($"/api/v1/users/getsingle?id={id}")))["name"]!.GetValue<string>());
        await host.SignIn("ivan@mail.com", "secret1");
        await Json(await admin.PostAsync("/api/v1/users/save", Form(("Id", id), ("Name", "Иван"), ("Email", "ivan@mail.com"), ("PasswordHash", "secret2"), ("Avatar", "/ivan.png"), ("Role", "author"))));
        await host.SignIn("ivan@mail.com", "secret2");
        // With take=1 the just-saved user comes first, and a search by part of the name finds it.
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/users/get?take=1")))[0]!["id"]!.ToString());
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/users/find?name=ivan")))[0]!["id"]!.ToString());
        // Counts five unblocked users, the one just added included.
        Assert.Equal("5", await admin.GetStringAsync("/api/v1/users/getcount?blocked=false"));

        // Once blocked, the user appears in the blocked list and its login is answered with 404.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/users/blocked?id={id}&blocked=true")).StatusCode);
        Assert.Contains((await Json(await admin.GetAsync("/api/v1/users/get?blocked=true"))).AsArray(), x => x!["id"]!.ToString() == id);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().PostAsync("/api/v1/account/login", Form(("Email", "ivan@mail.com"), ("Password", "secret1")))).StatusCode);

        // After removal, getsingle reports the user as not found.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/users/remove?id={id}")).StatusCode);
        Assert.Equal("Пользователь не найден", await Error(await admin.GetAsync($"/api/v1/users/getsingle?id={id}"), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task UsersRefuseOthersThanTheAdminShortNamesAndTakenEmails()
    {
        var admin = await host.SignIn("login@mail.com");
        var moderator = await host.SignIn("login1@mail.com");
        // A moderator account is refused on both listing and removal.
        Assert.Equal("Доступ только администраторам", await Error(await moderator.GetAsync("/api/v1/users/get"), HttpStatusCode.Unauthorized));
        Assert.Equal("Доступ только администраторам", await Error(await moderator.GetAsync("/api/v1/users/remove?id=1"), HttpStatusCode.Unauthorized));
        // A two-letter search is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/users/find?name=lo")).StatusCode);
        // No Id means a new user, so reusing an existing email is refused.
        var taken = Form(("Name", "Копия"), ("Email", "login@mail.com"), ("PasswordHash", "secret1"), ("Avatar", "/a.png"));
        Assert.Equal("Пользователь с данным Email уже существует", await Error(await admin.PostAsync("/api/v1/users/save", taken), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task SettingsAreReadWithoutTheSharedGroupAndSavedToTheFile()
    {
        var admin = await host.SignIn("login@mail.com");
        var groups = (await Json(await admin.GetAsync("/api/v1/settings/get"))).AsArray();
        // The settings list hides the shared group and the connection string.
        Assert.DoesNotContain(groups, x => x!["name"]!.GetValue<string>() == "shared");
        Assert.Contains(groups, x => x!["settings"]!.AsArray().Any(s => s!["key"]!.GetValue<string>() == "GeneralName"));
        Assert.DoesNotContain(groups, x => x!["settings"]!.AsArray().Any(s => s!["key"]!.GetValue<string>() == "CONNECTION_STRING"));

        await host.SaveSettings(("GeneralName", "Мой сайт"));
        try
        {
            // The saved value lands in the copied settings.xml and shows at once in the home page
            // title.
            Assert.Contains(">Мой сайт</setting>", File.ReadAllText(Path.Combine(host.ContentPath, "AppData", "settings.xml")));
            Assert.Contains("<title>Главная страница - Мой сайт</title>", await host.Client().GetStringAsync("/"));
        }
        finally
        {
            await host.SaveSettings(("GeneralName", "FreeFront"));
        }
        Assert.Equal("Доступ только администраторам", await Error(await (await host.SignIn("login3@mail.com")).GetAsync("/api/v1/settings/get"), HttpStatusCode.Unauthorized));
    }

    [Fact]
    public async Task ApiDocsListTheApiUnderItsTitle()
    {
        // Anonymous clients get the description under the v1 group, with its title, its
        // description and the API paths.
        var docs = await Json(await host.Client().GetAsync("/swagger/v1/swagger.json"));
        Assert.Equal("FreeFront API", docs["info"]!["title"]!.GetValue<string>());
        Assert.Equal("API системы управления контентом FreeFront", docs["info"]!["description"]!.GetValue<string>());
        var paths = docs["paths"]!.AsObject().Select(x => x.Key).ToArray();
        Assert.Contains("/api/v1/posts/get", paths);
        Assert.Contains("/api/v1/account/login", paths);
        Assert.Equal(HttpStatusCode.OK, (await host.Client().GetAsync("/swagger/index.html")).StatusCode);
    }

    [Fact]
    public async Task RequestsAndThrownExceptionsAreLogged()
    {
        await host.Client().GetAsync("/?logged=1");
        // A register form with only a name makes the server throw on the null password. The answer
        // is 500, and the exception text is logged as an error.
        var thrown = await host.Client().PostAsync("/api/v1/account/register", Form(("Name", "Без пароля")));
        Assert.Equal(HttpStatusCode.InternalServerError, thrown.StatusCode);
        // Log files sit under Logs in the content folder, named by the current short date with
        // slashes replaced by dots; entries are separated by semicolons.
        var log = File.ReadAllText(Path.Combine(host.ContentPath, "Logs", DateTime.Now.ToShortDateString().Replace("/", ".") + ".log"));
        Assert.Contains(";Info;GET: /;System", log);
        Assert.Contains(";Error;Ошибка: Value cannot be null. (Parameter 'password')", log);
    }
}

/// <summary>CORS, включённый настройками (задача 19).</summary>
public class CorsTests(CorsTests.Host host) : IClassFixture<CorsTests.Host>
{
    /// <summary>
    /// Turns CORS on with two comma-separated allowed origins.
    /// </summary>
    public class Host() : FreeFrontHost(("APIEnableCORS", "true"), ("APICORSOrigins", "http://allowed.example,http://other.example"));

    [Fact]
    public async Task ApiAnswersCarryCorsHeadersForTheGivenOrigins()
    {
        // Sends one request with the given Origin header and returns the single
        // Access-Control-Allow-Origin value, or null when the header is absent.
        async Task<string?> AllowedOrigin(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/postcategories/getcount");
            request.Headers.Add("Origin", origin);
            var response = await host.Client().SendAsync(request);
            return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
        }
        Assert.Equal("http://allowed.example", await AllowedOrigin("http://allowed.example"));
        Assert.Equal("http://other.example", await AllowedOrigin("http://other.example"));
        // An origin outside the list gets no CORS header.
        Assert.Null(await AllowedOrigin("http://denied.example"));
    }
}
