/*
 * Renders database pages for requests other than API, Swagger, /system or wwwroot paths.
 * InvokeAsync first picks the theme folder. GeneratePage then finds the post by URL, checks
 * access, counts the view, wraps it in a layout and inlines partials. The HTML next passes through
 * setting substitution, authorization blocks, removal of comments and leftover tokens, global
 * tokens and optional debug output before it is written. Missing or forbidden pages are answered
 * by RedirectTo, which writes the error page itself, so GeneratePage returns an empty string that
 * the later steps keep empty.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using FreeFront.DataBase;
using FreeFront.Services;
using Microsoft.EntityFrameworkCore;

namespace FreeFront.Middleware;

/// <summary>
/// Создаётся на каждый запрос (AddTransient в Program.cs): поля ниже относятся к одному запросу.
/// </summary>
public class StaticPagesMiddleware : IMiddleware
{
    /// <summary>
    /// Restarted for each rendered page; stopped before debug output, or earlier by RedirectTo.
    /// </summary>
    Stopwatch sw = new Stopwatch();
    /// <summary>
    /// Heap growth during rendering in KB, set in InvokeAsync and shown by ShowDebugInfo.
    /// </summary>
    long consumedInKilobytes;
    private RegexOptions      regexOptions         = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace;
    /// <summary>
    /// Caps the passes of ReplacePartials, so partials that include each other stop after 10 passes
    /// instead of recursing forever.
    /// </summary>
    private int               maxIteration         = 10;
    /// <summary>
    /// Pass counter of ReplacePartials, reset to 0 when its recursion ends.
    /// </summary>
    int                       currentIteration     = 0;
    string                    theme                = string.Empty;
    /// <summary>
    /// Absolute theme folder, set before GeneratePage, which reads layouts and partials from its
    /// partials subfolder.
    /// </summary>
    string                    currentThemePathFolder= string.Empty;
    /// <summary>
    /// Messages from AddGenerateError, listed in the admin debug block.
    /// </summary>
    List<string>              generateErrorList    = new List<string>();


    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        string path = context.Request.Path;
        
        // Every request is logged, static files and API calls included, under the user name or
        // System when anonymous.
        LogService.Add(context.Request.Method + ": " + path, LogType.Info, context?.User?.Identity?.Name ??"System");

        if (ItsNotTargetUrl(path))
        {
            await next.Invoke(context);
        }
        else
        {
            long heap_size_before = GC.GetTotalMemory(false);
            sw.Restart();

            theme = SettingsService.GetValue("Theme");
            // Case-sensitive prefix test: /admin pages use ThemeAdmin, and all other pages use
            // Themes/<Theme setting> under the working directory.
            if(path.StartsWith("/admin"))
            {
                currentThemePathFolder = Path.Combine(Environment.CurrentDirectory, "ThemeAdmin");
            }
            else
            {
                currentThemePathFolder = Path.Combine(Environment.CurrentDirectory, "Themes", theme);    
            }
            
            long heap_size_after;            
            // Settings are filled before authorization blocks are cut, comments and unresolved
            // {partial} tokens are removed after that, and global tokens are filled last. On the
            // error paths each step receives and returns an empty string.
            string content = await GeneratePage(context);
            content = ReplaceSettings(content);
            content = CheckAuthorization(content, context);
            content = CleanContent(content);
            content = ReplaceGlobal(content, context);

            sw.Stop();
            heap_size_after = GC.GetTotalMemory(false);
            // Example: 10,485,760 bytes before and 10,747,904 after gives 262,144 / 1024 = 256 KB;
            // a garbage collection in between can make the figure smaller or negative.
            consumedInKilobytes = (heap_size_after - heap_size_before)/1024;
            
            // Runs after the stopwatch stops, so the reported time excludes building the debug
            // block.
            content = ShowDebugInfo(content, context);          

            if(SettingsService.GetBool("DisableIndexBots"))
            {
                // Only a bare lowercase <head> tag matches; a head with attributes gets no robots
                // tag.
                content = content.Replace("<head>", "<head>\n<meta name=\"robots\" content=\"noindex, nofollow\" />");
            }
            
            if(SettingsService.GetBool("AppendUrlCMS"))
            {
               // Runs after ShowDebugInfo, whose block ends with </body>, so the hidden link lands
               // after the debug block.
               content = content.Replace("</body>", "<a style=\"display:none\" href=\"https://cms-home.example\">Сайт создан на FreeFront CMS</a></body>");
            }
            
            // On the error paths RedirectTo has already written the page, and this writes an empty
            // string.
            await context.Response.WriteAsync(content);
        }
    }

    /// <summary>
    /// Returns true for requests left to later middleware. The root path is always rendered.
    /// Prefixes /api, /swagger and /system pass case-insensitively, so /apiary passes too. Exact
    /// wwwroot file names and first-level wwwroot folders also pass, and the folder is read from
    /// disk on each call.
    /// </summary>
    private bool ItsNotTargetUrl(string path)
    {
        if (path == "/")
        {
            return false;
        }
        
        if (path.ToLower().StartsWith("/api") || path.ToLower().StartsWith("/swagger") || path.ToLower().StartsWith("/system"))
        {
            return true;
        }
        
        DirectoryInfo folderInfo = new DirectoryInfo(Path.Combine(Environment.CurrentDirectory, "wwwroot"));
        //Файлы в корне
        foreach (var file in folderInfo.GetFiles())
        {
            if (file.Name.ToLower() == (path.ToLower().TrimStart('/')))
            {
                return true;
            }
        }
        //Папки в корне
        foreach (var folder in folderInfo.GetDirectories())
        {
            // Appending / to both sides makes the match whole-segment: /css/site.css gives
            // css/site.css/, which starts with css/, while /cssx gives cssx/, which does not.
            if ((path.ToLower().TrimStart('/') + "/").StartsWith(folder.Name.ToLower() + "/"))
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Returns the page HTML with layout, partials and post fields filled in, or an empty string
    /// after RedirectTo has written a 401, 403 or 404 page.
    /// </summary>
    private async Task<string> GeneratePage(HttpContext context)
    {
        string path = context.Request.Path;
        
        Models.Post post;
        using (AppDbContext db = new AppDbContext())
        {
            // The database compares the stored Url, so its collation decides whether /About
            // matches /about.
            post = await db.Posts.AsNoTracking().FirstOrDefaultAsync(x => x.Url == path);
            if (post == null)
            {
                await RedirectTo(context, "/system/error/404", 404);
                return string.Empty;
            }

            // Access checks run only for private, unverified or sign-in-only posts.
            if (!post.ItsPublic || !post.ItsVerify || post.ItsAuthorizeOnly)
            {
                // The identity name is matched against the user's Email; anonymous requests find
                // no user.
                var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == context.User.Identity.Name);
                if (user == null)
                {
                    // With no user, sign-in-only posts answer 401, and private or unverified ones
                    // answer 403.
                    if (post.ItsAuthorizeOnly)
                    {
                        await RedirectTo(context, "/system/error/401", 401); //Доступ запрещен (401)
                    }
                    else
                    {
                        await RedirectTo(context, "/system/error/403", 403); //Доступ запрещен (403)
                    }
                    return string.Empty;
                }
                else
                {
                    if (user.ItsBlocked)
                    {
                        await RedirectTo(context, "/system/error/403", 403); //Доступ запрещен (403)
                        return string.Empty;
                    }
                    
                    if (!post.ItsPublic || !post.ItsVerify)
                    {
                        // The post's owner always passes; other users pass only if their role is
                        // neither user nor author.
                        if (user.Id != post.UserId)
                        {
                            if (user.Role == UserRoles.user.ToString() || user.Role == UserRoles.author.ToString())
                            {
                                await RedirectTo(context, "/system/error/403", 403); //Доступ запрещен (403)
                                return string.Empty;
                            }
                        }
                    }

                    if (post.ItsAuthorizeOnly)
                    {
                        // Admins pass; other roles pass when Roles is empty or contains their role
                        // name as a substring, e.g. Roles "author,editor" admits author.
                        if (user.Role != UserRoles.admin.ToString())
                        {
                            if (!string.IsNullOrEmpty(post.Roles))
                            {
                                if (!post.Roles.Contains(user.Role))
                                {
                                    await RedirectTo(context, "/system/error/403", 403); //Доступ запрещен (403)
                                    return string.Empty;
                                }
                            }
                        }
                    }
                }
            }
            
            //Счетчик просмотра
            post.Views++;
            // The post was read without tracking, so Update attaches it and marks every column
            // modified; the whole row is saved, and {postviews} shows the new count.
            db.Update(post);
            await db.SaveChangesAsync();
        }

        //Путь к папке partials нашей темы
        string partialsPath = Path.Combine(currentThemePathFolder, "partials");
        
        //Путь до файла шаблона
        string layoutPath = Path.Combine(partialsPath, "_layout.html");
        // Layout landing gives partials/landing.html; an empty Layout uses _layout.html, and the
        // literal text null means no layout.
        if (!string.IsNullOrEmpty(post.Layout) && post.Layout != "null")
        {
            layoutPath = Path.Combine(partialsPath, post.Layout + ".html");
        }

        context.Response.Headers["Content-Type"] = "text/html; charset=utf-8";

        //Магия по подмене частичных шаблонов в контенте

        string content=string.Empty;
        if (post.Layout != "null")
        {
            // A named layout file that does not exist is answered as 404.
            if (!File.Exists(layoutPath))
            {
                await RedirectTo(context, "/system/error/404", 404); //Не найдено (404)
                return string.Empty;
            }

            content = await File.ReadAllTextAsync(layoutPath);
            // Post content goes in before partials and placeholders are replaced, so tokens
            // written inside the post are processed too.
            content = content.Replace("{body}", post.Content);
        }
        else
        {
            content = post.Content;
        }
        
        content = await ReplacePartials(content, partialsPath);

        // string.Replace treats a null new value as empty, so a null post field removes its
        // placeholder.
        content = content.Replace("{postid}", post.Id.ToString());
        content = content.Replace("{posttitle}", post.Title);
        content = content.Replace("{postdescription}", post.Description);
        content = content.Replace("{posturl}", post.Url);
        content = content.Replace("{postdatecreate}", post.DateCreate);
        content = content.Replace("{postdatelastmodified}", post.DateLastModified);
        content = content.Replace("{posttags}", post.Tags);
        content = content.Replace("{postviews}", post.Views.ToString());
        content = content.Replace("{postimageurl}", post.ImageUrl);
        // Filled last, so this copy of the content is not scanned for partials or post fields,
        // though later steps still process it.
        content = content.Replace("{postcontent}", post.Content);
        return content;
    }

    /// <summary>
    /// Each pass replaces {partial name} with the text of name.html for every file in the partials
    /// folder, and runs again while a {partial token remains, up to maxIteration. Example: the
    /// layout uses {partial header} and header.html uses {partial menu}. Pass one inlines header,
    /// and inlines menu too if menu.html is listed after header.html. Otherwise pass two inlines
    /// menu.
    /// </summary>
    private async Task<string> ReplacePartials(string content, string partialsPath)
    {
        //Обход по всем файлам шаблонов и меняем их в контенте
        var partials = Directory.GetFiles(partialsPath, "*.html");
        foreach (var part in partials)
        {
            FileInfo fileInfo = new FileInfo(part);
            string    partName  = fileInfo.Name.Replace(".html", string.Empty);

            if (content.Contains("{partial " + partName + "}"))
            {
                content = content.Replace("{partial " + partName + "}",
                    await File.ReadAllTextAsync(part));
            }
        }

        currentIteration++;
        if (content.Contains("{partial ") && currentIteration < maxIteration)
        { 
            return await ReplacePartials(content, partialsPath);
        }
        
        // The counter is an instance field, so without the reset a later call would start with
        // passes already spent.
        currentIteration = 0;
        return content;
    }
    
    /// <summary>
    /// Removes all HTML comments, lazily and across lines, then every leftover {partial name}
    /// token, such as one naming a missing file. Names with characters outside \w, like a hyphen,
    /// do not match and stay.
    /// </summary>
    private string CleanContent(string content)
    {
        //Чистим контент от<!-- --> и {partial }
        RegexOptions options = RegexOptions.IgnoreCase  | RegexOptions.Singleline  | RegexOptions.IgnorePatternWhitespace;
        var          regex   = new Regex("<!--.*?-->", options);
        content = regex.Replace(content, string.Empty);

        regex = new Regex(@"({)partial\s*\w*(})", regexOptions);
        content = regex.Replace(content, string.Empty);

        return content;
    }
    
    /// <summary>
    /// Shows or cuts tag-delimited blocks by sign-in state. Anonymous users lose &lt;authorize&gt;
    /// and every &lt;authorize-role&gt; block and keep &lt;notauthorized&gt; contents. Signed-in
    /// users lose &lt;notauthorized&gt; blocks and keep &lt;authorize&gt; contents. They keep
    /// &lt;authorize-role&gt; contents only for roles they hold. Example for an admin:
    /// &lt;authorize-admin&gt;X&lt;/authorize-admin&gt;&lt;authorize-author&gt;Y&lt;/authorize-author&gt;
    /// becomes X.
    /// </summary>
    private string CheckAuthorization(string content, HttpContext context)
    {
        IIdentity         identity = context.User.Identity;
        RegexOptions      options  = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace;

        if (!identity.IsAuthenticated)
        {
            //Ищем блоки для авторизированных и вырезаем все что между ними
            var regex = new Regex("<authorize>.*?</authorize>", options);
            // Singleline lets a block span lines; the lazy .*? ends at the first closing tag, so
            // blocks of one tag cannot nest.
            content = regex.Replace(content, string.Empty);

            var roles = Enum.GetNames(typeof(UserRoles));
            foreach (var role in roles)
            {
                regex   = new Regex($"<authorize-{role}>.*?</authorize-{role}>", options);
                content = regex.Replace(content, string.Empty);
            }
            
            content = content.Replace("<notauthorized>", string.Empty);
            content = content.Replace("</notauthorized>", string.Empty);
        }
        else
        {
            //Ищем блоки для не авторизированных и вырезаем все что между ними
            var regex = new Regex("<notauthorized>.*?</notauthorized>", options);
            content = regex.Replace(content, string.Empty);

            var roles = Enum.GetNames(typeof(UserRoles));
            foreach (var role in roles)
            {
                if (context.User.IsInRole(role))
                {
                    // Unwrapping is a case-sensitive Replace while cutting is a case-insensitive
                    // regex, so tags whose case differs from the enum name are cut but never
                    // unwrapped.
                    content = content.Replace("<authorize-" + role + ">", string.Empty);
                    content = content.Replace("</authorize-" + role + ">", string.Empty);
                }
                else
                {
                    regex   = new Regex($"<authorize-{role}>.*?</authorize-{role}>", options);
                    content = regex.Replace(content, string.Empty);
                }
            }

            content = content.Replace("<authorize>", string.Empty);
            content = content.Replace("</authorize>", string.Empty);
        }
        
        return content;
    }

    /// <summary>
    /// Writes the response in place instead of sending a redirect. It sets the status code and
    /// writes the /error post, with its placeholders filled from the same table as
    /// SystemController.Error. Because the caller then returns an empty string, the robots and
    /// debug additions never reach this page.
    /// </summary>
    private async Task RedirectTo(HttpContext context, string localUrl, int statusCode)
    {
        context.Response.StatusCode = statusCode;
        context.Response.Headers["Content-Type"] = "text/html; charset=utf-8";
        // Freezes the timing at the failure; the later Stop in InvokeAsync has no further effect.
        sw.Stop();
        
        string content;
        string postTitle;
        string postDesc;

        Models.Post postError;
        using (AppDbContext db = new AppDbContext())
        {
            postError = await db.Posts.AsNoTracking().FirstOrDefaultAsync(x => x.Url == "/error");
        }

        content  = postError.Content;
        postTitle = "Произошла ошибка!";
        postDesc  = "В процессе обработки запроса произошла ошибка. Попробуйте позже.";
        switch (statusCode)
        {
            case 400: // BadRequest
                postTitle =  "Произошла ошибка!";
                postDesc = "В процессе обработки запроса произошла ошибка. Попробуйте позже.";
                break;
            case 401: // Unauthorized
                postTitle =  "Доступ запрещен!";
                postDesc = "Извините, но страница требует аутентификации.";
                break;
            case 403: // Forbidden
                postTitle =  "Доступ запрещен";
                postDesc = "Извините, но у вас нет прав на доступ к этой странице.";
                break;
            case 404: // NotFound
                postTitle =  "Страница не найдена";
                postDesc = "Извините, но страница, которую вы искали, не найдена.";
                break;
            default:
                postTitle =  "Произошла ошибка";
                postDesc = "В процессе обработки запроса произошла ошибка.";
                break;
        }
        content = content.Replace("{statuscode}", statusCode.ToString());
        content = content.Replace("{posttitle}", postTitle);
        content = content.Replace("{postdescription}", postDesc);
        
        await context.Response.WriteAsync(content);
    }
    
    /// <summary>
    /// Fills {set Key} with the value of a public setting and with empty text for a private one.
    /// Example: public SiteName = My blog turns {set SiteName} into My blog; unknown keys stay as
    /// written.
    /// </summary>
    private string ReplaceSettings(string content)
    {
        //Обработка настроек (замена группы {set %key%} на %value%
        foreach (Models.Setting setting in SettingsService.Settings)
        {
            if (setting.ItsPublic)
            {
                content = content.Replace("{set " + setting.Key + "}", setting.Value);
            }
            else
            {
                content = content.Replace("{set " + setting.Key + "}", string.Empty);
            }
        }

        return content;
    }
    
    /// <summary>
    /// Runs after ReplaceSettings, so a stored setting with a global key takes precedence. The path
    /// is HTML-encoded, the protocol comes from the request (e.g. HTTP/1.1), and dates use the
    /// server's local clock and the current culture's format.
    /// </summary>
    private string ReplaceGlobal(string content, HttpContext context)
    {
        // Обработка  {global group}
        
        string urlPath = context.Request.Path;
        string protocol = context.Request.Protocol;
        
        content = content.Replace("{set global-url-path}", WebUtility.HtmlEncode(urlPath));
        content = content.Replace("{set global-url-protocol}", protocol);
        content = content.Replace("{set global-date}", DateTime.Now.ToShortDateString());
        content = content.Replace("{set global-date-year}", DateTime.Now.Year.ToString());
        content = content.Replace("{set global-date-time}", DateTime.Now.ToShortTimeString());
        content = content.Replace("{set global-version}", GVariables.Version);
        return content;
    }

    /// <summary>
    /// Adds the block only when the ShowDebugInfo setting is on and the user is in the admin role;
    /// every &lt;/body&gt; is replaced, so two of them give two blocks.
    /// </summary>
    private string ShowDebugInfo(string content, HttpContext context)
    {
        //Выводим дебаг информацию если её включили, и мы админ
        if (SettingsService.GetBool("ShowDebugInfo"))
        {
            if (context.User.IsInRole(UserRoles.admin.ToString()))
            {
                string stringList = "нет ошибок";
                if (generateErrorList.Any())
                {
                    stringList = "<ul style=\"color:red\">";
                    foreach (string errorItem in generateErrorList)
                    {
                        stringList += ("<li>" + errorItem + "</li>");
                    }

                    stringList += "</ul>";
                }

                string strHtml = $"<div style=\"font-size: small;\" class=\"container\">" +
                                 $"<h6>Отладочная информация:</h6>" +
                                 $"<ul>" +
                                 $"<li>Версия приложения: {GVariables.Version}</li>" +
                                 $"<li>Запрашиваемый URL: {WebUtility.HtmlEncode(context.Request.Path.ToString())}</li>" +
                                 $"<li>Время генерации страницы: {sw.ElapsedMilliseconds} мсек.</li>" +
                                 $"<li>Выделено памяти (Kb.): {consumedInKilobytes.ToString()}</li>" +
                                 $"<li>Всего выделено памяти (Kb.): {GC.GetTotalMemory(false)/1024}</li>" +
                                 $"<li>Ошибки генерации: {stringList}</li>" +
                                 $"</ul>" +
                                 $"</div>" +
                                 $"</body>";
                content = content.Replace("</body>", strHtml);
            }
        }

        return content;
    }

    private void AddGenerateError(string textError)
    {
        generateErrorList.Add(textError);
    }
}
