/*
 * Tests file uploads and per-user UserMeta records on one shared program. Files uploaded by the
 * admin are fetched back anonymously by their returned URL, then described, searched and removed.
 * An ordinary user sees only their own files and is bound by a smaller weight limit and by upload
 * settings. The UserMeta tests check ownership, admin-only reads and the length and count limits
 * set by settings.
 */
using System.Net;
using static FreeFront.Tests.FreeFrontHost;

namespace FreeFront.Tests;

/// <summary>Файлы и записи UserMeta (задачи 11, 12).</summary>
public class FilesTests(FreeFrontHost host) : IClassFixture<FreeFrontHost>
{
    /// <summary>
    /// Sends the text as a multipart part named "file" with the given file name.
    /// </summary>
    private static MultipartFormDataContent Upload(string name, string text) => new() { { new StringContent(text), "file", name } };

    [Fact]
    public async Task UploadedFileIsServedDescribedFoundAndRemoved()
    {
        var admin = await host.SignIn("login@mail.com");
        var file = await Json(await admin.PostAsync("/api/v1/files/uploadfile", Upload("hello.txt", "Привет")));
        var id = file["id"]!.GetValue<int>();
        var url = file["url"]!.GetValue<string>();
        Assert.Equal("Привет", await host.Client().GetStringAsync(url));
        var urls = new List<string> { url };
        // The same file name is uploaded twice more, and each upload gets its own URL that still
        // returns its own text.
        foreach (var text in new[] { "Второй", "Третий" })
        {
            urls.Add((await Json(await admin.PostAsync("/api/v1/files/uploadfile", Upload("hello.txt", text))))["url"]!.GetValue<string>());
        }
        Assert.Equal(["Привет", "Второй", "Третий"], await Task.WhenAll(urls.Select(x => host.Client().GetStringAsync(x))));
        // An HTML file is refused by type.
        Assert.Equal("Недопустимый тип файла", await Error(await admin.PostAsync("/api/v1/files/uploadfile", Upload("page.html", "<script></script>")), HttpStatusCode.BadRequest));

        // Takes the first three characters of the upload's top folder and saves a post at that
        // path, which must still render as the post.
        var folder = url.Split('/')[1][..3];
        await Json(await admin.PostAsync("/api/v1/posts/save", PostsTests.Post("/" + folder)));
        Assert.Contains("<title>Запись о море - FreeFront</title>", await host.Client().GetStringAsync("/" + folder));

        var info = Form(("Id", id.ToString()), ("Alt", "Приветствие"), ("Tags", "greeting"), ("Title", "Привет"));
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/v1/files/savefileinfo", info)).StatusCode);
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/files/find?sText=greeting")))[0]!["id"]!.GetValue<int>());
        Assert.Equal("Приветствие", (await Json(await admin.GetAsync($"/api/v1/files/getsingle?id={id}")))["alt"]!.GetValue<string>());
        Assert.True(int.Parse(await admin.GetStringAsync("/api/v1/files/getcount")) >= 1);
        // The admin's limit is reported as 999999. The weight is at least 12 because "Привет" is
        // six Cyrillic letters of two UTF-8 bytes each.
        Assert.Equal("999999", await admin.GetStringAsync("/api/v1/files/getlimitweight"));
        Assert.True(long.Parse(await admin.GetStringAsync("/api/v1/files/getweight")) >= 12);

        // Removal deletes both the record and the served file.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/files/remove?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/files/getsingle?id={id}")).StatusCode);
    }

    [Fact]
    public async Task FilesOfOrdinaryUsersAreLimitedAndHiddenFromOthers()
    {
        var user = await host.SignIn("login3@mail.com");
        var other = await host.SignIn("login2@mail.com");
        var id = (await Json(await user.PostAsync("/api/v1/files/uploadfile", Upload("mine.txt", "Моё"))))["id"]!.GetValue<int>();
        Assert.Equal("1", await user.GetStringAsync("/api/v1/files/getcount"));
        // "Моё" is three Cyrillic letters, 6 bytes in UTF-8; this user's limit is reported as 100.
        Assert.Equal("6", await user.GetStringAsync("/api/v1/files/getweight"));
        Assert.Equal("100", await user.GetStringAsync("/api/v1/files/getlimitweight"));
        // Another user gets "not found" for this file, an empty search, and 404 on removal.
        Assert.Equal("Файл не найден", await Error(await other.GetAsync($"/api/v1/files/getsingle?id={id}"), HttpStatusCode.NotFound));
        Assert.Empty((await Json(await other.GetAsync("/api/v1/files/find"))).AsArray());
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/v1/files/remove?id={id}")).StatusCode);

        // A MaxFileSize of 0 refuses even this seven-letter file.
        await host.SaveSettings(("MaxFileSize", "0"));
        Assert.Equal("Файл слишком большой", await Error(await user.PostAsync("/api/v1/files/uploadfile", Upload("big.txt", "Большой")), HttpStatusCode.BadRequest));
        // With UploadOnlyAdmin on, an ordinary user is refused with 401 whatever the size.
        await host.SaveSettings(("MaxFileSize", "10"), ("UploadOnlyAdmin", "true"));
        Assert.Equal("Загружать файлы на сервер могут только администраторы", await Error(await user.PostAsync("/api/v1/files/uploadfile", Upload("a.txt", "a")), HttpStatusCode.Unauthorized));
        await host.SaveSettings(("UploadOnlyAdmin", "false"));
    }

