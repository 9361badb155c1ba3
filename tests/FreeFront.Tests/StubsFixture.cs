/*
 * Starts the SMTP and Telegram stubs as one bash process on two free ports, with a fresh output
 * folder, and blocks until both ports accept connections. Tests then read what the stubs saved as
 * files in that folder, mail under mail and messages under telegram. Dispose kills the whole
 * process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using MimeKit;

namespace FreeFront.Tests;

/// <summary>
/// Стенды из stubs/ (SMTP и Telegram Bot API), запущенные их собственным стартом stubs/start.sh.
/// </summary>
public sealed class StubsFixture : IDisposable
{
    public readonly string OutPath = Path.Combine(Path.GetTempPath(), "freefront-stubs-" + Guid.NewGuid().ToString("N"));
    public readonly int SmtpPort = FreeFrontHost.FreePort();
    public readonly int TelegramPort = FreeFrontHost.FreePort();
    private readonly Process process;

    public StubsFixture()
    {
        var script = Path.Combine(FreeFrontHost.Root, "stubs", "start.sh");
        process = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{OutPath}\" {SmtpPort} {TelegramPort}") { WorkingDirectory = FreeFrontHost.Root })!;
        foreach (var port in new[] { SmtpPort, TelegramPort })
        {
            // Each port is polled every 200 ms. After 600 failed tries (about two minutes), or
            // once the script has exited, the filter lets the SocketException escape and the
            // fixture fails.
            for (var i = 0; ; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (i < 600 && !process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }

    /// <summary>Письмо, которое SMTP-стенд принял для этого адреса.</summary>
    public MimeMessage Mail(string email) =>
        Wait(() => Files("mail").Select(x => MimeMessage.Load(x)).LastOrDefault(x => x.To.Mailboxes.Any(m => m.Address == email)));

    /// <summary>Сообщения, которые Telegram-стенд принял.</summary>
    public string[] TelegramMessages() => Files("telegram").Select(File.ReadAllText).ToArray();

    /// <summary>
    /// A missing folder yields an empty array. Files are sorted oldest first by write time, so
    /// LastOrDefault in Mail picks the newest matching message.
    /// </summary>
    private string[] Files(string folder)
    {
        var path = Path.Combine(OutPath, folder);
        return Directory.Exists(path) ? Directory.GetFiles(path).OrderBy(File.GetLastWriteTimeUtc).ToArray() : [];
    }

    /// <summary>
    /// Retries get up to 50 times, 100 ms apart, which is about five seconds in all, and throws
    /// TimeoutException if the value stays null.
    /// </summary>
    private static T Wait<T>(Func<T?> get)
    {
        for (var i = 0; i < 50; i++)
        {
            var value = get();
            if (value != null)
            {
                return value;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException();
    }

    public void Dispose()
    {
        // Kill(true) also ends the script's child processes before the folder is removed.
        process.Kill(true);
        process.WaitForExit();
        Directory.Delete(OutPath, true);
    }
}
