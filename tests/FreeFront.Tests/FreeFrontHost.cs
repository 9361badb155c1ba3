/*
 * Runs the built program as a separate dotnet process for tests. Each host copies the program's
 * Data, Themes and ThemeAdmin folders and its settings file into a fresh temporary folder and
 * applies setting overrides. It then starts the DLL with that folder as working directory on a
 * free loopback port and waits until it answers HTTP. Helpers build cookie-keeping clients, sign
 * in, change settings through the admin API and read JSON answers. Dispose kills the process and
 * deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace FreeFront.Tests;

/// <summary>
/// Собранная программа, запущенная как в README: из копии её папки содержимого, с --urls на 127.0.0.1.
/// </summary>
public class FreeFrontHost : IDisposable
{
    /// <summary>
    /// Test output sits in bin/&lt;configuration&gt;/&lt;framework&gt;, so the parent folder's name
    /// gives the configuration used to locate the program's build.
    /// </summary>
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// The repository root is the first folder upward from the test output that contains
    /// FreeFront.sln.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string ContentPath = Path.Combine(Path.GetTempPath(), "freefront-" + Guid.NewGuid().ToString("N"));
    public readonly Uri Address = new($"http://127.0.0.1:{FreePort()}");
    public Process Process { get; private set; } = null!;

    public FreeFrontHost() : this([])
    {
    }

    protected FreeFrontHost(params (string Key, string Value)[] settings)
    {
        MakeContentFolder(ContentPath, settings);
        Start();
    }

    /// <summary>Копия папки содержимого программы с заданными настройками.</summary>
    public static void MakeContentFolder(string path, params (string Key, string Value)[] settings)
    {
        var source = Path.Combine(Root, "001_FreeFront", "src");
        foreach (var folder in new[] { "Data", "Themes", "ThemeAdmin" })
        {
            CopyFolder(Path.Combine(source, folder), Path.Combine(path, folder));
        }
        Directory.CreateDirectory(Path.Combine(path, "AppData"));
        Directory.CreateDirectory(Path.Combine(path, "wwwroot"));
        Directory.CreateDirectory(Path.Combine(path, "Plugins"));
        var xml = XDocument.Load(Path.Combine(source, "AppData", "settings.xml"));
        foreach (var (key, value) in settings)
        {
            // Single throws when a key is missing from the settings file or appears twice, so
            // overrides can only change settings that exist.
            xml.Descendants("setting").Single(x => x.Attribute("key")!.Value == key).Value = value;
        }
        xml.Save(Path.Combine(path, "AppData", "settings.xml"));
    }

    public void Start()
    {
        // The working directory becomes the content root, so the program reads and writes the
        // copied folder.
        var program = Path.Combine(Root, "001_FreeFront", "src", "bin", Configuration, "net10.0", "FreeFront.dll");
        var info = new ProcessStartInfo("dotnet", $"\"{program}\" --urls {Address}")
        {
            WorkingDirectory = ContentPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process = Process.Start(info)!;
        // Both streams are read asynchronously, so the child never blocks on a full output pipe.
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        using var client = new HttpClient();
        // Polls up to 240 times, every 250 ms, about a minute. Any HTTP answer means the program
        // is up, and an exited process ends the wait and leads to the exception.
        for (var i = 0; i < 240 && !Process.HasExited; i++)
        {
            try
            {
                client.GetAsync(new Uri(Address, "/api/v1/account/itsauthorize")).GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(250);
            }
        }
        throw new InvalidOperationException("Программа не запустилась: " + ContentPath);
    }

    /// <summary>Ждёт, что программа остановится сама, и запускает её снова.</summary>
    public void Restart()
    {
        Assert.True(Process.WaitForExit(30000), "Программа не остановилась");
        Start();
    }

    /// <summary>
    /// Each client gets its own cookie jar, so every client is a separate session. Redirects are
    /// not followed, so tests can check status 302 and Location.
    /// </summary>
    public HttpClient Client() =>
        new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = Address };

    /// <summary>
    /// The default password is "login".
    /// </summary>
    public async Task<HttpClient> SignIn(string email, string password = "login")
    {
        var client = Client();
        var response = await client.PostAsync("/api/v1/account/login", Form(("Email", email), ("Password", password)));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return client;
    }

    /// <summary>Меняет настройки так, как это делает администратор: через settings/save.</summary>
    public async Task SaveSettings(params (string Key, string Value)[] settings)
    {
        var admin = await SignIn("login@mail.com");
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/v1/settings/save", Form(settings))).StatusCode);
    }

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(x => KeyValuePair.Create(x.Key, x.Value)));

    public static async Task<JsonNode> Json(HttpResponseMessage response)
    {
        // On failure, the assertion message carries the status code and the body.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public static async Task<string> Error(HttpResponseMessage response, HttpStatusCode status)
    {
        Assert.Equal(status, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["message"]!.GetValue<string>();
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released before being returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            // Kills the whole process tree before deleting the folder it uses.
            Process.Kill(true);
            Process.WaitForExit();
        }
        Directory.Delete(ContentPath, true);
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "FreeFront.sln")))
        {
            folder = folder.Parent!;
        }
        return folder.FullName;
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
