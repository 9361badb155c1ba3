/*
 * Serves admin-only read endpoints over the per-URL view counters stored in db.ViewsUrl. Get
 * returns the raw rows for a range of days, sorted by view count. GetViews folds the same rows
 * into one total per day for the last N days. Both methods only read, using AsNoTracking, and both
 * measure "today" with the server's local clock through DateTime.Now.
 */
using FreeFront.DataBase;
using FreeFront.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using FreeFront.Controllers;
using Asp.Versioning;
using FreeFront.Areas.Api.Models;
using FreeFront.Attributes;

namespace FreeFront.Areas.Api.Controllers
{
    [Area("api")]
    [ApiVersion("1.0")]
    [ApiController]
    [Route("api/v{version:apiVersion}/analitics")]
    [Produces("application/json")]
    [AuthorizeAPI(UserRoles.admin)]
    public class AnaliticsController : _MyController
    {
        IWebHostEnvironment env;
        AppDbContext db;
        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        public AnaliticsController(
            IWebHostEnvironment _env,
            AppDbContext _db)
        {
            env = _env;
            db = _db;
        }

        #region get
        /// <summary>
        /// Вывести список всех записей  
        /// </summary>
        /// <param name="startDate">Дата начала (необязательный параметр)</param>
        /// <returns></returns>
        [HttpGet]
        [Route("get")]       
        [ProducesResponseType(typeof(List<ViewUrl>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Get(DateTime? startDate = null, DateOnly? stopDate = null)
        {
            // With no dates, only today's rows are returned. Today is the server's local date, so
            // the day boundary follows the server's time zone.
            if (startDate == null && stopDate == null)
            {
                var model = await db.ViewsUrl
                    .AsNoTracking()
                    .Where(x => x.DateShort == DateOnly.FromDateTime(DateTime.Now))
                    .OrderByDescending(x => x.Views)
                    .ToListAsync();
                return new JsonResult(model);

            }
            else if (startDate != null && stopDate == null)
            {
                var model = await db.ViewsUrl
                   .AsNoTracking()
                   .Where(x => x.DateShort >= DateOnly.FromDateTime(startDate.Value) && x.DateShort <= DateOnly.FromDateTime(DateTime.Now))
                   .OrderByDescending(x => x.Views)
                   .ToListAsync();
                return new JsonResult(model);

            }
            else if (startDate != null && stopDate != null)
            {
                var model = await db.ViewsUrl
                   .AsNoTracking()
                   .Where(x => x.DateShort >= DateOnly.FromDateTime(startDate.Value) && x.DateShort <= stopDate.Value)
                   .OrderByDescending(x => x.Views)
                   .ToListAsync();
                return new JsonResult(model);
            }
            // Reached only when stopDate is given without startDate, a combination the method
            // rejects.
            return BadRequest();
        }

        #endregion



        [HttpGet]
        [Route("getviews")]
        [ProducesResponseType(typeof(List<ViewsAnaliticsViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetViews(int takeDays)
        {
            // Holds one entry per day, newest first. A takeDays of zero or less skips the loop, so
            // the response is an empty list.
            List<ViewsAnaliticsViewModel> ListViews = new List<ViewsAnaliticsViewModel>();

            for (int i = 0; i < takeDays; i++)
            {
                DateOnly dnow = DateOnly.FromDateTime(DateTime.Now);
                // i counts days back from today, so takeDays = 3 yields today, yesterday and the
                // day before, in that order.
                DateOnly dt = dnow.AddDays(i * -1);
                // Each day runs its own synchronous Sum query, so one call makes takeDays round
                // trips to the database.
                ListViews.Add(new ViewsAnaliticsViewModel
                {
                    Date = dt,
                    Views = db.ViewsUrl.AsNoTracking().Where(x => x.DateShort == dt).Sum(x => x.Views)
                });

            }

            return new JsonResult(ListViews);
        }
    }
}
