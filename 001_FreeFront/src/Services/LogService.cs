/*
 * Writes log lines to one file per day in a Logs folder under the current directory, echoes each
 * line to the console, and reads a day's file back. AddAsync and Add build the same line and share
 * one semaphore, so a sync and an async writer never write to a file at once. Both do nothing when
 * EnableLogs is off and print their own errors instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FreeFront.Models;

namespace FreeFront.Services;

/// <summary>
/// Сервис ведения лога.
/// </summary>
public class LogService
{
    /// <summary>
    /// Папка с файлами логов.
    /// </summary>
    private static readonly string logsFolderPath = Path.Combine(Environment.CurrentDirectory, "Logs");

    /// <summary>
    /// Одна запись в файл лога за раз.
    /// </summary>
    private static readonly SemaphoreSlim fileLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Ведение лога.
    /// </summary>
    /// <param name="message">Сообщение.</param>
    /// <param name="logType">Тип лога.</param>
    /// <param name="userName">Имя инициатотра записи лога.</param>
    /// <returns></returns>
    public static async Task AddAsync(string message, LogType logType = LogType.Info, string userName = "System")
    {
        try
        {
            // The setting is checked on each call, so switching it takes effect from the next
            // entry.
            if (SettingsService.GetBool("EnableLogs"))
            {
                if (!Directory.Exists(logsFolderPath))
                {
                    Directory.CreateDirectory(logsFolderPath);
                }

                // The name is the culture's short date with slashes turned into dots, e.g. d/m/y
                // becomes d.m.y.log. GetLog builds the name the same way to find the file.
                var fileName = Path.Combine(logsFolderPath, DateTime.Now.ToShortDateString().Replace("/", ".") + ".log");

                // Each entry is one line of four semicolon-separated fields: time, type, message
                // and user.
                var result = $"{DateTime.Now.ToLongTimeString()};{logType.ToString()};{message};{userName}\n";

                Console.WriteLine(result.Replace(';', '\t').Replace("\n", string.Empty));

                // Only the file write is inside the lock; path building and the console echo
                // happen outside it.
                await fileLock.WaitAsync();
                try
                {
                    if (File.Exists(fileName) == true)
                    {
                        await File.AppendAllTextAsync(fileName, result);
                    }
                    else
                    {
                        await File.WriteAllTextAsync(fileName, result);
                    }
                }
                finally
                {
                    fileLock.Release();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Ошибка при добавлении лога: " + ex.Message);
        }
    }

    /// <summary>
    /// Добавление записи лога.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="logType"></param>
    /// <param name="userName"></param>
    public static void Add(string message, LogType logType = LogType.Info, string userName = "System")
    {
        try
        {
            if (SettingsService.GetBool("EnableLogs"))
            {
                if (!Directory.Exists(logsFolderPath))
                {
                    Directory.CreateDirectory(logsFolderPath);
                }

                var fileName = Path.Combine(logsFolderPath, DateTime.Now.ToShortDateString().Replace("/", ".") + ".log");

                var result = $"{DateTime.Now.ToLongTimeString()};{logType.ToString()};{message};{userName}\n";

                Console.WriteLine(result.Replace(';', '\t').Replace("\n", string.Empty));

                // Blocks the calling thread on the same semaphore that AddAsync awaits.
                fileLock.Wait();
                try
                {
                    if (File.Exists(fileName) == true)
                    {
                        File.AppendAllText(fileName, result);
                    }
                    else
                    {
                        File.WriteAllText(fileName, result);
                    }
                }
                finally
                {
                    fileLock.Release();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Ошибка при добавлении лога: " + ex.Message);
        }
    }

    /// <summary>
    /// Получить данные лога.
    /// </summary>
    /// <param name="date">День(месяц, год) лога.</param>
    /// <returns></returns>
    public static string GetLog(DateTime? date = null)
    {
        var result = string.Empty;

        // Without a date, today's file is read.
        var dateString = DateTime.Now.ToShortDateString().Replace("/", ".");

        if (date != null)
        {
            dateString = date.Value.ToShortDateString().Replace("/", ".");
        }

        var filePath = Path.Combine(logsFolderPath, dateString + ".log");

        if (File.Exists(filePath))
        {
            // The trailing newline is trimmed so that splitting the text does not yield an empty
            // last entry.
            result = File.ReadAllText(filePath).TrimEnd('\n');
        }
        else
        {
            // A missing file yields one entry in the normal four-field format with type Error, so
            // callers can parse it like a real log.
            result = $"{DateTime.Now.ToLongTimeString()};{LogType.Error.ToString()};Файл лога не найден или ещё не был создан;System";
        }

        return result;
    }
}
