/*
 * Serves the admin settings API: reading all non-shared settings grouped by category, and saving
 * posted form values into them. Both endpoints first look up the signed-in user by email and
 * reject unknown, unauthenticated, blocked or non-admin callers before touching settings. Both
 * read and change the in-memory list held by SettingsService, and Save persists it through
 * SettingsService.Save after the values are updated.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using FreeFront.Areas.Api.Models;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Attributes;
using FreeFront.Services;
using Asp.Versioning;

using System.Diagnostics;
using System.Text.Json;

namespace FreeFront.Areas.Api.Controllers;

/// <summary>
/// Настройки
/// </summary>
[Area("api")]
[ApiVersion("1.0")]
[ApiController]
[Route("api/v{version:apiVersion}/settings")]
[Produces("application/json")]
public class SettingsController : _MyController
{
    IWebHostEnvironment env;
    AppDbContext db;

    /// <summary>
    /// Times the Save request only; Restart and Stop bracket the work so the logged time covers
    /// just the update and persist.
    /// </summary>
    Stopwatch sw = new Stopwatch();

    public SettingsController(IWebHostEnvironment _env, AppDbContext _db)
    {
        env = _env;
        db = _db;
    }

    /// <summary>
    /// Получение настроек
    /// </summary>
    [HttpGet]
    [Route("get")]
    [ProducesResponseType(typeof(List<SettingsGroupModel>), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 401)]
    [ProducesResponseType(typeof(ErrorMessage), 404)]
    public async Task<IActionResult> Get()
    {
        //Проверка авторизации
        UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
        // An unknown email or an unauthenticated request both return 401.
        if (!User.Identity!.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });
        // A blocked user is answered with 404 and its own message, checked before the role test.
        if (user.ItsBlocked) return StatusCode(404, new ErrorMessage { Message = "Пользователь заблокирован" });
        //Проверка прав
        if (!User.IsInRole(UserRoles.admin.ToString())) return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        List<SettingsGroupModel> settingsGroups = new List<SettingsGroupModel>();
        // Settings in the "shared" category are never returned; grouping keeps the order in which
        // categories first appear, so categories A, B, A yield groups A (two settings) then B.
        foreach (Setting setting in SettingsService.Settings.Where(x => x.Category != "shared"))
        {
            // Linear search over the groups built so far; a null result means this category is
            // new.
            SettingsGroupModel groupModel = settingsGroups.FirstOrDefault(x => x.Name == setting.Category);
            if (groupModel != null)
            {
                groupModel.Settings.Add(setting);
            }
            else
            {
                groupModel = new SettingsGroupModel();
                groupModel.Name = setting.Category;
                groupModel.Settings.Add(setting);
                settingsGroups.Add(groupModel);
            }
        }
        return new JsonResult(settingsGroups);
    }

    /// <summary>
    /// Сохранение настроек
    /// </summary>
    [HttpPost]
    [Route("save")]
    [ProducesResponseType(typeof(List<SettingsGroupModel>), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 401)]
    [ProducesResponseType(typeof(ErrorMessage), 404)]
    public async Task<IActionResult> Save()
    {
        //Проверка авторизации
        UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
        if (!User.Identity!.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });
        if (user.ItsBlocked) return StatusCode(404, new ErrorMessage { Message = "Пользователь заблокирован" });
        //Проверка прав
        if (!User.IsInRole(UserRoles.admin.ToString())) return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        // Restart zeroes any earlier reading before timing this save.
        sw.Restart();
        var form = HttpContext.Request.Form;
        // Form keys with no matching setting key are ignored, and only the first value of a
        // multi-valued field is used.
        foreach (string key in form.Keys)
        {
            Setting setting = SettingsService.Settings.FirstOrDefault(x => x.Key == key);
            // Changes the shared setting object in place, so the new value is visible to other
            // readers even before Save runs.
            if (setting != null) setting.Value = form[key].First()!.ToString();
        }
        // Must run after all values are assigned so every change is persisted together.
        await SettingsService.Save();
        AddMsg("Успешно", "Настройки сохранены.", "success");
        sw.Stop();
        LogService.Add("Настройки изменены", LogType.Info, User.Identity.Name);
        Console.WriteLine($"Настройки сохранены. Время выполнения: {sw.ElapsedMilliseconds} Мсек.");
        return Ok();
    }
}
