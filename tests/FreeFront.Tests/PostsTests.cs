/*
 * Exercises posts, categories and comments through the HTTP API and the rendered pages on a shared
 * FreeFrontHost, using the seeded accounts as admin, author and plain user. Post builds the form
 * for a post save. Each test reads the saved id from the JSON answer and follows it through lists,
 * searches, pages and removal. Refusals are checked through Error with the expected status and
 * message. Tests that switch comment settings set them back, since the same host serves the whole
 * class.
 */
using System.Net;
using static FreeFront.Tests.FreeFrontHost;

namespace FreeFront.Tests;

/// <summary>Записи, категории и комментарии (задачи 8-10).</summary>
public class PostsTests(FreeFrontHost host) : IClassFixture<FreeFrontHost>
{
    /// <summary>
    /// Builds a full post form from nine default fields, including the given Url. A field passed in
    /// replaces the default with the same key, and a new key such as Id is added. For example,
    /// Post("/hidden", ("ItsPublic", "false")) drops the default ItsPublic=true and appends
    /// ItsPublic=false, which still leaves nine fields.
    /// </summary>
    public static FormUrlEncodedContent Post(string url, params (string Key, string Value)[] fields)
    {
        (string Key, string Value)[] post =
            [("Title", "Запись о море"), ("Url", url), ("Content", "<p>Море</p>"), ("Tags", "sea"), ("UserId", "1"),
             ("ItsPublic", "true"), ("ItsVerify", "true"), ("CommentsEnable", "true"), ("PostCategoryId", "3")];
        // Defaults whose key appears in fields are filtered out first and the fields are appended
        // after them, so a caller's value wins over the default and that key is not sent twice.
        return Form([.. post.Where(x => fields.All(f => f.Key != x.Key)), .. fields]);
    }

    [Fact]
    public async Task SavedPostIsFoundServedEditedAndRemoved()
    {
        var admin = await host.SignIn("login@mail.com");
        var id = (await Json(await admin.PostAsync("/api/v1/posts/save", Post("/sea"))))["id"]!.GetValue<int>();
        // The upper-case query still finds the post, so public search ignores case.
        Assert.Equal(id, (await Json(await host.Client().GetAsync("/api/v1/posts/find?stext=SEA")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/posts/findmy?stext=sea")))[0]!["id"]!.GetValue<int>());
        // Because take=1 returns the new post here and in the public list below, both lists put
        // the newest post first.
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/posts/getmy?take=1")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(id, (await Json(await host.Client().GetAsync("/api/v1/posts/get?take=1")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(id, (await Json(await host.Client().GetAsync("/api/v1/posts/getbycategoryid?id=3")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/posts/getbyuserid?id=1")))[0]!["id"]!.GetValue<int>());
        Assert.Equal("<p>Море</p>", (await Json(await admin.GetAsync($"/api/v1/posts/getsingle?id={id}")))["content"]!.GetValue<string>());
        // getcount answers a bare number rather than JSON, so the string is parsed directly.
        Assert.True(int.Parse(await admin.GetStringAsync("/api/v1/posts/getcount")) > 20);
        Assert.Contains("<title>Запись о море - FreeFront</title>", await host.Client().GetStringAsync("/sea"));
        Assert.Equal("<p>Море</p>", (await Json(await host.Client().GetAsync($"/api/v1/posts/getsingle?id={id}")))["content"]!.GetValue<string>());

        // A post saved with ItsPublic=false must stay out of the public list and the category
        // list, even though it is verified.
        var hidden = (await Json(await admin.PostAsync("/api/v1/posts/save", Post("/hidden", ("ItsPublic", "false")))))["id"]!.GetValue<int>();
        Assert.DoesNotContain((await Json(await host.Client().GetAsync("/api/v1/posts/get?take=100"))).AsArray(), x => x!["id"]!.GetValue<int>() == hidden);
        Assert.DoesNotContain((await Json(await host.Client().GetAsync("/api/v1/posts/getbycategoryid?id=3"))).AsArray(), x => x!["id"]!.GetValue<int>() == hidden);
        // Moving the hidden post onto the URL already held by the first post is refused, so URLs
        // stay unique on edits as well as on creation.
        Assert.Equal("Запись с данным URL уже существует", await Error(await admin.PostAsync("/api/v1/posts/save", Post("/sea", ("Id", hidden.ToString()))), HttpStatusCode.BadRequest));

