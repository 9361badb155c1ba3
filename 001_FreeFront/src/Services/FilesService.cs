/*
 * Deletes every subdirectory of the files folder under the web root, with its contents. Files
 * directly in that folder remain, and errors such as a missing folder are only printed.
 */
using Microsoft.AspNetCore.Hosting;

namespace FreeFront.Services;

/// <summary>
/// Сервис управления файлами.
/// </summary>
public class FilesService
{
    /// <summary>
    /// Очистка файлов всех скриптов.
    /// </summary>
    public static void CleanFilesFolder(IWebHostEnvironment env)
    {
        try
        {
            var resourceFolder = Path.Combine(env.WebRootPath, "files");

            DirectoryInfo folder = new DirectoryInfo(resourceFolder);

            foreach (var dir in folder.GetDirectories())
            {
                dir.Delete(true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
        }
    }
}