    [Fact]
    public async Task UserMetaIsSavedReadAndRemoved()
    {
        var user = await host.SignIn("login3@mail.com");
        var admin = await host.SignIn("login@mail.com");
        var meta = await Json(await user.PostAsync("/api/v1/usermeta/save", Form(("Key", "color"), ("Value", "blue"))));
        // The record is bound to the signed-in user, whose id the test expects to be 4.
        Assert.Equal(4, meta["idUser"]!.GetValue<int>());
        var id = meta["id"]!.GetValue<int>();

        Assert.Equal(id, (await Json(await user.GetAsync("/api/v1/usermeta/get")))[0]!["id"]!.GetValue<int>());
        Assert.Equal("blue", (await Json(await user.GetAsync($"/api/v1/usermeta/getsingle?id={id}")))["value"]!.GetValue<string>());
        Assert.Equal("1", await user.GetStringAsync("/api/v1/usermeta/getcount"));
        Assert.Equal(id, (await Json(await user.GetAsync("/api/v1/usermeta/getbykey?key=color")))[0]!["id"]!.GetValue<int>());
        // getbyuserid and getlast answer the admin, while the ordinary user gets 401 on both.
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/usermeta/getbyuserid?id=4")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(id, (await Json(await admin.GetAsync("/api/v1/usermeta/getlast")))[0]!["id"]!.GetValue<int>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/api/v1/usermeta/getlast")).StatusCode);
        Assert.Equal("Доступ только администраторам", await Error(await user.GetAsync("/api/v1/usermeta/getbyuserid?id=4"), HttpStatusCode.Unauthorized));

        // remove accepts only POST, so a GET is answered with 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await user.GetAsync($"/api/v1/usermeta/remove?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsync($"/api/v1/usermeta/remove?id={id}", null)).StatusCode);
        Assert.Equal("0", await user.GetStringAsync("/api/v1/usermeta/getcount"));
    }

    [Fact]
    public async Task UserMetaIsLimitedAndKeptFromOtherUsers()
    {
        var owner = await host.SignIn("login1@mail.com");
        var other = await host.SignIn("login2@mail.com");
        var id = (await Json(await owner.PostAsync("/api/v1/usermeta/save", Form(("Key", "k"), ("Value", "v")))))["id"]!.ToString();
        // Reading another user's record gives 401, while editing or removing it gives 400.
        Assert.Equal("Вы не являетесь автором данной записи", await Error(await other.GetAsync($"/api/v1/usermeta/getsingle?id={id}"), HttpStatusCode.Unauthorized));
        Assert.Equal("Вы не можете редактировать чужую запись", await Error(await other.PostAsync("/api/v1/usermeta/save", Form(("Id", id), ("Key", "k"), ("Value", "x"))), HttpStatusCode.BadRequest));
        Assert.Equal(HttpStatusCode.BadRequest, (await other.PostAsync($"/api/v1/usermeta/remove?id={id}", null)).StatusCode);

        // With a limit of 3 characters, the four-letter value is refused.
        await host.SaveSettings(("SecurUserMetaSingleLength", "3"));
        Assert.StartsWith("Количество символов", await Error(await owner.PostAsync("/api/v1/usermeta/save", Form(("Key", "k"), ("Value", "long"))), HttpStatusCode.BadRequest));
        // The owner already has one record from above, so with SecurUserMetaCount at 1 a second
        // one is answered with 413.
        await host.SaveSettings(("SecurUserMetaSingleLength", "5000"), ("SecurUserMetaCount", "1"));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await owner.PostAsync("/api/v1/usermeta/save", Form(("Key", "k2"), ("Value", "v")))).StatusCode);
        await host.SaveSettings(("SecurUserMetaCount", "100"));
    }
}
