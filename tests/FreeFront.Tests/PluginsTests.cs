/*
 * Runs the plugin lifecycle and the stop endpoints against a private FreeFrontHost in each test,
 * since both tests stop the program and restart it. A plugin DLL from the built logs project is
 * zipped in memory and uploaded, then activated, deactivated and removed. Each change is checked
 * only after an appstop call and a restart of the host.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using static FreeFront.Tests.FreeFrontHost;

namespace FreeFront.Tests;

/// <summary>Остановка, плагины и плагин логов (задачи 15-17).</summary>
public class PluginsTests
{
    [Fact]
    public async Task LogsPluginIsInstalledActivatedDeactivatedAndRemoved()
    {
        using var host = new FreeFrontHost();
        var user = await host.SignIn("login3@mail.com");
        // A plain account is refused the plugin list with 401 before any plugin exists.
        Assert.Equal("Не достаточно прав доступа", await Error(await user.GetAsync("/api/v1/plugins/get"), HttpStatusCode.Unauthorized));

        var zip = new MemoryStream();
        // The third argument keeps the memory stream open after the archive is disposed, which is
        // when the zip's closing records get written; zip.ToArray below then reads the finished
        // archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            var plugin = Path.Combine(Root, "002_FreeFrontLogs", "src", "FreeFront.Logs", "bin", Configuration, "net10.0", "FreeFront.Logs.dll");
            archive.CreateEntryFromFile(plugin, "Plugins/FreeFront.Logs.dll");
        }
        // Each call builds new content around the same bytes, so the two uploads do not share one
        // request body.
        MultipartFormDataContent Upload() => new() { { new ByteArrayContent(zip.ToArray()), "file", "FreeFront.Logs.zip" } };
        var admin = await host.SignIn("login@mail.com");
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/v1/plugins/instal", Upload())).StatusCode);
        // Installing again after a restart must also succeed, and after that no uploaded zip may
        // be left in the Plugins folder.
        host.Restart();
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/v1/plugins/instal", Upload())).StatusCode);
        Assert.False(File.Exists(Path.Combine(host.ContentPath, "Plugins", "FreeFront.Logs.zip")));
        host.Restart();

        async Task<JsonNode?> Plugin() => (await Json(await admin.GetAsync("/api/v1/plugins/get"))).AsArray().SingleOrDefault();
        // Next makes a call, stops the program through appstop and restarts the host, so the
        // plugin state that call changed is read from a fresh process.
        async Task Next(string call)
        {
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(call)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/v1/plugins/appstop")).StatusCode);
            host.Restart();
        }
        var registered = (await Plugin())!;
        Assert.Equal("FreeFront.Logs", registered["name"]!.GetValue<string>());
        Assert.False(registered["itsEnable"]!.GetValue<bool>());
        var id = registered["id"]!.GetValue<int>();
        // The plugin's routes answer 404 while the plugin is registered but not yet enabled.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/plugins/logs/get")).StatusCode);

        await Next($"/api/v1/plugins/activate?id={id}");
        Assert.True((await Plugin())!["itsEnable"]!.GetValue<bool>());
        // Log file names use the short date form with any slash replaced by a dot; the date query
        // and the file list both use that same key.
        var today = DateTime.Now.ToShortDateString().Replace("/", ".");
        Assert.Contains(";Info;GET: /api/v1/plugins/logs/get;", await admin.GetStringAsync("/api/v1/plugins/logs/get"));
        Assert.Contains(";Info;Подключен плагин и активирован:  FreeFront.Logs.dll;System", await admin.GetStringAsync($"/api/v1/plugins/logs/get?date={today}"));
        Assert.Contains("Файл лога не найден", await admin.GetStringAsync("/api/v1/plugins/logs/get?date=01.01.2000"));
        Assert.Contains(today, (await admin.GetStringAsync("/api/v1/plugins/logs/getlogsfiles")).Split(','));

        await Next($"/api/v1/plugins/deactivate?id={id}");
        Assert.False((await Plugin())!["itsEnable"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/plugins/logs/get")).StatusCode);

        // Removal drops the plugin from the list at once but leaves its DLL on disk. The file is
        // expected to be gone only after the next stop and restart, which Next on the list call
        // provides.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/v1/plugins/remove?id={id}")).StatusCode);
        Assert.Null(await Plugin());
        Assert.True(File.Exists(Path.Combine(host.ContentPath, "Plugins", "FreeFront.Logs.dll")));
        await Next("/api/v1/plugins/get");
        Assert.False(File.Exists(Path.Combine(host.ContentPath, "Plugins", "FreeFront.Logs.dll")));
    }

    [Fact]
    public async Task AppStopEndsTheProgramForTheAdminOnly()
    {
        using var host = new FreeFrontHost();
        foreach (var call in new[] { "/api/v1/system/appstop", "/api/v1/plugins/appstop" })
        {
            var user = await host.SignIn("login2@mail.com");
            Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync(call)).StatusCode);
            // WaitForExit(500) returning false shows that the process is still running half a
            // second after the refused call.
            Assert.False(host.Process.WaitForExit(500));

            var admin = await host.SignIn("login@mail.com");
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(call)).StatusCode);
            // An allowed stop ends the process, so the host is restarted before the next endpoint
            // is tried.
            host.Restart();
        }
    }
}
