/*
 * Calls the program's static services and HTML helpers directly, without HTTP, on a temporary
 * content folder that the Content fixture prepares once for the class. The fixture makes that
 * folder the process's current directory, loads the settings, creates the database and runs the
 * services' Init steps. The tests then read and change that shared state, and they set back the
 * settings that later tests depend on.
 */
using FreeFront.DataBase;
using FreeFront.Helpers;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.FileProviders;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace FreeFront.Tests;

/// <summary>Сервисы и помощники, вызванные напрямую, на базе, которую создаёт старт программы (задачи 20-25).</summary>
public class ServicesTests(ServicesTests.Content content) : IClassFixture<ServicesTests.Content>
{
    /// <summary>
    /// Creates a uniquely named folder under the temp path and makes it the current directory, so
    /// the services' relative paths resolve inside it. On dispose the old directory is restored and
    /// the folder is deleted.
    /// </summary>
    public sealed class Content : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "freefront-" + Guid.NewGuid().ToString("N"));

        private readonly string folder = Environment.CurrentDirectory;

        public Content()
        {
            FreeFrontHost.MakeContentFolder(Path);
            Environment.CurrentDirectory = Path;
            // Settings load before the database is touched, because AppDbContext picks its
            // provider from the DATABASE_PROVIDER setting, as the last test shows.
            SettingsService.Init();
            using (AppDbContext db = new AppDbContext())
            {
                // EnsureCreated builds the schema, so the Init calls after it run against existing
                // tables.
                db.Database.EnsureCreated();
            }
            UsersService.Init();
            PostService.Init();
            PostCategoriesService.Init();
        }

        public void Dispose()
        {
            // CurrentDirectory is process-wide, so it is put back before the folder is deleted.
            Environment.CurrentDirectory = folder;
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// A bare IWebHostEnvironment for calls that need one; these tests set only WebRootPath.
    /// </summary>
    private class WebHostEnvironment : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = string.Empty;
        public IFileProvider WebRootFileProvider { get; set; } = null!;
        public string ApplicationName { get; set; } = string.Empty;
        public IFileProvider ContentRootFileProvider { get; set; } = null!;
        public string ContentRootPath { get; set; } = string.Empty;
        public string EnvironmentName { get; set; } = string.Empty;
    }

    [Fact]
    public async Task SettingsAreReadAppendedSetAndSavedToTheFile()
    {
        Assert.Equal("FreeFront", SettingsService.GetValue("GeneralName"));
        Assert.True(SettingsService.GetBool("EnableLogs"));
        Assert.Equal(6, SettingsService.GetInt("SecurPasswordLength"));
        // An unknown key reads as null rather than throwing.
        Assert.Null(SettingsService.GetValue("NoSuchKey"));

        var setting = new Setting { Key = "TestKey", Name = "Тест", Type = "text", Value = "1" };
        // Append answers 0 for a new key in a named group, and -1 for a key that already exists or
        // for an empty group name.
        Assert.Equal(0, SettingsService.Append("Тесты", setting));
        Assert.Equal(-1, SettingsService.Append("Тесты", new Setting { Key = "TestKey", Name = "Копия" }));
        Assert.Equal(-1, SettingsService.Append("", new Setting { Key = "OtherKey", Name = "Без группы" }));
        Assert.True(SettingsService.SetValue("TestKey", "2"));
        Assert.False(SettingsService.SetValue("NoSuchKey", "2"));
        // The entry is changed in the list itself, so only Save below can carry the new value to
        // the file.
        SettingsService.Settings.Single(x => x.Key == "GeneralName").Value = "Сохранено";
        await SettingsService.Save();

        // Init rereads the file, so the values checked next prove that Save wrote them.
        SettingsService.Init();
        Assert.Equal("2", SettingsService.GetValue("TestKey"));
        Assert.Contains("Тесты", SettingsService.SettingCategories);
        Assert.Equal("Сохранено", SettingsService.GetValue("GeneralName"));
        // Restored in memory only, for later tests that read the site name.
        SettingsService.SetValue("GeneralName", "FreeFront");

        var file = Path.Combine(content.Path, "AppData", "settings.xml");
        var xml = XDocument.Load(file);
        // Dropping the itspublic attribute from the Theme entry must make Init read ItsPublic as
        // false.
        xml.Descendants("setting").Single(x => x.Attribute("key")!.Value == "Theme").Attribute("itspublic")!.Remove();
        xml.Save(file);
        SettingsService.Init();
        Assert.False(SettingsService.Settings.Single(x => x.Key == "Theme").ItsPublic);
    }

    [Fact]
    public void PasswordsAreHashedVerifiedAndGenerated()
    {
        // Two hashes of the same password differ, so each hash carries its own random salt.
        var hash = PasswordService.HashPassword("secret");
        Assert.NotEqual(hash, PasswordService.HashPassword("secret"));
        Assert.True(PasswordService.VerifyHashedPassword(hash, "secret"));
        Assert.False(PasswordService.VerifyHashedPassword(hash, "Secret"));
        // A null hash, or a 16-byte blob shorter than the layout checked below, verifies as false
        // instead of throwing, while a null password does throw.
        Assert.False(PasswordService.VerifyHashedPassword(null!, "secret"));
        Assert.False(PasswordService.VerifyHashedPassword(Convert.ToBase64String(new byte[16]), "secret"));
        Assert.Throws<ArgumentNullException>(() => PasswordService.HashPassword(null!));
        Assert.Throws<ArgumentNullException>(() => PasswordService.VerifyHashedPassword(hash, null!));
        // The decoded hash is a format byte of 1, then a 16-byte salt at 1..16, then a 32-byte
        // PBKDF2-SHA512 key with 100000 iterations from byte 17 on, for 1 + 16 + 32 = 49 bytes.
        var bytes = Convert.FromBase64String(hash);
        Assert.Equal(1, bytes[0]);
        Assert.Equal(bytes[17..], Rfc2898DeriveBytes.Pbkdf2("secret", bytes[1..17], 100000, HashAlgorithmName.SHA512, 32));
        // A format byte of 0 followed by a PBKDF2-SHA1 key of 1000 iterations must also verify, so
        // hashes in that second layout are still accepted.
        var stored = new byte[49];
        bytes[1..17].CopyTo(stored, 1);
        Rfc2898DeriveBytes.Pbkdf2("secret", bytes[1..17], 1000, HashAlgorithmName.SHA1, 32).CopyTo(stored, 17);
        Assert.True(PasswordService.VerifyHashedPassword(Convert.ToBase64String(stored), "secret"));

        // Default options give at least 6 characters with at least 4 distinct, and at least one
        // upper-case letter, one lower-case letter, one digit and one symbol from !@$?_-.
        var password = PasswordService.GenerateRandomPassword();
        Assert.True(password.Length >= 6);
        Assert.True(password.Distinct().Count() >= 4);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, "!@$?_-".Contains);

        // RequiredLength 12 gives exactly 12 characters.
        password = PasswordService.GenerateRandomPassword(new PasswordOptions { RequiredLength = 12, RequireNonAlphanumeric = false });
        Assert.Equal(12, password.Length);
    }

    [Fact]
    public async Task UsersAndCategoriesAreReadFromTheDatabase()
    {
        // The counts expect the seeded data of five users here and five categories below.
        Assert.Equal(5, UsersService.GetAll().Count);
        Assert.Equal("login@mail.com", UsersService.GetSingle(1)!.Email);
        Assert.Equal("user", UsersService.GetSingle("login3@mail.com")!.Role);
        Assert.Equal("moderator", (await UsersService.GetSingleAsync(2))!.Role);
        Assert.Null(await UsersService.GetSingleAsync("nobody@mail.com"));
        using (AppDbContext db = new AppDbContext())
        {
            // The meta row is written through a separate context and then read back through the
            // service.
            db.UsersMeta.Add(new UserMeta { IdUser = 4, Key = "city", Value = "Томск" });
            db.SaveChanges();
        }
        Assert.Equal("Томск", (await UsersService.GetUserMetaAllAsync(4)).Single().Value);

        Assert.Equal(5, PostCategoriesService.GetAll().Count);
        Assert.Equal("Категория 1", PostCategoriesService.GetSingle(2)!.Name);
        Assert.Null(PostCategoriesService.GetSingle(100));
    }

    [Fact]
    public void TestArrayAddsAThousandPages()
    {
        using AppDbContext db = new AppDbContext();
        // The count is taken first, so only growth by 1000 is checked; /999 must be among the
        // added pages and marked authorize-only.
        var count = db.Posts.Count();
        PostService.AddTestArrayPages();
        Assert.Equal(count + 1000, db.Posts.Count());
        Assert.True(db.Posts.Single(x => x.Url == "/999").ItsAuthorizeOnly);
    }

    [Fact]
    public void CleanFilesFolderEmptiesTheUploads()
    {
        var files = Path.Combine(content.Path, "wwwroot", "files");
        // A subfolder that still holds a file must be removed, leaving no subfolders under files.
        Directory.CreateDirectory(Path.Combine(files, "202601"));
        File.WriteAllText(Path.Combine(files, "202601", "a.txt"), "a");
        FilesService.CleanFilesFolder(new WebHostEnvironment { WebRootPath = Path.Combine(content.Path, "wwwroot") });
        Assert.Empty(Directory.GetDirectories(files));
    }

    [Fact]
    public async Task LogIsWrittenAndReadBackByDay()
    {
        // Log lines take the form ;type;message;author, with Info and System used when type and
        // author are not given. A date with no log file answers a not-found text rather than an
        // exception.
        LogService.Add("Запись сервиса");
        await LogService.AddAsync("Асинхронная запись", LogType.Warn, "tester");
        Assert.Contains(";Info;Запись сервиса;System", LogService.GetLog());
        Assert.Contains(";Warn;Асинхронная запись;tester", LogService.GetLog(DateTime.Now));
        Assert.Contains("Файл лога не найден", LogService.GetLog(new DateTime(2000, 1, 1)));

        // With EnableLogs off, Add writes nothing; logging is switched back on before the check.
        SettingsService.SetValue("EnableLogs", "false");
        LogService.Add("Не записано");
        SettingsService.SetValue("EnableLogs", "true");
        Assert.DoesNotContain("Не записано", LogService.GetLog());
    }

    [Fact]
    public async Task MailThatCannotBeSentAnswersFalse()
    {
        // The SMTP server points at a loopback port from FreePort that nothing listens on, so
        // sending fails and the service answers false rather than throwing.
        SettingsService.SetValue("EmailSMTPServer", "127.0.0.1");
        SettingsService.SetValue("EmailSMTPPort", FreeFrontHost.FreePort().ToString());
        Assert.False(await new EmailService().SendEmailAsync("user@mail.com", "Тема", "Текст"));
    }

    [Fact]
    public void CategoryTreeNestsChildrenUnderTheirParent()
    {
        // Nesting is proved by position in the markup: the Категория 1 button comes first, then a
        // nested list after it, then the Категория 4 entry after that.
        var tree = HtmlHelpers.CategoryTree(null!).ToString()!;
        var parent = tree.IndexOf(">Категория 1</button>");
        var nested = tree.IndexOf("<ul class=\"nested\">", parent);
        var child = tree.IndexOf("data-catname=\"Категория 4\"", nested);
        Assert.True(parent > 0 && nested > parent && child > nested);
        Assert.Contains("<li class=\"mb-2\"><button type=\"button\" class=\"btn btn-sm btn-outline-primary border-0 w-100 text-start\" data-catid=\"1\" data-catname=\"Без категории\">", tree);

        // Eight renders in parallel must each equal the first, so building the tree concurrently
        // yields the same markup.
        Assert.All(Enumerable.Range(0, 8).AsParallel().Select(_ => HtmlHelpers.CategoryTree(null!).ToString()), x => Assert.Equal(tree, x));
        using (AppDbContext db = new AppDbContext())
        {
            // A name with tags and quotes must be HTML-encoded both in data-catname and in the
            // button text. The category is removed again so that the tree stays as the other tests
            // expect.
            var category = db.PostCategories.Add(new PostCategory { Name = "<b>\"Жирная\"</b>", NameUrl = "bold" }).Entity;
            db.SaveChanges();
            Assert.Contains("data-catname=\"&lt;b&gt;&quot;Жирная&quot;&lt;/b&gt;\">&lt;b&gt;&quot;Жирная&quot;&lt;/b&gt;</button>", HtmlHelpers.CategoryTree(null!).ToString());
            db.PostCategories.Remove(category);
            db.SaveChanges();
        }

        var span = HtmlHelpers.InfoSpan(null!, "Подсказка").ToString();
        Assert.Equal("<span class=\"small text-muted\"><i class=\"bi bi-info-circle me-2\"></i>Подсказка</span>", span);
    }

    [Fact]
    public void DatabaseProviderIsChosenBySettings()
    {
        using (AppDbContext db = new AppDbContext())
        {
            Assert.Equal("Microsoft.EntityFrameworkCore.Sqlite", db.Database.ProviderName);
        }
        // Each new context reads the setting, so switching it changes the provider of the next
        // context. Only ProviderName is read and no query runs; finally restores SQLITE for the
        // other tests.
        SettingsService.SetValue("DATABASE_PROVIDER", "MSSQLSERVER");
        try
        {
            using AppDbContext db = new AppDbContext();
            Assert.Equal("Microsoft.EntityFrameworkCore.SqlServer", db.Database.ProviderName);
        }
        finally
        {
            SettingsService.SetValue("DATABASE_PROVIDER", "SQLITE");
        }
    }
}
