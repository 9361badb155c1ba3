/*
 * Exposes a JSON API for reading, posting, approving and deleting comments attached to posts. The
 * constructor reads four application settings through SettingsService for each controller
 * instance. Save uses them to decide whether commenting is on, whether anonymous callers may post,
 * whether new comments start unverified and how long content may be. Read endpoints query
 * db.Comments without tracking. Verify and Remove load an untracked row and attach it through
 * Update or Remove before SaveChangesAsync. Moderation rights come from the caller's admin or
 * moderator role and are checked inside each method.
 */
using Microsoft.AspNetCore.Mvc;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Asp.Versioning;
using FreeFront.Areas.Api.Models;
using FreeFront.Services;

namespace FreeFront.Areas.Api.Controllers
{
    [Area("api")]
    [ApiVersion("1.0")]
    [ApiController]
    [Route("api/v{version:apiVersion}/comments")]
    [Produces("application/json")]
    public class CommentsController : _MyController
    {

        IWebHostEnvironment env;
        AppDbContext db;

        /// <summary>
        /// Master switch from setting CommentsItsEnable. When it is false, Save refuses every post
        /// before any other check.
        /// </summary>
        bool itsEnable;
        /// <summary>
        /// When true, Save rejects callers who are not signed in or who have no matching user row.
        /// </summary>
        bool itsOnlyAuthorize;
        /// <summary>
        /// When true, comments from ordinary callers are stored with ItsVerify false and wait for
        /// Verify (see Save).
        /// </summary>
        bool itsVerify;
        /// <summary>
        /// Upper bound on Content length in characters. The check uses a strict greater-than, so a
        /// comment of exactly maxLength characters is accepted.
        /// </summary>
        int maxLength;

        public CommentsController(
            IWebHostEnvironment _env,
            AppDbContext _db)
        {
            env = _env;
            db = _db;

            // Read once per controller instance; the methods use these copies rather than asking
            // SettingsService again.
            itsEnable = SettingsService.GetBool("CommentsItsEnable");
            itsOnlyAuthorize = SettingsService.GetBool("CommentsItsOnlyAuthorize");
            itsVerify = SettingsService.GetBool("CommentsItsVerify");
            maxLength = SettingsService.GetInt("CommentsMaxLength");
        }


        #region get

