/*
 * Public JSON API for post categories: a paged list that can be filtered by parent, a single
 * fetch, a total count, a name search, and create, update and delete for admins only. There is no
 * authorization attribute on the class, so the read endpoints carry none. Remove and Save look up
 * the caller in Users by Email equal to the identity name, answer 401 when there is no match, and
 * then check the admin role themselves. An empty result is reported as 404 with an ErrorMessage
 * rather than as an empty array.
 */
using Asp.Versioning;
using FreeFront.Areas.Api.Models;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace FreeFront.Areas.Api.Controllers;

/// <summary>
/// Категории страниц        
/// </summary>
[Area("api")]
[ApiVersion("1.0")]
[ApiController]
[Route("api/v{version:apiVersion}/postcategories")]
[Produces("application/json")]
public class PostCategoriesController(IWebHostEnvironment _env, AppDbContext _db) : _MyController
{
    private IWebHostEnvironment env = _env;
    private AppDbContext db = _db;

    [HttpGet]
    [Route("get")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<PostCategory>))]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Get(int skip = 0, int take = 20, int? parentId = null)
    {
        // Both branches below replace this list.
        List<PostCategory> res = new();

        if (parentId == null)
        {
            // Ordering by Name before Skip and Take keeps pages consistent: skip=20, take=20
            // returns the 21st to 40th categories in name order.
            res = await db.PostCategories.AsNoTracking()
                .OrderBy(x => x.Name)
                .Skip(skip)
                .Take(take)
                .ToListAsync().ConfigureAwait(false);
        }
        else
        {
            // A null parentId means no filter, so this branch can't select categories whose
            // ParentId is null.
            res = await db.PostCategories.AsNoTracking()
                .OrderBy(x => x.Name)
                .Where(x => x.ParentId == parentId)
                .Skip(skip)
                .Take(take)
                .ToListAsync().ConfigureAwait(false);
        }
        // A request that pages past the end gets 404, not an empty list.
        if (res.Count > 0)
            return new JsonResult(res);
        else
            return StatusCode(404, new ErrorMessage() { Message = "Нет категорий для отображения" });
    }


    [HttpGet]
    [Route("getsingle")]
    [ProducesResponseType(200, Type = typeof(PostCategory))]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> GetSingle(int id)
    {
        var res = await db.PostCategories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (res == null)
            return StatusCode(404, new ErrorMessage() { Message = "Данные не найдены" });
        else
            return new JsonResult(res);
    }

    [HttpGet]
    [Route("getcount")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> GetCount()
    {
        // Counts all categories, ignoring any parent, so it matches only the unfiltered Get.
        var res = await db.PostCategories.AsNoTracking().CountAsync().ConfigureAwait(false);
        return Ok(res);
    }


    [HttpGet]
    [Route("remove")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400, Type = typeof(ErrorMessage))]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Remove(int id)
    {
        //Проверим юзера
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name).ConfigureAwait(false);
        // 401 is returned either when the request is unauthenticated or when no user row has an
        // email equal to the identity name.
        if (!User.Identity.IsAuthenticated || user == null)
            return StatusCode(401, new ErrorMessage() { Message = "Ошибка авторизации" });

        // A blocked user gets 404 rather than an authorization status.
        if (user.ItsBlocked)
            return StatusCode(404, new ErrorMessage() { Message = "Пользователь заблокирован" });

        //Проверим существует ли запись
        var cat = await db.PostCategories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (cat == null)
            return StatusCode(400, new ErrorMessage() { Message = "Запись не найдена" });

        // The role is checked only after the record is known to exist, and a non-admin gets a bare
        // 400 with no message.
        if (User.IsInRole(UserRoles.admin.ToString()))
        {
            // The entity was read with AsNoTracking, so Remove attaches it and marks it deleted
            // before the save.
            db.PostCategories.Remove(cat);
            await db.SaveChangesAsync().ConfigureAwait(false);

            LogService.Add("Пользователь удалил категорию: " + cat.Name, LogType.Info, User.Identity.Name);

            return StatusCode(200);
        }
        else
            return StatusCode(400);
    }


    [HttpPost]
    [Route("save")]
    [ProducesResponseType(200, Type = typeof(PostCategory))]
    [ProducesResponseType(400, Type = typeof(ErrorMessage))]
    [ProducesResponseType(401, Type = typeof(ErrorMessage))]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Save([FromForm] PostCategory model)
    {
        //Проверим юзера
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name).ConfigureAwait(false);
        if (!User.Identity.IsAuthenticated || user == null)
            return StatusCode(401, new ErrorMessage() { Message = "Ошибка авторизации" });

        // Unlike Remove, Save rejects non-admins with 401 before any validation or lookup.
        if (!User.IsInRole(UserRoles.admin.ToString()))
            return StatusCode(401, new ErrorMessage() { Message = "Ошибка авторизации" });

        //Проверим правильность заполнения
        if (!ModelState.IsValid)
            return StatusCode(400, new ErrorMessage() { Message = "Верно заполните все поля" });

        //Проверим есть ли запись
        if (model.Id > 0)
        {
            // This lookup only confirms that the row exists. Because it isn't tracked, Update
            // below can attach the posted model with the same key.
            var cat = await db.PostCategories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == model.Id).ConfigureAwait(false);
            if (cat == null)
                return StatusCode(400, new ErrorMessage() { Message = "Категория не найдена" });

            //Обновим запись
            cat = model;
            // Update marks every property as modified, so all fields of the bound form model
            // overwrite the stored row, including ones the form didn't send, which bind as
            // defaults.
            db.PostCategories.Update(cat);
            await db.SaveChangesAsync().ConfigureAwait(false);

            LogService.Add("Пользователь отредактировал категорию: " + cat.Name, LogType.Info, User.Identity.Name);

            return new JsonResult(cat);
        }
        else
        {
            //Создадим запись
            await db.PostCategories.AddAsync(model).ConfigureAwait(false);
            // After the save, the database-generated Id is set on model and returned to the
            // caller.
            await db.SaveChangesAsync().ConfigureAwait(false);

            LogService.Add("Пользователь создал новую категорию: " + model.Name, LogType.Info, User.Identity.Name);

            return new JsonResult(model);
        }
    }


    [HttpGet]
    [Route("find")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<PostCategory>))]
    [ProducesResponseType(404, Type = typeof(ErrorMessage))]
    public async Task<IActionResult> Find(string name)
    {
        List<PostCategory> res = new();

        // Names shorter than two characters give 404 before any query is run.
        if (name.Length < 2)
            return StatusCode(404, new ErrorMessage() { Message = "Не менее 2х символов" });

        // EF Core turns Contains into a SQL LIKE-style match, so whether case matters depends on
        // the database collation.
        res = await db.PostCategories.AsNoTracking()
                .Where(x => x.Name.Contains(name))
                .ToListAsync().ConfigureAwait(false);


        // A search with no matches gives 404 rather than an empty array.
        if (res.Count > 0)
            return new JsonResult(res);
        else
            return StatusCode(404, new ErrorMessage() { Message = "Нет данных для отображения" });
    }
}
