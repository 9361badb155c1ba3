/*
 * Renders the error page for a status code. Error loads the post stored at URL "/error" and fills
 * its {statuscode}, {posttitle} and {postdescription} placeholders with the code and with a
 * Russian title and description chosen by a switch. The resulting HTML goes to the view through
 * ViewBag.Content. The title table matches the one in StaticPagesMiddleware.RedirectTo, so both
 * error paths show the same texts.
 */
using System.Linq;
using System.Threading.Tasks;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace FreeFront.Controllers;

public class SystemController : _MyController
{
    private readonly IWebHostEnvironment env;
    private readonly AppDbContext        db;

    public SystemController(IWebHostEnvironment _env, AppDbContext _db)
    {
        env = _env;
        db  = _db;
    }

    public async Task<IActionResult> Error(int id)
    {
        // The feature is present only when the status-code pages middleware re-executed the
        // request; on a direct call it is null and OriginalPath is not set.
        var statusCodeReExecuteFeature = HttpContext.Features.Get<IStatusCodeReExecuteFeature>();
        if (statusCodeReExecuteFeature != null)
        {
            ViewData["OriginalPath"] = statusCodeReExecuteFeature.OriginalPath;
        }

        Post postError = await db.Posts.AsNoTracking().FirstOrDefaultAsync(x => x.Url == "/error");
        string content = postError.Content;
        string postTitle = "Произошла ошибка!";
        string postDesc = "В процессе обработки запроса произошла ошибка. Попробуйте позже.";
        // Codes 400, 401, 403 and 404 get their own texts; any other id, for example 500, takes
        // the generic default text.
        switch (id)
        {
            case 400: // BadRequest
                postTitle = "Произошла ошибка!";
                postDesc = "В процессе обработки запроса произошла ошибка. Попробуйте позже.";
                break;
            case 401: // Unauthorized
                postTitle = "Доступ запрещен!";
                postDesc = "Извините, но страница требует аутентификации.";
                break;
            case 403: // Forbidden
                postTitle = "Доступ запрещен";
                postDesc = "Извините, но у вас нет прав на доступ к этой странице.";
                break;
            case 404: // NotFound
                postTitle = "Страница не найдена";
                postDesc = "Извините, но страница, которую вы искали, не найдена.";
                break;
            default:
                postTitle = "Произошла ошибка";
                postDesc = "В процессе обработки запроса произошла ошибка.";
                break;
        }

        // Replace swaps every occurrence, so a template may show the code or title more than once;
        // id 404 turns each {statuscode} into 404.
        content = content.Replace("{statuscode}", id.ToString());
        content = content.Replace("{posttitle}", postTitle);
        content = content.Replace("{postdescription}", postDesc);
        ViewBag.Content = content;
        return View();
    }
}
