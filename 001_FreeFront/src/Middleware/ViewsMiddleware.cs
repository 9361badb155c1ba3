/*
 * Counts views per URL and day after the response is produced. InvokeAsync runs the rest of the
 * pipeline first, so the final status code is known. It then increments today's row for the path
 * and query string, or inserts one with 1 view. Any error while counting is swallowed, so the
 * response is unaffected.
 */
using FreeFront.DataBase;
using FreeFront.Models;
using Microsoft.EntityFrameworkCore;

namespace FreeFront.Middleware;

public class ViewsMiddleware
{
    private readonly RequestDelegate _next;

    public ViewsMiddleware(RequestDelegate next)
    {
        _next = next;
    }
    
    public async Task InvokeAsync(HttpContext context)
    {
        await _next.Invoke(context);
        //Не критично, поэтому выполняем внутри try
        try
        {
            // The query string is part of the key, so /a?x=1 and /a?x=2 are counted separately.
            string url = $"{context.Request.Path}{context.Request.QueryString}";

            using (AppDbContext db = new AppDbContext())
            {
               var viewDB = await db.ViewsUrl.AsNoTracking().FirstOrDefaultAsync(x=>x.DateShort == DateOnly.FromDateTime(DateTime.Now) && x.UrlShort == url);
               if (viewDB != null)
               {
                   viewDB.Views++;
                   viewDB.LastStatusCode = context.Response.StatusCode;
                   db.ViewsUrl.Update(viewDB);
                   await db.SaveChangesAsync();
                   return;
               }

               ViewUrl viewNew = new ViewUrl
               {
                   DateShort = DateOnly.FromDateTime(DateTime.Now),
                   UrlShort = url,
                   Views = 1,
                   LastStatusCode = context.Response.StatusCode
               };

               await db.ViewsUrl.AddAsync(viewNew);
               await db.SaveChangesAsync();
            }            
        }
        catch (Exception)
        {
        }
    }
}
