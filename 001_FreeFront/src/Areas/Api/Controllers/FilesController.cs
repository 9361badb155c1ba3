/*
 * Exposes authenticated JSON endpoints for uploaded files: searching, reading one, editing
 * metadata, counting, reporting quotas and used space, uploading and deleting. Every action first
 * checks authentication, then usually finds the caller's user row by matching Email to the
 * identity name. Admin and moderator roles see and change all files, while user and author roles
 * are limited to rows whose IdUser equals their own user Id. Uploads write into the web root under
 * files and a year-month folder, then store a FileUpload row whose Path is later used for deletion
 * and whose Url serves the file.
 */
using Asp.Versioning;
using FreeFront.Areas.Api.Controllers;
using FreeFront.Areas.Api.Models;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection.Internal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Web;

namespace FreeFront.Areas.Api.Controllers
{
    /// <summary>
    /// Действия с файлами
    /// </summary>
    [Area("api")]
    [ApiVersion("1.0")]
    [ApiController]
    [Route("api/v{version:apiVersion}/files")]
    [Produces("application/json")]
    public class FilesController : _MyController
    {
        /// <summary>
        /// Supplies WebRootPath, the root under which UploadFile writes files.
        /// </summary>
        private IWebHostEnvironment env;
        /// <summary>
        /// Database context shared by all actions for the FileUploads and Users tables.
        /// </summary>
        AppDbContext db;

        /// <summary>
        /// Действия с файлами
        /// </summary>
        public FilesController(IWebHostEnvironment _env, AppDbContext _db)
        {
            env = _env;
            db = _db;
        }

        /// <summary>
        /// Поиск файлов
        /// </summary>
        /// <param name="sText">Строка с параметрами</param>
        /// <returns>Список файлов</returns>
        [HttpGet, Route("find")]
        [ProducesResponseType(typeof(IEnumerable<FileUpload>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        public async Task<IActionResult> Find(string? sText = null)
        {
            // Anonymous callers are rejected before any database work is done.
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            List<FileUpload> files = new List<FileUpload>();
            // A null sText returns the caller's whole visible set, while any other value, even an
            // empty one, filters by tags.
            if (sText == null)
            {
                // Admins and moderators get every uploaded file, with no owner filter.
                if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
                {
                    files = await db.FileUploads.AsNoTracking().ToListAsync();
                }
                else
                {
                    // Other roles are scoped by their user row, found by the email that serves as
                    // the identity name.
                    var user = await db.Users.AsNoTracking().Where(x => x.Email == User.Identity.Name).FirstOrDefaultAsync();
                    if (user != null)
                    {
                        // Only files uploaded by this user are returned.
                        files = await db.FileUploads.AsNoTracking().Where(x => x.IdUser == user.Id).ToListAsync();
                    }
                    else
                        return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });
                }
            }
            else
            {
                if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
                {
                    // Tags is matched as a substring, so sText "cat" also matches a Tags value of
                    // "cats,dogs".
                    files = await db.FileUploads.AsNoTracking().Where(x => x.Tags.Contains(sText)).ToListAsync();
                }
                else
                {
                    var user = await db.Users.AsNoTracking().Where(x => x.Email == User.Identity.Name).FirstOrDefaultAsync();
                    if (user != null)
                    {
                        // The owner filter and the tag filter both apply, so only the caller's own
                        // matching files come back.
                        files = await db.FileUploads
                            .AsNoTracking()
                            .Where(x => x.IdUser == user.Id)
                            .Where(x => x.Tags.Contains(sText))
                            .ToListAsync();
                    }
                    else
                        return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });
                }
            }
            // An empty list is returned as an empty JSON array, not as an error.
            return new JsonResult(files);
        }

        /// <summary>
        /// Получить файл
        /// </summary>
        /// <param name="id">Id файла</param>
        /// <returns>FileUpload</returns>
        [HttpGet, Route("getsingle")]
        [ProducesResponseType(typeof(FileUpload), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetSingle(int id)
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            // Stays null when no row matches, which leads to the 404 below.
            FileUpload? model = null;
            if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
            {
                // Privileged roles can read any file by id.
                model = await db.FileUploads
                    .AsNoTracking()
                    .Where(x => x.Id == id)
                    .FirstOrDefaultAsync();
            }
            else
            {
                var user = await db.Users.AsNoTracking().Where(x => x.Email == User.Identity.Name).FirstOrDefaultAsync();
                if (user != null)
                {
                    // Owner and id are checked in one query, so another user's file looks the same
                    // as a missing one.
                    model = await db.FileUploads
                        .AsNoTracking()
                        .Where(x => x.IdUser == user.Id)
                        .Where(x => x.Id == id)
                        .FirstOrDefaultAsync();
                }
                else
                    return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });
            }
            // Both "no such id" and "not yours" end here with the same 404 message.
            if (model == null)
                return StatusCode(404, new ErrorMessage { Message = "Файл не найден" });

