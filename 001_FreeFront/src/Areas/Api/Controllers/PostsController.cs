/*
 * Serves a versioned JSON API for listing, searching, counting, reading, creating, editing and
 * deleting posts stored through the Entity Framework Core context. Actions that need a caller
 * first load the user row whose Email equals the identity name, reject unauthenticated or missing
 * users, and most also reject blocked ones. They then branch on role to choose the query: authors
 * see only their own rows, while moderators and admins see all rows. Anonymous list endpoints
 * return only posts that are public, verified and not restricted to signed-in users. Paged lists
 * are ordered newest first by Id, then skipped and taken, and are projected into
 * PostPreviewViewModel. Failures return an ErrorMessage body with an explicit status code instead
 * of throwing.
 */
using System.Threading.Tasks;
using FreeFront.Areas.Api.Models;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace FreeFront.Areas.Api.Controllers
{
    /// <summary>
    /// Routes resolve to api/v{version}/posts/{action route}, so the version segment must match a
    /// configured API version before any action runs.
    /// </summary>
    [Area("api")]
    [ApiController]
    [Route("api/v{version:apiVersion}/posts")]
    [Produces("application/json")]
    public class PostsController : _MyController
    {
        /// <summary>
        /// Injected hosting environment; no action below reads it.
        /// </summary>
        IWebHostEnvironment env;
        /// <summary>
        /// Per-request database context that every action queries; the controller keeps no other
        /// state between calls.
        /// </summary>
        AppDbContext db;
        public PostsController(IWebHostEnvironment _env, AppDbContext _db)
        {
            env = _env;
            db = _db;
        }


        /// <summary>
        /// Public feed of posts of one type, with no sign-in needed. Type defaults to 0, take to 10
        /// and skip to 0.
        /// </summary>
        [HttpGet]
        [Route("get")]
        [ProducesResponseType(typeof(IEnumerable<PostPreviewViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Get(int type = 0, int take = 10, int skip = 0)
        {
            // Only rows that are public, verified and not authorize-only pass the filter. Ordering
            // by Id descending before Skip/Take makes paging stable: skip=20, take=10 returns the
            // 21st to 30th newest matching posts. No match gives an empty JSON array, not a 404.
            var posts = await db.Posts
                .AsNoTracking()
                .Where(x => x.TypePost == type && x.ItsPublic == true && x.ItsVerify == true && x.ItsAuthorizeOnly == false)
                .OrderByDescending(x => x.Id)
                .Skip(skip)
                .Take(take)
                .Select(x => new PostPreviewViewModel()
                {
                    Id = x.Id,
                    DateCreate = x.DateCreate,
                    DateLastModified = x.DateLastModified,
                    ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                    Layout = x.Layout,
                    UserId = x.UserId,
                    Description = x.Description,
                    ImageUrl = x.ImageUrl,
                    ItsPublic = x.ItsPublic,
                    ItsVerify = x.ItsVerify,
                    SendVerify = x.SendVerify,
                    Title = x.Title,
                    TypePost = x.TypePost,
                    Views = x.Views,
                    Url = x.Url,
                    Tags = x.Tags,
                    ItsSystemPage = x.ItsSystemPage,
                    Roles = x.Roles,
                    CommentsEnable = x.CommentsEnable,
                    PostCategoryId = x.PostCategoryId,
                }).ToListAsync();
            // Serialises the projected list as-is; the full Post body is never loaded here because
            // the projection selects only preview columns.
            return new JsonResult(posts);
        }

        /// <summary>
        /// Returns a fresh, unsaved Post so a client editor can start from default values; nothing
        /// is written to the database.
        /// </summary>
        [HttpGet]
        [Route("createempty")]
        [ProducesResponseType(typeof(Post), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> CreateEmpty()
        {
            // The lookup runs before the authentication check, so for an anonymous request it
            // compares Email against the identity name and normally finds no row, which the next
            // check then rejects.
            var model = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            // Either an unauthenticated principal or a principal with no matching user row yields
            // 401.
            if (!User.Identity.IsAuthenticated || model == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Ошибка авторизации"
            });

          

            // Blocked users get 404 here, matching GetMy, GetCount, Remove and Save; GetSingle
            // uses 403 instead.
            if (model.ItsBlocked) return StatusCode(404, new ErrorMessage()
            {
                Message = "Пользователь заблокирован"
            });

            // The nested checks let the caller through if any one of admin, moderator or author
            // roles is present; only callers holding none of the three reach the 401.
            if (!User.IsInRole(UserRoles.admin.ToString()))
            {
                if (!User.IsInRole(UserRoles.moderator.ToString()))
                {
                    if (!User.IsInRole(UserRoles.author.ToString()))
                    {
                        return StatusCode(401, new ErrorMessage()
                        {
                            Message = "Доступ только администраторам, авторам, модераторам"
                        });
                    }
                }
            }

            // A new Post carries Id 0, which Save later treats as a request to create rather than
            // update.
            var post = new Post();
            return new JsonResult(post);
        }


        /// <summary>
        /// Lists the caller's posts for the editor, optionally filtered by type. The scope depends
        /// on role claims: authors get their own rows and moderators or admins get every row.
        /// </summary>
        [HttpGet]
        [Route("getmy")]
        [ProducesResponseType(typeof(IEnumerable<PostPreviewViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetMy(int take = 10, int skip = 0, int? type = null)
        {

            // Same lookup-then-check pattern as CreateEmpty: the user row is needed for its Id
            // when filtering by owner.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (!User.Identity.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Ошибка авторизации"
            });

            if (user.ItsBlocked) return StatusCode(404, new ErrorMessage()
            {
                Message = "Пользователь заблокирован"
            });

            // Starts empty so every branch has a list to serialise.
            var posts = new List<PostPreviewViewModel>();


            // The author branch is tested first and returns, so a principal holding both author
            // and admin roles sees only their own posts.
            if (User.IsInRole(UserRoles.author.ToString()))
            {
                // A null type means all types; a value narrows the owner filter further.
                if (type != null)
                {
                    // Owner plus type filter; unlike the public feed there is no public or
                    // verified filter, so drafts and unverified posts are included.
                    posts = await db.Posts
                        .AsNoTracking()
                        .Where(x => x.UserId == user.Id && x.TypePost == type)
                        .OrderByDescending(x => x.Id)
                        .Skip(skip)
                        .Take(take)
                        .Select(x => new PostPreviewViewModel()
                        {
                            Id = x.Id,
                            DateCreate = x.DateCreate,
                            DateLastModified = x.DateLastModified,
                            ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                            Layout = x.Layout,
                            UserId = x.UserId,
                            Description = x.Description,
                            ImageUrl = x.ImageUrl,
                            ItsPublic = x.ItsPublic,
                            ItsVerify = x.ItsVerify,
                            SendVerify = x.SendVerify,
                            Title = x.Title,
                            TypePost = x.TypePost,
                            Views = x.Views,
                            Url = x.Url,
                            Tags = x.Tags,
                            ItsSystemPage = x.ItsSystemPage,
                            Roles = x.Roles,
                            CommentsEnable = x.CommentsEnable,
                            PostCategoryId = x.PostCategoryId,
                        }).ToListAsync();
                }
                else
                {
                    // Owner-only filter across all types, with the same newest-first paging.
                    posts = await db.Posts
                         .AsNoTracking()
                         .Where(x => x.UserId == user.Id)
                         .OrderByDescending(x => x.Id)
                         .Skip(skip)
                         .Take(take)
                         .Select(x => new PostPreviewViewModel()
                         {
                             Id = x.Id,
                             DateCreate = x.DateCreate,
                             DateLastModified = x.DateLastModified,
                             ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                             Layout = x.Layout,
                             UserId = x.UserId,
                             Description = x.Description,
                             ImageUrl = x.ImageUrl,
                             ItsPublic = x.ItsPublic,
                             ItsVerify = x.ItsVerify,
                             SendVerify = x.SendVerify,
                             Title = x.Title,
                             TypePost = x.TypePost,
                             Views = x.Views,
                             Url = x.Url,
                             Tags = x.Tags,
                             ItsSystemPage = x.ItsSystemPage,
                             Roles = x.Roles,
                             CommentsEnable = x.CommentsEnable,
                             PostCategoryId = x.PostCategoryId,
                         }).ToListAsync();
                }

                // Returns the author's page even when it is empty.
                return new JsonResult(posts);
            }

            // Reached only by callers without the author role.
            if (User.IsInRole(UserRoles.moderator.ToString()) ||
                User.IsInRole(UserRoles.admin.ToString()))
            {
                if (type != null)
                {
                    // All users' posts of the given type, including unpublished and unverified
                    // ones.
                    posts = await db.Posts
                        .AsNoTracking()
                        .Where(x => x.TypePost == type)
                        .OrderByDescending(x => x.Id)
                        .Skip(skip)
                        .Take(take)
                        .Select(x => new PostPreviewViewModel()
                        {
                            Id = x.Id,
                            DateCreate = x.DateCreate,
                            DateLastModified = x.DateLastModified,
                            ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                            Layout = x.Layout,
                            UserId = x.UserId,
                            Description = x.Description,
                            ImageUrl = x.ImageUrl,
                            ItsPublic = x.ItsPublic,
                            ItsVerify = x.ItsVerify,
                            SendVerify = x.SendVerify,
                            Title = x.Title,
                            TypePost = x.TypePost,
                            Views = x.Views,
                            Url = x.Url,
                            Tags = x.Tags,
                            ItsSystemPage = x.ItsSystemPage,
                            Roles = x.Roles,
                            CommentsEnable = x.CommentsEnable,
                            PostCategoryId = x.PostCategoryId,
                        }).ToListAsync();
                }
                else
                {
                    // No Where clause at all: every post in the table, paged newest first.
                    posts = await db.Posts
                         .AsNoTracking()
                         .OrderByDescending(x => x.Id)
                         .Skip(skip)
                         .Take(take)
                         .Select(x => new PostPreviewViewModel()
                         {
                             Id = x.Id,
                             DateCreate = x.DateCreate,
                             DateLastModified = x.DateLastModified,
                             ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                             Layout = x.Layout,
                             UserId = x.UserId,
                             Description = x.Description,
                             ImageUrl = x.ImageUrl,
                             ItsPublic = x.ItsPublic,
                             ItsVerify = x.ItsVerify,
                             SendVerify = x.SendVerify,
                             Title = x.Title,
                             TypePost = x.TypePost,
                             Views = x.Views,
                             Url = x.Url,
                             Tags = x.Tags,
                             ItsSystemPage = x.ItsSystemPage,
                             Roles = x.Roles,
                             CommentsEnable = x.CommentsEnable,
                             PostCategoryId = x.PostCategoryId,
                         }).ToListAsync();
                }

                return new JsonResult(posts);
            }

            // Callers with none of the three roles, such as plain users, end here with 404.
            return StatusCode(404, new ErrorMessage()
            {
                Message = "Ошибка"
            });
        }


        /// <summary>
        /// Loads one full Post by Id and applies visibility rules that differ for anonymous and
        /// signed-in callers.
        /// </summary>
        [HttpGet]
        [Route("getsingle")]
        [ProducesResponseType(typeof(PostPreviewViewModel), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetSingle(int id)
        {
            // Anonymous callers get a null user here; that null drives the anonymous branch below
            // rather than producing a 401.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            // Loads the full entity, so the response includes all Post columns, not the preview
            // projection.
            Post? post = await db.Posts
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            #region АВТОРИЗАЦИЯ

            // A missing post is reported before any permission checks, so a 404 reveals only that
            // the Id does not exist.
            if (post == null) return StatusCode(404, new ErrorMessage()
            {
                Message = "Запись не найдена"
            });

            // Anonymous path: authorize-only posts give 401, and unpublished or unverified posts
            // give 403. Only public, verified, open posts reach the return.
            if (user == null)
            {
                if (post.ItsAuthorizeOnly)
                    return StatusCode(401, new ErrorMessage()
                    {
                        Message = "Нужна авторизация"
                    });
                else if (post.ItsPublic == false || post.ItsVerify == false)
                    return StatusCode(403, new ErrorMessage()
                    {
                        Message = "Доступ запрещен"
                    });
                // Anonymous success exits here and skips the signed-in checks below.
                return new JsonResult(post);
            }

            // Blocked signed-in users are refused with 403 before any post-level rule is
            // evaluated.
            if (user.ItsBlocked)
            {
                return StatusCode(403, new ErrorMessage()
                {
                    Message = "Пользователь заблокирован"
                });
            }

            // For an unpublished or unverified post, the owner always passes. Non-owners are
            // refused only when their stored Role is user or author; moderator, admin and any
            // other role value pass. This reads the Role column, not role claims.
            if (post.ItsPublic == false || post.ItsVerify == false)
            {
                if (user.Id != post.UserId)
                {
                    if (user.Role == UserRoles.user.ToString() || user.Role == UserRoles.author.ToString())
                        return StatusCode(403, new ErrorMessage()
                        {

                            Message = "Нет доступа"
                        });
                }
            }

            // Authorize-only posts: admins always pass. An empty Roles string lets any signed-in
            // user through; otherwise the user's Role must occur as a substring of Roles. For
            // example, Roles "author,moderator" admits a moderator and refuses a plain user.
            if (post.ItsAuthorizeOnly)
            {
                if (user.Role != UserRoles.admin.ToString() &&
                    !string.IsNullOrEmpty(post.Roles) &&
                    !post.Roles.Contains(user.Role))
                {
                    return StatusCode(403, new ErrorMessage()
                    {
                        Message = "Нет доступа"
                    });
                }
            }
            #endregion

            // Signed-in callers who survive every check get the full Post.
            return new JsonResult(post);
        }


        /// <summary>
        /// Admin- or moderator-only listing of one user's posts, where id is that user's Id, not
        /// the caller's.
        /// </summary>
        [HttpGet]
        [Route("getbyuserid")]
        [ProducesResponseType(typeof(IEnumerable<PostPreviewViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetByUserId(int id, int take = 10, int skip = 0)
        {

            // The caller's row is needed only to confirm a matching account exists; its fields are
            // not used afterwards.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (!User.Identity.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Ошибка авторизации"
            });

            // Role claims decide access; the caller's blocked flag is not consulted in this
            // action.
            if (User.IsInRole(UserRoles.admin.ToString()) || User.IsInRole(UserRoles.moderator.ToString()))
            {
                // All posts of the target user, including unpublished ones, paged newest first.
                var posts = await db.Posts
                    .AsNoTracking()
                    .Where(x => x.UserId == id)
                    .OrderByDescending(x => x.Id)
                    .Skip(skip)
                    .Take(take)
                    .Select(x => new PostPreviewViewModel()
                    {
                        Id = x.Id,
                        DateCreate = x.DateCreate,
                        DateLastModified = x.DateLastModified,
                        ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                        Layout = x.Layout,
                        UserId = x.UserId,
                        Description = x.Description,
                        ImageUrl = x.ImageUrl,
                        ItsPublic = x.ItsPublic,
                        ItsVerify = x.ItsVerify,
                        SendVerify = x.SendVerify,
                        Title = x.Title,
                        TypePost = x.TypePost,
                        Views = x.Views,
                        Url = x.Url,
                        Tags = x.Tags,
                        ItsSystemPage = x.ItsSystemPage,
                        Roles = x.Roles,
                        CommentsEnable = x.CommentsEnable,
                        PostCategoryId = x.PostCategoryId,
                    }).ToListAsync();
                return new JsonResult(posts);
            }

            // Signed-in callers without admin or moderator claims get 401 rather than 403.
            return StatusCode(401, new ErrorMessage()
            {
                Message = "Доступ только администраторам или модераторам"
            });
        }

        /// <summary>
        /// Public listing of one category's posts, using the same public, verified and
        /// not-authorize-only filter as Get, with no sign-in required.
        /// </summary>
        [HttpGet]
        [Route("getbycategoryid")]
        [ProducesResponseType(typeof(IEnumerable<PostPreviewViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetByCategoryId(int id, int take = 10, int skip = 0)
        {

            // The id parameter matches PostCategoryId; an unknown category simply yields an empty
            // array.
            var posts = await db.Posts
                .AsNoTracking()
                .Where(x => x.PostCategoryId == id && x.ItsPublic == true && x.ItsVerify == true && x.ItsAuthorizeOnly == false)
                .OrderByDescending(x => x.Id)
                .Skip(skip)
                .Take(take)
                .Select(x => new PostPreviewViewModel()
                {
                    Id = x.Id,
                    DateCreate = x.DateCreate,
                    DateLastModified = x.DateLastModified,
                    ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                    Layout = x.Layout,
                    UserId = x.UserId,
                    Description = x.Description,
                    ImageUrl = x.ImageUrl,
                    ItsPublic = x.ItsPublic,
                    ItsVerify = x.ItsVerify,
                    SendVerify = x.SendVerify,
                    Title = x.Title,
                    TypePost = x.TypePost,
                    Views = x.Views,
                    Url = x.Url,
                    Tags = x.Tags,
                    ItsSystemPage = x.ItsSystemPage,
                    Roles = x.Roles,
                    CommentsEnable = x.CommentsEnable,
                    PostCategoryId = x.PostCategoryId,
                }).ToListAsync();

            return new JsonResult(posts);
        }




        /// <summary>
        /// Total row count matching GetMy's scope, for building pagers; type narrows it when
        /// supplied.
        /// </summary>
        [HttpGet]
        [Route("getcount")]
        [ProducesResponseType(typeof(int), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetCount(int? type = null)
        {

            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (!User.Identity.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Ошибка авторизации"
            });

            // Blocked users get 404, consistent with the other editor endpoints.
            if (user.ItsBlocked) return StatusCode(404, new ErrorMessage()
            {
                Message = "Пользователь заблокирован"
            });

            // Stays 0 for callers holding neither author nor moderator/admin claims, so they
            // receive 200 with 0 rather than an error.
            int count = 0;
            // Author scope counts only the caller's own rows, optionally of one type.
            if (User.IsInRole(UserRoles.author.ToString()))
            {
                if (type == null)
                {
                    count = await db.Posts
                        .AsNoTracking()
                        .Where(x => x.UserId == user.Id)
                        .CountAsync();

                }
                else
                {
                    count = await db.Posts
                        .AsNoTracking()
                        .Where(x => x.UserId == user.Id && x.TypePost == type)
                        .CountAsync();
                }
            }

            // This block runs after the author block without an else. A principal holding both
            // author and admin claims therefore ends with the all-posts count overwriting the
            // own-posts count.
            if (User.IsInRole(UserRoles.moderator.ToString()) ||
                User.IsInRole(UserRoles.admin.ToString()))
            {
                if (type == null)
                {
                    // Counts every post regardless of publish or verify flags.
                    count = await db.Posts
                        .AsNoTracking()
                        .CountAsync();

                }
                else
                {
                    // Counts every post of the given type.
                    count = await db.Posts
                        .AsNoTracking()
                        .Where(x => x.TypePost == type)
                        .CountAsync();
                }
            }

            // Sent as a bare integer in the body.
            return Ok(count);
        }


        /// <summary>
        /// Deletes a post by Id through a GET route. Authors may delete only their own posts;
        /// moderators and admins may delete any post except system pages.
        /// </summary>
        [HttpGet]
        [Route("remove")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Remove(int id)
        {

            // The user row supplies Id for the ownership check and ItsBlocked for the block check.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (!User.Identity.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Ошибка авторизации"
            });

            if (user.ItsBlocked) return StatusCode(404, new ErrorMessage()
            {
                Message = "Пользователь заблокирован"
            });

            // The post is read untracked; Remove below attaches this instance and marks it
            // deleted, so no second query is needed.
            var post = await db.Posts
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            // Unknown Id gives 404 before role checks.
            if (post == null) return StatusCode(404, new ErrorMessage()
            {
                Message = "Запись не найдена"
            });

            // System pages cannot be deleted by anyone, admins included; this check precedes the
            // role branches.
            if (post.ItsSystemPage) return StatusCode(400, new ErrorMessage()
            {
                Message = "Нельзя удалять системные страницы"
            });


            // Authors are handled first and return, so an author who also holds admin claims is
            // still limited to their own posts.
            if (User.IsInRole(UserRoles.author.ToString()))
            {
                // Non-owners get 401 with a message saying they are not the author.
                if (user.Id != post.UserId) return StatusCode(401, new ErrorMessage()
                {
                    Message = "Вы не являетесь автором данной записи"
                });

                db.Posts.Remove(post);
                // The delete is committed before logging, so the log line is written only after a
                // successful save; a save exception skips it.
                await db.SaveChangesAsync();

                // Logs the title from the entity loaded earlier, with the caller's identity name
                // as the actor.
                LogService.Add($"Пользователь удалил пост: {post.Title}", LogType.Info, User.Identity.Name);

                return Ok("Запись удалена");
            }

            // Moderators and admins may delete any non-system post.
            if (User.IsInRole(UserRoles.moderator.ToString()) || User.IsInRole(UserRoles.admin.ToString()))
            {

                db.Posts.Remove(post);
                await db.SaveChangesAsync();

                LogService.Add($"Пользователь удалил пост: {post.Title}", LogType.Info, User.Identity.Name);

                return Ok("Запись удалена");
            }
            // Callers with no author, moderator or admin claim fall through to this 404.
            return StatusCode(404, new ErrorMessage()
            {
                Message = "Ошибка при удалении записи"
            });
        }


        /// <summary>
        /// Creates or updates a post from form data; Id 0 means create and any other Id means
        /// update. Returns the saved entity, including a database-generated Id on create.
        /// </summary>
        [HttpPost]
        [Route("save")]
        [ProducesResponseType(typeof(Post), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Save([FromForm] Post model)
        {
            // The user row supplies Id for ownership and for setting UserId on new posts.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (!User.Identity.IsAuthenticated || user == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Ошибка авторизации"
            });

            if (user.ItsBlocked) return StatusCode(404, new ErrorMessage()
            {
                Message = "Пользователь заблокирован"
            });

            // Only an explicit user role claim is refused here. Callers with no recognised role
            // claim at all continue to the save logic.
            if (User.IsInRole(UserRoles.user.ToString()))
            {

                return StatusCode(401, new ErrorMessage()
                {
                    Message = "Необходимо получить роль автора."
                });
            }

            // Update path. The stored row is read untracked so that Update(model) below can attach
            // the posted instance with the same key without a tracking conflict.
            if (model.Id != 0)
            {
                var mpost = await db.Posts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == model.Id);

                // Updating an Id that does not exist gives 404 instead of inserting.
                if (mpost == null) return StatusCode(404, new ErrorMessage()
                {
                    Message = "Запись не найдена"
                });

                // A system page keeps its Url: any change is rejected, though other fields may
                // still be edited.
                if (mpost.ItsSystemPage && model.Url != mpost.Url) return StatusCode(400, new ErrorMessage()
                {
                    Message = "Нельзя менять URL системных страниц"
                });

                // Url must be unique among other posts; the x.Id != model.Id term lets a post keep
                // its own Url.
                if (await db.Posts.AsNoTracking().AnyAsync(x => x.Url == model.Url && x.Id != model.Id)) return StatusCode(400, new ErrorMessage()
                {
                    Message = "Запись с данным URL уже существует"
                });


                // For authors, ownership is enforced and three fields are taken from the server
                // instead of the form.
                if (User.IsInRole(UserRoles.author.ToString()))
                {
                    if (user.Id != mpost.UserId) return StatusCode(401, new ErrorMessage()
                    {
                        Message = "Вы не являетесь автором данной записи"
                    });

                    // Any author edit sends the post back to unverified, so it drops out of the
                    // public endpoints until verified again.
                    model.ItsVerify = false;
                    // Keeps the stored owner so an author cannot reassign the post by posting a
                    // different UserId.
                    model.UserId = mpost.UserId;
                    // Keeps the stored system flag so an author cannot set or clear it through the
                    // form.
                    model.ItsSystemPage = mpost.ItsSystemPage;
                }

                // Logs the title as stored before the edit, not the new title.
                LogService.Add($"Пользователь редактировал пост: {mpost.Title}", LogType.Info, User.Identity.Name);
                // Update marks every column of the posted model as modified, so fields missing
                // from the form are written with their default values. For moderators and admins,
                // all posted fields, including UserId, ItsVerify and ItsSystemPage, are saved as
                // sent.
                db.Posts.Update(model);
            }
            else
            {
                // Create path: a post with the same Url blocks the insert with 400.
                var mpost = await db.Posts.AsNoTracking().FirstOrDefaultAsync(x => x.Url == model.Url);

                if (mpost != null) return StatusCode(400, new ErrorMessage()
                {
                    Message = "Запись с данным URL уже существует"
                });

                // The owner is always the caller on create, whatever UserId the form carried.
                model.UserId = user.Id;
                // Posts created by authors start unverified; moderators and admins keep the posted
                // ItsVerify value.
                if (User.IsInRole(UserRoles.author.ToString()))
                {
                    model.ItsVerify = false;
                }

                db.Posts.Add(model);

                LogService.Add($"Пользователь создал новый пост: {model.Title}", LogType.Info, User.Identity.Name);
            }

            // Commits either the Update or the Add from the branches above in one call.
            await db.SaveChangesAsync();


            // After SaveChangesAsync the model holds its generated Id, which the client can use
            // for later edits.
            return new JsonResult(model);
        }


        /// <summary>
        /// Case-insensitive text search over the caller's editable posts. It matches stext against
        /// Title, Description, Tags or Url, and returns 404 when nothing matches.
        /// </summary>
        [HttpGet]
        [Route("findmy")]
        [ProducesResponseType(typeof(IEnumerable<PostPreviewViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> FindMy(string stext)
        {

            // Unlike the other editor actions, authentication is checked before the user lookup.
            if (!User.Identity.IsAuthenticated) return StatusCode(401, new ErrorMessage()
            {
                Message = "Пользователь не авторизован"
            });

            var posts = new List<PostPreviewViewModel>();

            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (user == null) return StatusCode(401, new ErrorMessage()
            {
                Message = "Пользователь не авторизован"
            });

            // Lower-casing both the search text here and each column in the query makes the
            // Contains match case-insensitive. For example, "News" matches a title containing
            // "news".
            stext = stext.ToLower();

            // Scope comes from the stored Role column, not role claims as in GetMy, so a user
            // whose row says author searches only their own posts.
            if (user.Role == UserRoles.author.ToString())
            {
                // No paging: every matching post of the author is returned, newest first,
                // including unpublished ones.
                posts = await db.Posts
                    .AsNoTracking()
                    .OrderByDescending(x => x.Id)
                    .Where(x => x.UserId == user.Id)
                    .Where(x =>
                    x.Title.ToLower().Contains(stext) ||
                    x.Description.ToLower().Contains(stext) ||
                    x.Tags.ToLower().Contains(stext) ||
                    x.Url.ToLower().Contains(stext))
                    .Select(x => new PostPreviewViewModel()
                    {
                        Id = x.Id,
                        DateCreate = x.DateCreate,
                        Description = x.Description,
                        ImageUrl = x.ImageUrl,
                        ItsPublic = x.ItsPublic,
                        ItsVerify = x.ItsVerify,
                        SendVerify = x.SendVerify,
                        Title = x.Title,
                        TypePost = x.TypePost,
                        Views = x.Views,
                        Url = x.Url,
                        Tags = x.Tags,
                        UserId = x.UserId,
                        Layout = x.Layout,
                        ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                        DateLastModified = x.DateLastModified,
                        ItsSystemPage = x.ItsSystemPage,
                        Roles = x.Roles,
                        CommentsEnable = x.CommentsEnable,
                        PostCategoryId = x.PostCategoryId,
                    })
                    .ToListAsync();
            }

            // Moderators and admins search across all posts; other stored roles leave the list
            // empty and end in 404.
            if (user.Role == UserRoles.moderator.ToString() ||
                user.Role == UserRoles.admin.ToString())
            {
                posts = await db.Posts
                     .AsNoTracking()
                     .OrderByDescending(x => x.Id)
                     .Where(x =>
                     x.Title.ToLower().Contains(stext) ||
                     x.Description.ToLower().Contains(stext) ||
                     x.Tags.ToLower().Contains(stext) ||
                     x.Url.ToLower().Contains(stext))
                     .Select(x => new PostPreviewViewModel()
                     {
                         Id = x.Id,
                         DateCreate = x.DateCreate,
                         Description = x.Description,
                         ImageUrl = x.ImageUrl,
                         ItsPublic = x.ItsPublic,
                         ItsVerify = x.ItsVerify,
                         SendVerify = x.SendVerify,
                         Title = x.Title,
                         TypePost = x.TypePost,
                         Views = x.Views,
                         Url = x.Url,
                         Tags = x.Tags,
                         UserId = x.UserId,
                         Layout = x.Layout,
                         ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                         DateLastModified = x.DateLastModified,
                         ItsSystemPage = x.ItsSystemPage,
                         Roles = x.Roles,
                         CommentsEnable = x.CommentsEnable,
                         PostCategoryId = x.PostCategoryId,
                     })
                     .ToListAsync();
            }


            // An empty result is reported as 404 rather than an empty array, unlike the paged list
            // endpoints.
            if (posts.Count > 0)
            {
                return new JsonResult(posts);
            }
            else
            {
                return StatusCode(404, new ErrorMessage()
                {
                    Message = "Совпадений не найдено!"
                });
            }
        }

        /// <summary>
        /// Public search with no sign-in. It uses the same four-field, case-insensitive match as
        /// FindMy, restricted to public, verified, open posts.
        /// </summary>
        [HttpGet]
        [Route("find")]
        [ProducesResponseType(typeof(IEnumerable<PostPreviewViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Find(string stext)
        {
            // Lower-cased once here; the query lower-cases each column so the comparison ignores
            // case on both sides.
            stext = stext.ToLower();

            // Immediately replaced by the query result below.
            var posts = new List<PostPreviewViewModel>();

            // Besides the public-feed flags, system pages are excluded as well, so they never
            // appear in public search even when public and verified. No paging is applied.
            posts = await db.Posts
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .Where(x => x.ItsPublic == true && x.ItsVerify == true && x.ItsAuthorizeOnly == false && x.ItsSystemPage == false)
                .Where(x =>
                x.Title.ToLower().Contains(stext) ||
                x.Description.ToLower().Contains(stext) ||
                x.Tags.ToLower().Contains(stext) ||
                x.Url.ToLower().Contains(stext))
                .Select(x => new PostPreviewViewModel()
                {
                    Id = x.Id,
                    Description = x.Description,
                    ImageUrl = x.ImageUrl,
                    Title = x.Title,
                    Url = x.Url,
                    Tags = x.Tags,
                    DateCreate = x.DateCreate,
                    Views = x.Views,
                    DateLastModified = x.DateLastModified,
                    ItsAuthorizeOnly = x.ItsAuthorizeOnly,
                    ItsPublic = x.ItsPublic,
                    ItsVerify = x.ItsVerify,
                    Layout = x.Layout,
                    SendVerify = x.SendVerify,
                    TypePost = x.TypePost,
                    UserId = x.UserId,
                    ItsSystemPage = x.ItsSystemPage,
                    Roles = x.Roles,
                    CommentsEnable = x.CommentsEnable,
                    PostCategoryId= x.PostCategoryId,
                })
                .ToListAsync();
            
            // No match returns 404 with a message, matching FindMy's behaviour.
            if (posts.Count > 0)
            {
                return new JsonResult(posts);
            }
            else
            {
                return StatusCode(404, new ErrorMessage()
                {
                    Message = "Совпадений не найдено"
                });
            }
        }
    }
}
