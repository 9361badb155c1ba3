/*
 * Drives the running site over HTTP through the shared FreeFrontHost fixture. It signs in seeded
 * accounts, fetches rendered pages and API JSON, and checks the HTML, the status codes and the
 * view counter. One host serves every test in the class, so a test that changes site settings puts
 * them back in a finally block before it ends.
 */
using System.Net;
using static FreeFront.Tests.FreeFrontHost;

namespace FreeFront.Tests;

/// <summary>Старт, страницы и страница ошибок (задачи 1-3).</summary>
public class PagesTests(FreeFrontHost host) : IClassFixture<FreeFrontHost>
{
    [Fact]
    public async Task StartSeedsTheAdminWhoSignsIn()
    {
        // No setup creates this account here, so it must already exist from the program's own
        // start; a role of admin in the answer proves that seeding.
        var response = await host.Client().PostAsync("/api/v1/account/login", Form(("Email", "login@mail.com"), ("Password", "login")));
        Assert.Equal("admin", (await Json(response))["role"]!.GetValue<string>());
    }

    [Fact]
    public async Task PageIsRenderedThroughItsLayoutForEachVisitorAndCounted()
    {
        var page = await host.Client().GetStringAsync("/");
        Assert.Contains("<title>Главная страница - FreeFront</title>", page);
        Assert.Contains("<h1>Главная страница</h1>", page);
        Assert.Contains($"&copy; {DateTime.Now.Year} FreeFront", page);
        Assert.Contains("href=\"/login\"", page);
        Assert.DoesNotContain("Панель управления", page);
        // The pattern catches template tokens such as {post or {body, and the word authorize; none
        // of them may survive into the HTML sent to an anonymous visitor.
        Assert.DoesNotMatch(@"\{(post|set|body|partial)|authorize", page);

        var admin = await host.SignIn("login@mail.com");
        // Views of post 1 are read through the API before and after the home page render. The +1
        // below expects only the render to count a view, because a count from either API read
        // would make the gap 2.
        var views = (await Json(await admin.GetAsync("/api/v1/posts/getsingle?id=1")))["views"]!.GetValue<int>();
        page = await admin.GetStringAsync("/");
        Assert.Contains("Панель управления", page);
        Assert.DoesNotContain("href=\"/login\"", page);
        Assert.DoesNotMatch(@"authorize", page);
        Assert.Equal(views + 1, (await Json(await admin.GetAsync("/api/v1/posts/getsingle?id=1")))["views"]!.GetValue<int>());
    }

    [Fact]
    public async Task PagesAnswerNotFoundAndAccessErrorsWithTheErrorPage()
    {
        var response = await host.Client().GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("Страница не найдена", await response.Content.ReadAsStringAsync());

        // An anonymous visitor gets 401 with the authentication text, while a signed-in plain
        // account gets 403 with a different text on the same error page.
        response = await host.Client().GetAsync("/admin/users");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Contains("Извините, но страница требует аутентификации.", await response.Content.ReadAsStringAsync());

        response = await (await host.SignIn("login3@mail.com")).GetAsync("/admin/users");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("у вас нет прав", await response.Content.ReadAsStringAsync());

        var admin = await host.SignIn("login@mail.com");
        var page = await admin.GetStringAsync("/admin/users");
        Assert.Contains("<title>Все пользователи - Панель управления FreeFront</title>", page);
        // Twenty home and twenty admin-list requests run at once (an even i asks for /, an odd i
        // for /admin/users), and every one must still answer 200.
        var statuses = await Task.WhenAll(Enumerable.Range(0, 40).Select(async i => (await admin.GetAsync(i % 2 == 0 ? "/" : "/admin/users")).StatusCode));
        Assert.All(statuses, x => Assert.Equal(HttpStatusCode.OK, x));
    }

    [Fact]
    public async Task PageSettingsActOnThePage()
    {
        await host.SaveSettings(("DisableIndexBots", "true"), ("AppendUrlCMS", "true"), ("ShowDebugInfo", "true"));
        // These settings are shared by every test on this host, so finally turns them off again
        // even when an assertion fails.
        try
        {
            var page = await (await host.SignIn("login@mail.com")).GetStringAsync("/");
            Assert.Contains("<meta name=\"robots\" content=\"noindex, nofollow\" />", page);
            Assert.Contains("Сайт создан на FreeFront CMS", page);
            Assert.Contains("Отладочная информация", page);
            // The debug block shown to the signed-in admin above must not appear for an anonymous
            // client.
            Assert.DoesNotContain("Отладочная информация", await host.Client().GetStringAsync("/"));
        }
        finally
        {
            await host.SaveSettings(("DisableIndexBots", "false"), ("AppendUrlCMS", "false"), ("ShowDebugInfo", "false"));
        }
    }

    [Fact]
    public async Task ErrorPageIsRenderedByCodeAndOnReExecution()
    {
        var page = await host.Client().GetStringAsync("/system/error/404");
        Assert.Contains("<h1>404</h1>", page);
        Assert.Contains("Страница не найдена", page);

        // An unknown path under /system is expected to come back as 404 with the same error-page
        // body as the direct /system/error/404 render.
        var response = await host.Client().GetAsync("/system/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("<h1>404</h1>", await response.Content.ReadAsStringAsync());
    }
}