            return new JsonResult(model);
        }

        /// <summary>
        /// Записать параметры файла
        /// </summary>
        /// <param name="model">Параметры файла</param>
        [HttpPost, Route("savefileinfo")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> SaveFileInfo([FromForm] FileUpload model)
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            // The stored row is loaded first, so only the fields copied below come from the form
            // and all others keep their stored values.
            var file = await db.FileUploads.AsNoTracking().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (file == null)
                return StatusCode(404, new ErrorMessage { Message = "Файл не найден" });

            // The ownership check runs only for author and user roles; other roles can edit any
            // file's metadata.
            if (User.IsInRole(UserRoles.author.ToString()) || User.IsInRole(UserRoles.user.ToString()))
            {
                var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
                if (user != null)
                {
                    // Another owner's file is answered with a bare 404 that has no ErrorMessage
                    // body.
                    if (file.IdUser != user.Id)
                        return new NotFoundResult();
                }
            }

            // Only Alt, Tags and Title are taken from the submitted form.
            file.Alt = model.Alt;
            file.Tags = model.Tags;
            file.Title = model.Title;
            // The row was read without tracking, so Update attaches it and marks it modified, and
            // SaveChangesAsync then writes it.
            db.FileUploads.Update(file);
            await db.SaveChangesAsync();
            return new OkResult();
        }

        /// <summary>
        /// Получить кол-во загруженных файлов
        /// </summary>
        /// <returns>Количество файлов</returns>
        [HttpGet, Route("getcount")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetCount()
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            // The user row must exist even for privileged roles, or the call ends with 401.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (user == null)
                return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });

            // User and author roles count only their own uploads.
            if (User.IsInRole(UserRoles.user.ToString()) || User.IsInRole(UserRoles.author.ToString()))
            {
                var userFilesCount = await db.FileUploads.AsNoTracking().Where(x => x.IdUser == user.Id).CountAsync();
                return Ok(userFilesCount);
            }
            // Any caller outside the user and author roles gets the count of all files.
            var filesCount = await db.FileUploads.AsNoTracking().CountAsync();
            return Ok(filesCount);
        }

        /// <summary>
        /// Получить лимит по весу файла
        /// </summary>
        /// <returns>Размер файла в мегабайтах</returns>
        [HttpGet, Route("getlimitweight")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetLimitWeight()
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, "Ошибка авторизации");

            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (user == null)
                return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });

            // Ordinary roles get the MaxFilesWeight setting, which is in megabytes, as
            // UploadFile's quota check shows.
            if (User.IsInRole(UserRoles.user.ToString()) || User.IsInRole(UserRoles.author.ToString()))
                return Ok(SettingsService.GetInt("MaxFilesWeight"));

            // Every other role gets a fixed large value instead of a setting.
            return Ok(999999);
        }

        /// <summary>
        /// Получить занятое пространство
        /// </summary>
        /// <returns>Занятое место в байтах</returns>
        [HttpGet, Route("getweight")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetWeight()
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (user == null)
                return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });

            // Sums the Length of the caller's rows, so the result is in bytes and counts only
            // files recorded in the database.
            if (User.IsInRole(UserRoles.user.ToString()) || User.IsInRole(UserRoles.author.ToString()))
                return Ok(db.FileUploads.AsNoTracking().Where(x => x.IdUser == user.Id).Sum(x => x.Length));

            // Privileged roles see the total across all users.
            return Ok(db.FileUploads.AsNoTracking().Sum(x => x.Length));
        }

        /// <summary>
        /// Загрузка файла на сервер
        /// </summary>
        /// <param name="file">Файл</param>
        [HttpPost, Route("uploadfile")]
        [DisableRequestSizeLimit]
        [ProducesResponseType(typeof(FileUpload), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> UploadFile(IFormFile file)
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            // With UploadOnlyAdmin on, only admins may upload, moderators included in the refusal.
            if (SettingsService.GetBool("UploadOnlyAdmin"))
            {
                if (!User.IsInRole(UserRoles.admin.ToString()))
                    return StatusCode(401, new ErrorMessage { Message = "Загружать файлы на сервер могут только администраторы" });
            }

            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (user == null)
                return StatusCode(401, new ErrorMessage { Message = "Пользователь не найден" });

            var maxFileSizeMb = SettingsService.GetInt("MaxFileSize");
            // Megabytes become bytes, so 5 MB gives 5 × 1024 × 1024 = 5242880 bytes; converting to
            // long first keeps a value like 4096 MB (4294967296 bytes) from overflowing int.
            var maxFileSize = Convert.ToInt64(maxFileSizeMb) * 1024 * 1024;

            // Admins bypass the per-file size limit; everyone else gets 400 when the upload is
            // larger than the limit.
            if (User.IsInRole(UserRoles.admin.ToString()) == false && maxFileSize < file.Length)
                return StatusCode(400, new ErrorMessage { Message = "Файл слишком большой" });

            // The storage quota applies to user, author and moderator roles but not to admins.
            if (User.IsInRole(UserRoles.user.ToString())
                || User.IsInRole(UserRoles.author.ToString())
                || User.IsInRole(UserRoles.moderator.ToString()))
            {
                // Current usage is summed from recorded lengths, and the new file's length is
                // added before comparing with the quota in bytes.
                var fileUserWeight = db.FileUploads.AsNoTracking().Where(x => x.IdUser == user.Id).Sum(x => x.Length);
                long maxFilesWeight = Convert.ToInt64(SettingsService.GetInt("MaxFilesWeight")) * 1024 * 1024;
                // With a 100 MB quota (104857600 bytes), 100000000 bytes already stored plus a
                // 5000000-byte upload exceeds it and is refused.
                if (fileUserWeight + file.Length > maxFilesWeight)
                    return StatusCode(400, new ErrorMessage { Message = "Превышен лимит хранилища" });
            }

            var pTarget = env.WebRootPath;
            var pDirs = "files";
            // Year and month are concatenated without zero padding, so month 3 yields the year
            // followed by "3" and month 11 the year followed by "11".
            var pDate = $"{DateTime.Now.Year}{DateTime.Now.Month}";
            var path = Path.Combine(pTarget, pDirs, pDate);
            // The month folder is created on first use.
            if (Directory.Exists(path) == false)
                Directory.CreateDirectory(path);

            // Takes only the file-name part of the client-supplied name, so any folder parts it
            // carries do not decide where the file is written.
            var name = Path.GetFileName(file.FileName);
            //Файлы, которые браузер исполняет как страницу сайта, не принимаем
            string[] activeExtensions = [".html", ".htm", ".shtml", ".xhtml", ".xht", ".svg", ".svgz", ".xml", ".xsl", ".xslt", ".js", ".mjs"];
            // The extension is lowercased first, so "page.HTML" is refused just like "page.html".
            if (activeExtensions.Contains(Path.GetExtension(name).ToLower()))
                return StatusCode(400, new ErrorMessage { Message = "Недопустимый тип файла" });

            var pathFileUpload = Path.Combine(path, name);
            // On a name clash, a tick-count prefix and underscore are added, and the loop repeats
            // until a free name is found.
            while (System.IO.File.Exists(pathFileUpload))
            {
                name = DateTime.Now.Ticks.ToString() + "_" + Path.GetFileName(file.FileName);
                pathFileUpload = Path.Combine(path, name);
            }

            // The file is written to disk before the database row is created, so a failing write
            // leaves no row behind.
            using (FileStream fs = System.IO.File.Create(pathFileUpload))
            {
                file.CopyTo(fs);
            }

            // Path keeps the absolute disk location for Remove, while Url is the web-relative
            // address under files and the month folder.
            var model = new FileUpload
            {
                DateCreate = DateTime.Now.ToString(),
                Extension = Path.GetExtension(name),
                Length = file.Length,
                Name = name,
                Path = pathFileUpload,
                Url = $"/files/{DateTime.Now.Year}{DateTime.Now.Month}/{name}",
                IdUser = user.Id
            };
            db.FileUploads.Add(model);
            await db.SaveChangesAsync();

            // Successful uploads are logged with the caller's identity name.
            LogService.Add("Файл загружен на сервер: " + model.Url, LogType.Info, User.Identity.Name);

            // The saved model, now carrying its database Id, is returned to the client.
            return new JsonResult(model);
        }

        /// <summary>
        /// Удалить файл
        /// </summary>
        /// <param name="id">Id файла</param>
        [HttpGet, Route("remove")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Remove(int id)
        {
            if (!User.Identity.IsAuthenticated)
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });

            // The user row may be null here; in that case the ownership check below is skipped.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            var file = await db.FileUploads.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (file != null)
            {
                // Author and user roles can delete only their own files; a mismatch gives 404, as
                // if the file were absent.
                if (User.IsInRole(UserRoles.author.ToString()) || User.IsInRole(UserRoles.user.ToString()))
                {
                    if (user != null)
                    {
                        if (file.IdUser != user.Id)
                            return StatusCode(404, new ErrorMessage { Message = "Файл не найден" });
                    }
                }
                // The database row is removed and saved before the disk file is touched.
                db.FileUploads.Remove(file);
                await db.SaveChangesAsync();

                // The deletion is logged by Url once the row is gone.
                LogService.Add("Файл удалён: " + file.Url, LogType.Info, User.Identity.Name);

                // 200 is returned only when a file was found at the stored Path and deleted.
                if (System.IO.File.Exists(file.Path))
                {
                    System.IO.File.Delete(file.Path);
                    return new OkResult();
                }
            }
            // Both an unknown id and a row whose disk file was already gone end here with 204.
            return NoContent();
        }
    }
}
