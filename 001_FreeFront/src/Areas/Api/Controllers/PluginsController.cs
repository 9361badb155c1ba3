/*
 * Admin-only JSON API for managing plugins: list them, install one from an uploaded archive, turn
 * it on or off, flag it for removal, or stop the host. Installing saves the upload into the
 * Plugins folder under the content path, extracts it over the content path itself, deletes the
 * archive and then stops the application. Enabling and disabling only change the ItsEnable column,
 * and disabling also unloads the AssemblyLoadContext that PluginsService holds under the plugin's
 * Context name. Removal flags the record and deletes the matching admin page post, and Get leaves
 * flagged records out.
 */
using System.Runtime.Loader;
using Asp.Versioning;
using FreeFront.Areas.Api.Models;
using FreeFront.Attributes;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FreeFront.Areas.Api.Controllers;

/// <summary>
/// Управление плагинами
/// </summary>
[Area("api")]
[ApiVersion("1.0")]
[ApiController]
[Route("api/v{version:apiVersion}/plugins")]
[Produces("application/json")]
[AuthorizeAPI(UserRoles.admin)]
public class PluginsController(IWebHostEnvironment _env,
    AppDbContext _db,
    IServiceCollection _services,
    IHostApplicationLifetime _applicationLifetime) : _MyController
{
    private IWebHostEnvironment env = _env;
    private AppDbContext db = _db;
    private IServiceCollection services = _services;
    /// <summary>
    /// Used by Instal and AppStop to request a graceful shutdown of the host.
    /// </summary>
    private readonly IHostApplicationLifetime applicationLifetime = _applicationLifetime;

    [HttpGet]
    [Route("get")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Plugin>))]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Get()
    {
        // Plugins flagged by Remove are left out, so they disappear from the list at once even
        // though their records stay.
        var res = await db.Plugins.AsNoTracking().Where(x => x.ItsNeedRemove == false).ToListAsync().ConfigureAwait(false);


        return new JsonResult(res);
    }

    [HttpPost]
    [Route("instal")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Instal(IFormFile file)
    {
        try
        {
            LogService.Add("Загрузка файла плагина на сервер", LogType.Info, User.Identity.Name);

            // Path.GetFileName drops any directory part of the client-supplied name, so the
            // archive is written straight into the Plugins folder.
            var targetPath = Path.Combine(SettingsService.GetContentPath, "Plugins", Path.GetFileName(file.FileName));

            // The using block closes the file before ExtractToDirectory opens the same path.
            using (var fileStream = new FileStream(targetPath, FileMode.Create))
            {
                await file.CopyToAsync(fileStream).ConfigureAwait(false);
            }

            // Entries are extracted relative to the content root, not the Plugins folder, and the
            // overwrite flag replaces files that already exist.
            System.IO.Compression.ZipFile.ExtractToDirectory(targetPath, SettingsService.GetContentPath, true);
            System.IO.File.Delete(targetPath);

            LogService.Add("Остановка приложения...", LogType.Info, "System");
            // The shutdown is only requested here, and the method still goes on to return 200.
            applicationLifetime.StopApplication();
        }
        catch (Exception er)
        {

            // A failure at any step (saving, extracting or deleting) gives 400 with a generic
            // message, and the exception text goes only to the log.
            LogService.Add("Ошибка при загрузке, распаковке файлов плагина: " + er.Message, LogType.Error, User.Identity.Name);
            return StatusCode(400, new ErrorMessage() { Message = "Ошибка при загрузке, распаковке файлов плагина" });
        }

        return Ok();
    }

    [HttpGet]
    [Route("activate")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Activate(int id)
    {
        // This is a tracked query, because the entity is changed and saved below.
        var plugin = await db.Plugins.FirstOrDefaultAsync(x => x.Id == id);

        if (plugin == null)
        {
            return NotFound(new ErrorMessage { Message = "Плагин не найден" });
        }

        plugin.ItsEnable = true;

        db.Plugins.Update(plugin);

        db.SaveChanges();

        LogService.Add("Подключен плагин и активирован:  " + plugin.Name, LogType.Info, "System");

        return Ok();
    }

    [HttpGet]
    [Route("deactivate")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Deactivate(int id)
    {
        var plugin = await db.Plugins.FirstOrDefaultAsync(x => x.Id == id);

        if (plugin == null)
        {
            return NotFound(new ErrorMessage { Message = "Плагин не найден" });
        }

        plugin.ItsEnable = false;

        db.Plugins.Update(plugin);

        db.SaveChanges();

        // Contexts are matched by name against plugin.Context, and if none is loaded only the
        // database flag changes.
        var assemblyLoadContext = PluginsService.AssemblyLoadContexts.FirstOrDefault(x => x.Name == plugin.Context);

        if (assemblyLoadContext != null)
        {
            // Unloading is cooperative, so the forced collection and finalizer wait help release
            // the context once nothing references its assemblies.
            assemblyLoadContext.Unload();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        LogService.Add("Плагин деактивирован:  " + plugin.Name, LogType.Info, "System");

        return Ok();
    }

    [HttpGet]
    [Route("remove")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Remove(int id)
    {
        var plugin = await db.Plugins.FirstOrDefaultAsync(x => x.Id == id);

        if (plugin == null)
        {
            return NotFound(new ErrorMessage { Message = "Плагин не найден" });
        }

        LogService.Add("Запрос на удаление плагина:  " + plugin.Name, LogType.Info, User.Identity?.Name ?? "System");

        // Nothing is deleted from disk here: the record is only flagged, which hides it from Get.
        plugin.ItsNeedRemove = true;

        db.Plugins.Update(plugin);

        // The admin page is found by exact URL, so plugin id 7 matches "/admin/plugins/7". The
        // flag and the post deletion are saved together below.
        var post = await db.Posts.FirstOrDefaultAsync(x => x.Url == $"/admin/plugins/{plugin.Id}");

        if (post != null)
        {
            db.Posts.Remove(post);
        }

        await db.SaveChangesAsync().ConfigureAwait(false);

        LogService.Add("Плагин будет удалён при следующем запуске приложения:  " + plugin.Name, LogType.Info, User.Identity?.Name ?? "System");

        return Ok();
    }

    [HttpGet]
    [Route("appstop")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    public IActionResult AppStop()
    {
        // Stops the host without touching any plugin files or records.
        LogService.Add("Остановка приложения...", LogType.Info, "System");
        applicationLifetime.StopApplication();

        return Ok();
    }
}