        /// <summary>
        /// Получить список комментариев для статьи (ИД исходной записи)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("get")]
        [ProducesResponseType(typeof(IEnumerable<Comment>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Get(int id)
        {
            // Zero is what id binds to when it is missing from the query, so it is rejected as
            // absent rather than searched for.
            if (id == 0)
            {
                return BadRequest(new ErrorMessage() { Message = "Необходимо указать ИД записи" });
            }
            // Returns every comment of the post regardless of ItsVerify, in the order the database
            // yields them.
            var model = await db.Comments
                .AsNoTracking()
                .Where(x => x.IdPost == id)
                .ToListAsync();

            return new JsonResult(model);

        }


        /// <summary>
        /// Получить список последних комментариев
        /// </summary>
        /// <param name="take">количество, по умолчанию одна страница, 50 шт</param>
        /// <returns></returns>
        [HttpGet]
        [Route("getlast")]
        [ProducesResponseType(typeof(IEnumerable<Comment>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetLast(int take = 50)
        {
            // Highest Id first serves as newest-first order. The take value is passed straight to
            // Take without bounds.
            var model = await db.Comments
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .Take(take)
                .ToListAsync();

            return new JsonResult(model);
        }



        /// <summary>
        /// Количество комментариев со статусом Прошёл проверку
        /// </summary>
        /// <param name="id">ИД записи</param>
        /// <param name="itsVerify">Статус записи</param>
        /// <returns></returns>
        [HttpGet]
        [Route("getcount")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetCount(int? id = null, bool? itsVerify = null)
        {
            // Each combination of the two optional filters gets its own query. For example, id = 7
            // with itsVerify = true counts only the verified comments of post 7.
            if (id == null && itsVerify == null)
            {
                var count = await db.Comments
                    .AsNoTracking()                   
                    .CountAsync();

                return new OkObjectResult(count);
            }
            else if (id != null && itsVerify == null)
            {
                var count = await db.Comments
                    .AsNoTracking()
                    .Where(x => x.IdPost == id)
                    .CountAsync();

                return new OkObjectResult(count);
            }
            else if (id == null && itsVerify != null)
            {
                var count = await db.Comments
                    .AsNoTracking()
                    .Where(x => x.ItsVerify == itsVerify)
                    .CountAsync();

                return new OkObjectResult(count);
            }
            else if (id != null && itsVerify != null)
            {
                var count = await db.Comments
                    .AsNoTracking()
                    .Where(x => x.IdPost == id)
                    .Where(x => x.ItsVerify == itsVerify)
                    .CountAsync();

                return new OkObjectResult(count);
            }
            else
            {
                return BadRequest(new ErrorMessage { Message = "Не верный запрос" });
            }
        }



        /// <summary>
        /// Получить один комментарий по ИД записи
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("getsingle")]
        [ProducesResponseType(typeof(Comment), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetSingle(int id)
        {
            if (id == 0)
            {
                // Unlike Get, this error body is a plain string rather than an ErrorMessage.
                return BadRequest("Необходимо указать ИД записи");
            }
            var model = await db.Comments
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (model == null)
            {
                return NotFound(new ErrorMessage { Message = "Запись не найдена" });
            }
            return new JsonResult(model);

        }


        /// <summary>
        /// Получить не проверенные комментарии
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("getnotverify")]
        [ProducesResponseType(typeof(IEnumerable<Comment>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetNotVerify()
        {
            // The caller is matched to a user row by e-mail, taken from Identity.Name.
            var user = await db.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Email == User.Identity.Name);


            // Answers unauthorized both for anonymous callers and for signed-in names that have no
            // user row.
            if (!User.Identity.IsAuthenticated || user == null)
            {
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });
            }

            if (user.ItsBlocked)
            {
                // Blocked users get 404 here, the same code Save uses for them.
                return StatusCode(404, new ErrorMessage { Message = "Пользователь заблокирован" });
            }

            if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
            {
                // Lists all comments still awaiting verification, across every post.
                var model = await db.Comments
                .AsNoTracking()
                .Where(x => x.ItsVerify == false)
                .ToListAsync();

                return new JsonResult(model);

            }
            else
            {
                return StatusCode(401, new ErrorMessage { Message = "Доступ запрещён" });
            }
        }


        #endregion



        /// <summary>
        /// API добавление/редактирование комментариев для записи
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("save")]
        [ProducesResponseType(typeof(Comment), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Save([FromForm] Comment model)
        {
            // Checks run in a fixed order: global switch, caller, block state, model validation,
            // length, post existence and its comment flag, and only then the edit or insert path.
            if (itsEnable == false)
            {
                return BadRequest(new ErrorMessage { Message = "Комментарии запрещены настройками приложения" });
            }

            // user stays null for anonymous callers. When itsOnlyAuthorize is false, they pass
            // through to the later checks.
            var user = await db.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Email == User.Identity.Name);


            if (!User.Identity.IsAuthenticated || user == null)
            {
                if (itsOnlyAuthorize == true)
                {
                    return StatusCode(401, new ErrorMessage { Message = "Требуется авторизация" });
                }
                
            }

            // The null check is needed because anonymous posting is allowed when itsOnlyAuthorize
            // is false.
            if (user != null && user.ItsBlocked)
            {
                return StatusCode(404, new ErrorMessage { Message = "Пользователь заблокирован" });
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorMessage { Message = "Заполните верно все поля" });
            }

            // Example: with maxLength 500, a 500-character comment passes and a 501-character one
            // is rejected.
            if (model.Content.Length > maxLength)
            {
                return BadRequest(new ErrorMessage { Message = "Количество символов одной записи ограничено в настройках приложения." });
            }

            //если к статье выключены комментарии, выбросим ошибку
            var post = await db.Posts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == model.IdPost);
            // A missing post is answered with 400 rather than 404, and no comment is stored
            // against an unknown IdPost.
            if (post == null)
            {
                return BadRequest(new ErrorMessage { Message = "Запись не найдена" });
            }

            if (post.CommentsEnable == false)
            {
                return BadRequest(new ErrorMessage { Message = "Комментарии к данной записи запрещены" });
            }

            //если это редактирование, сначала проверим права
            if (model.Id > 0)
            {
                // The stored row's existence is checked before the role, so an unknown Id gives
                // 400 even for moderators.
                var modelItem = await db.Comments
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == model.Id); //проверим наличие записи в БД

                if (modelItem == null)
                {
                    return StatusCode(400, new ErrorMessage { Message = "Запись не найдена" });
                }

                //редактировать может только администраторы и модераторы
                if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
                {
                    // The posted model is written over the stored row as a whole. Update attaches
                    // it with every property marked modified.
                    modelItem = model;
                    db.Comments.Update(modelItem);
                    await db.SaveChangesAsync();
                    return new JsonResult(modelItem);
                }
                else
                {
                    // Callers without a moderating role cannot edit any existing comment through
                    // this path.
                    return StatusCode(400, new ErrorMessage { Message = "Только администрторы и модераторы могут редактировать чужие записи" });
                }
                
            }           


            //если проставлено отображение комментариев, то обычный пользователь не может изменить
            if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
            {

            }
            else
            {
                // Only ordinary callers get ItsVerify set from the setting. With CommentsItsVerify
                // true the comment is stored unverified; with it false the comment is verified at
                // once. Admins and moderators keep the value they posted.
                model.ItsVerify = !itsVerify;
            }


            // Insert path: model.Id is not positive here, so the comment is added as a new row.
            await db.Comments.AddAsync(model);

            await db.SaveChangesAsync();

            // Logged only after SaveChangesAsync returns, under the caller's identity name.
            LogService.Add("Добавлен комментарий", LogType.Info, User.Identity.Name);

            return new JsonResult(model);
            
        }



        /// <summary>
        /// Установка флага Is_Verify для комментария (проверка комментария)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("verify")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Verify(int id)
        {
            // Anonymous callers are stopped before any database read.
            if (!User.Identity.IsAuthenticated)
            {
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });
            }

            //проверим наличие записи в БД
            var modelItem = await db.Comments
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            // An unknown Id is answered with 400 rather than 404.
            if (modelItem == null)
            {
                return StatusCode(400, new ErrorMessage { Message = "Запись не найдена" });
            }

            //редактировать может только администраторы и модераторы
            if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
            {
                // The row was loaded without tracking, so Update must attach it and mark it
                // modified. Without that call, SaveChangesAsync would write nothing.
                modelItem.ItsVerify = true;
                db.Comments.Update(modelItem);

                await db.SaveChangesAsync();

                return Ok();               
            }
            else
            {
                // Signed-in callers without a moderating role get 401 here, not 403.
                return StatusCode(401, new ErrorMessage { Message = "Только адмирнистраторы и модераторы могут редактировать чужие записи" });
            }
        }



        /// <summary>
        /// Удаление комментария администратором
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("remove")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Remove(int id)
        {
            // Anonymous callers are stopped before the lookup, the same way as in Verify.
            if (!User.Identity.IsAuthenticated)
            {
                return StatusCode(401, new ErrorMessage { Message = "Ошибка авторизации" });
            }

            //проверим наличие записи в БД
            var modelItem = await db.Comments
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (modelItem == null)
            {
                return StatusCode(400, new ErrorMessage { Message = "Запись не найдена или удалена" });
            }

            //удалить может только администратор или модератор
            if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
            {
             
                // Remove attaches the untracked row in the Deleted state, and SaveChangesAsync
                // then issues the delete.
                db.Comments.Remove(modelItem);

                await db.SaveChangesAsync();

                // modelItem still holds its Id after the delete, so the log can name the removed
                // comment.
                LogService.Add($"Комментарий удалён: {modelItem.Id}", LogType.Info, User.Identity.Name);

                // Success answers with a plain text body, not the comment or an ErrorMessage.
                return StatusCode(200, "Запись удалена");
            }
            else
            {
                return StatusCode(401, new ErrorMessage { Message = "Не достаточно прав для удаления записи" });
            }
        }


    }
}