        // Sending the existing Id with the same URL counts as an edit rather than a clash, and the
        // new title then shows on the page.
        await Json(await admin.PostAsync("/api/v1/posts/save", Post("/sea", ("Id", id.ToString()), ("Title", "Запись об океане"))));
        Assert.Contains("<title>Запись об океане - FreeFront</title>", await host.Client().GetStringAsync("/sea"));

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/posts/remove?id={id}")).StatusCode);
        // After removal the URL no longer resolves, and the page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync("/sea")).StatusCode);
    }

    [Fact]
    public async Task PostRulesForRolesSystemPagesAndUrls()
    {
        var admin = await host.SignIn("login@mail.com");
        var author = await host.SignIn("login2@mail.com");
        var user = await host.SignIn("login3@mail.com");
        var adminPost = (await Json(await admin.PostAsync("/api/v1/posts/save", Post("/admin-post"))))["id"]!.ToString();

        // A plain user may not save any post, and the author may neither edit nor remove the
        // admin's post.
        Assert.Equal("Необходимо получить роль автора.", await Error(await user.PostAsync("/api/v1/posts/save", Post("/user-post")), HttpStatusCode.Unauthorized));
        Assert.Equal("Вы не являетесь автором данной записи", await Error(await author.PostAsync("/api/v1/posts/save", Post("/admin-post", ("Id", adminPost))), HttpStatusCode.Unauthorized));
        Assert.Equal("Вы не являетесь автором данной записи", await Error(await author.GetAsync($"/api/v1/posts/remove?id={adminPost}"), HttpStatusCode.Unauthorized));
        // Post 2 is treated as a system page here, so it cannot be removed. Changing its URL fails
        // whether the form says ItsSystemPage true or false, so the check does not rely on the
        // submitted flag.
        Assert.Equal("Нельзя удалять системные страницы", await Error(await admin.GetAsync("/api/v1/posts/remove?id=2"), HttpStatusCode.BadRequest));
        Assert.Equal("Нельзя менять URL системных страниц", await Error(await admin.PostAsync("/api/v1/posts/save", Post("/login-new", ("Id", "2"), ("ItsSystemPage", "true"))), HttpStatusCode.BadRequest));
        Assert.Equal("Нельзя менять URL системных страниц", await Error(await admin.PostAsync("/api/v1/posts/save", Post("/login-new", ("Id", "2"), ("ItsSystemPage", "false"))), HttpStatusCode.BadRequest));
        // The path / is already held by an existing page, so a new post on it counts as a
        // duplicate.
        Assert.Equal("Запись с данным URL уже существует", await Error(await admin.PostAsync("/api/v1/posts/save", Post("/")), HttpStatusCode.BadRequest));

        // The form sends UserId 1 and ItsVerify true, yet the author's post is saved with owner 3
        // and unverified. The server therefore sets both values from the signed-in account rather
        // than from the form.
        var authorPost = await Json(await author.PostAsync("/api/v1/posts/save", Post("/author-post")));
        Assert.Equal(3, authorPost["userId"]!.GetValue<int>());
        Assert.False(authorPost["itsVerify"]!.GetValue<bool>());
        // An unverified post answers 403 to an anonymous visitor.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client().GetAsync("/author-post")).StatusCode);
        // An author's edit cannot turn the post into a system page, and the owner stays the same.
        var edited = await Json(await author.PostAsync("/api/v1/posts/save", Post("/author-post", ("Id", authorPost["id"]!.ToString()), ("ItsSystemPage", "true"))));
        Assert.Equal(3, edited["userId"]!.GetValue<int>());
        Assert.False(edited["itsSystemPage"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client().GetAsync("/author-post")).StatusCode);
        // The post's own author can still open the unverified page, with status 200.
        Assert.Equal(HttpStatusCode.OK, (await author.GetAsync("/author-post")).StatusCode);
    }

    [Fact]
    public async Task CategoryIsSavedFoundAndRemovedByTheAdmin()
    {
        var admin = await host.SignIn("login@mail.com");
        var count = int.Parse(await host.Client().GetStringAsync("/api/v1/postcategories/getcount"));
        // ParentId 2 makes the new category a child of category 2.
        var saved = await Json(await admin.PostAsync("/api/v1/postcategories/save", Form(("Name", "Новости"), ("NameUrl", "news"), ("ParentId", "2"))));
        var id = saved["id"]!.GetValue<int>();
        var children = (await Json(await host.Client().GetAsync("/api/v1/postcategories/get?parentId=2"))).AsArray();
        // The children list must hold the seeded child and then the new one, with nothing else
        // under parent 2.
        Assert.Equal(["Категория 4", "Новости"], children.Select(x => x!["name"]!.GetValue<string>()));
        Assert.Equal("news", (await Json(await host.Client().GetAsync($"/api/v1/postcategories/getsingle?id={id}")))["nameUrl"]!.GetValue<string>());
        // getcount answers a bare number, and the new category raises it by one.
        Assert.Equal(count + 1, int.Parse(await host.Client().GetStringAsync("/api/v1/postcategories/getcount")));
        Assert.Equal(id, (await Json(await host.Client().GetAsync("/api/v1/postcategories/find?name=Новост")))[0]!["id"]!.GetValue<int>());
        // A one-letter search is refused with 404 and a minimum-length message, while the
        // six-letter prefix above finds a match.
        Assert.Equal("Не менее 2х символов", await Error(await host.Client().GetAsync("/api/v1/postcategories/find?name=Н"), HttpStatusCode.NotFound));

        var user = await host.SignIn("login3@mail.com");
        // Saving is denied to a plain user with 401, but removal by the same user answers 400
        // instead.
        Assert.Equal("Ошибка авторизации", await Error(await user.PostAsync("/api/v1/postcategories/save", Form(("Name", "Чужая"))), HttpStatusCode.Unauthorized));
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync($"/api/v1/postcategories/remove?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/postcategories/remove?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"/api/v1/postcategories/getsingle?id={id}")).StatusCode);
    }

    [Fact]
    public async Task CommentIsSavedListedVerifiedAndRemoved()
    {
        var admin = await host.SignIn("login@mail.com");
        var user = await host.SignIn("login3@mail.com");
        var post = (await Json(await admin.PostAsync("/api/v1/posts/save", Post("/commented"))))["id"]!.ToString();
        // The user asks for ItsVerify true, but the saved comment is unverified, so a user cannot
        // verify their own comment.
        var comment = await Json(await user.PostAsync("/api/v1/comments/save", Form(("IdPost", post), ("Content", "Хорошо"), ("ItsVerify", "true"))));
        Assert.False(comment["itsVerify"]!.GetValue<bool>());
        var id = comment["id"]!.GetValue<int>();

        Assert.Equal("Хорошо", (await Json(await host.Client().GetAsync($"/api/v1/comments/get?id={post}")))[0]!["content"]!.GetValue<string>());
        Assert.Equal(id, (await Json(await host.Client().GetAsync("/api/v1/comments/getlast")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(id, (await Json(await host.Client().GetAsync($"/api/v1/comments/getsingle?id={id}")))["id"]!.GetValue<int>());
        // Without itsVerify the count covers all comments on the post, which is 1 here. With
        // itsVerify=true it counts verified comments only, which stays 0 until the admin verifies
        // below.
        Assert.Equal("1", await host.Client().GetStringAsync($"/api/v1/comments/getcount?id={post}"));
        Assert.Equal("0", await host.Client().GetStringAsync($"/api/v1/comments/getcount?id={post}&itsVerify=true"));
        Assert.Equal("Доступ запрещён", await Error(await user.GetAsync("/api/v1/comments/getnotverify"), HttpStatusCode.Unauthorized));
        // getnotverify is open to the admin only, and it lists the new comment.
        Assert.Contains((await Json(await admin.GetAsync("/api/v1/comments/getnotverify"))).AsArray(), x => x!["id"]!.GetValue<int>() == id);

        // Verify and remove answer 401 to the plain user and 200 to the admin; after the verify
        // call the verified count goes from 0 to 1.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync($"/api/v1/comments/verify?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/comments/verify?id={id}")).StatusCode);
        Assert.Equal("1", await host.Client().GetStringAsync($"/api/v1/comments/getcount?id={post}&itsVerify=true"));

        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync($"/api/v1/comments/remove?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/comments/remove?id={id}")).StatusCode);
        // A removed comment answers 404 when fetched by its id.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"/api/v1/comments/getsingle?id={id}")).StatusCode);

        // With CommentsItsVerify off, a new comment is saved as verified even though the form
        // omits ItsVerify. finally restores the setting for the other tests.
        await host.SaveSettings(("CommentsItsVerify", "false"));
        try
        {
            Assert.True((await Json(await user.PostAsync("/api/v1/comments/save", Form(("IdPost", post), ("Content", "Сразу")))))["itsVerify"]!.GetValue<bool>());
        }
        finally
        {
            await host.SaveSettings(("CommentsItsVerify", "true"));
        }
    }

    [Fact]
    public async Task CommentsAreRefusedWhenOffTooLongOrAnonymous()
    {
        var admin = await host.SignIn("login@mail.com");
        var open = (await Json(await admin.PostAsync("/api/v1/posts/save", Post("/open"))))["id"]!.ToString();
        var closed = (await Json(await admin.PostAsync("/api/v1/posts/save", Post("/closed", ("CommentsEnable", "false")))))["id"]!.ToString();
        // Comment posts through an anonymous client, so every call below comes from a visitor who
        // is not signed in.
        Task<HttpResponseMessage> Comment(string post, string content) =>
            host.Client().PostAsync("/api/v1/comments/save", Form(("IdPost", post), ("Content", content)));

        // By default an anonymous visitor may comment on an open post.
        Assert.Equal(HttpStatusCode.OK, (await Comment(open, "Аноним")).StatusCode);
        Assert.Equal("Комментарии к данной записи запрещены", await Error(await Comment(closed, "Текст"), HttpStatusCode.BadRequest));
        // An id with no post behind it is refused with 400 rather than 404.
        Assert.Equal("Запись не найдена", await Error(await Comment("100000", "Текст"), HttpStatusCode.BadRequest));
        // A 1001-character text is over the length limit, and only the start of the message is
        // checked.
        Assert.StartsWith("Количество символов", await Error(await Comment(open, new string('а', 1001)), HttpStatusCode.BadRequest));
        // Requiring sign-in turns the same anonymous comment into a 401.
        await host.SaveSettings(("CommentsItsOnlyAuthorize", "true"));
        Assert.Equal("Требуется авторизация", await Error(await Comment(open, "Текст"), HttpStatusCode.Unauthorized));
        // Turning comments off in the settings refuses comments even on an open post. The last
        // line switches them back on, leaving the shared host as it was.
        await host.SaveSettings(("CommentsItsOnlyAuthorize", "false"), ("CommentsItsEnable", "false"));
        Assert.Equal("Комментарии запрещены настройками приложения", await Error(await Comment(open, "Текст"), HttpStatusCode.BadRequest));
        await host.SaveSettings(("CommentsItsEnable", "true"));
    }
}
