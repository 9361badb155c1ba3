/*
 * Serves an admin-only JSON API over the Users set of AppDbContext. It counts and pages users with
 * optional email-confirmed and blocked filters, fetches one user, searches by email or name
 * substring, sets the blocked flag, deletes, and creates or updates a user from form data. Each
 * action first checks that the caller is in the role named by UserRoles.admin and otherwise
 * returns 401 with an ErrorMessage. Reads use AsNoTracking, so an entity that is later changed is
 * attached again through Update or Remove. Save hashes incoming passwords with PasswordService
 * before storing them.
 */
using Asp.Versioning;
using FreeFront.Areas.Api.Models;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;


namespace FreeFront.Areas.Api.Controllers;

/// <summary>
/// Attribute routing combined with ApiVersion 1.0 produces URLs such as api/v1.0/users/getcount;
/// the Produces attribute declares JSON as the response content type.
/// </summary>
[Area("api")]
[ApiVersion("1.0")]
[ApiController]
[Route("api/v{version:apiVersion}/users")]
[Produces("application/json")]
public class UsersController : _MyController
{
    IWebHostEnvironment env;
    /// <summary>
    /// The database context that every action queries and saves through.
    /// </summary>
    AppDbContext db;
    public UsersController(IWebHostEnvironment _env, AppDbContext _db)
    {
        env = _env;
        db = _db;
    }

    /// <summary>
    /// Get count of users with filters.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpGet]
    [Route("getcount")]
    [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> GetCount(bool? emailConfirmed = null, bool? blocked = null)
    {
        // IsInRole compares the role string "admin", which comes from the enum member's name; this
        // same check opens every action.
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        // The non-null filters pick the branch. For example, emailConfirmed=true with blocked=null
        // falls to the next branch and counts confirmed users whether or not they are blocked.
        if (emailConfirmed != null && blocked != null)
        {
            int result = await db.Users.AsNoTracking().Where(x => x.ItsEmailConfirmed == emailConfirmed && x.ItsBlocked == blocked).CountAsync();
            return Ok(result);
        }
        if (emailConfirmed != null)
        {
            int result = await db.Users.AsNoTracking().Where(x => x.ItsEmailConfirmed == emailConfirmed).CountAsync();
            return Ok(result);
        }
        if (blocked != null)
        {
            int result = await db.Users.AsNoTracking().Where(x => x.ItsBlocked == blocked).CountAsync();
            return Ok(result);
        }
        else
        {
            // With neither filter given, every user row is counted.
            int result = await db.Users.AsNoTracking().CountAsync();
            return Ok(result);
        }
    }

    /// <summary>
    /// Add or update user.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpPost]
    [Route("save")]
    [ProducesResponseType(typeof(UserApp), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Save([FromForm] UserApp model)
    {
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        // A positive Id selects the update path, and the user must already exist; an Id of zero or
        // less inserts a new user.
        if (model.Id > 0)
        {
            // The row is read without tracking, so the context holds no instance with this key,
            // and the later Update of the separate model object does not clash with a tracked
            // duplicate.
            UserApp? user = await db.Users.AsNoTracking().Where(x => x.Id == model.Id).FirstOrDefaultAsync();
            if (user == null)
            {
                return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
            }
            // An empty password, or one equal to the stored hash (for example, a hash echoed back
            // from getsingle), keeps the stored hash; any other value is treated as a new plain
            // password and hashed.
            model.PasswordHash = string.IsNullOrEmpty(model.PasswordHash) || model.PasswordHash == user.PasswordHash ? user.PasswordHash : PasswordService.HashPassword(model.PasswordHash);
            // These three fields keep their stored values when the form leaves them null.
            model.TemporaryPassword ??= user.TemporaryPassword;
            model.EmailConfirmedKey ??= user.EmailConfirmedKey;
            model.DateRegistered ??= user.DateRegistered;
            user = model;
            // Update marks every property of the detached model as modified, so all other columns
            // are overwritten with whatever the form sent.
            db.Users.Update(user);
            await db.SaveChangesAsync();
            return new JsonResult(user);
        }

        // The model-state check and the email lookup run only for new users, because the update
        // path has already returned.
        if (!ModelState.IsValid)
        {
            return StatusCode(400, new ErrorMessage { Message = "Верно заполните все поля" });
        }
        // An exact Email match with any existing row rejects the insert with 400.
        UserApp? existingUser = await db.Users.AsNoTracking().Where(x => x.Email == model.Email).FirstOrDefaultAsync();
        if (existingUser != null)
        {
            return StatusCode(400, new ErrorMessage { Message = "Пользователь с данным Email уже существует" });
        }
        // The plain password from the form is replaced by its hash before the row is added.
        model.PasswordHash = PasswordService.HashPassword(model.PasswordHash);
        await db.Users.AddAsync(model);
        await db.SaveChangesAsync();
        return new JsonResult(model);

    }

    /// <summary>
    /// Get users with filters.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpGet]
    [Route("get")]
    [ProducesResponseType(typeof(IEnumerable<UserApp>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Get(int skip = 0, int take = 20, bool? emailConfirmed = null, bool? blocked = null)
    {
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        if (emailConfirmed != null && blocked != null)
        {
            // Newest Ids come first; Skip and Take page the results, so skip=20 with take=20
            // returns the 21st to 40th rows in that order.
            List<UserApp> users = await db.Users.AsNoTracking().Where(x => x.ItsEmailConfirmed == emailConfirmed && x.ItsBlocked == blocked).OrderByDescending(x => x.Id).Skip(skip).Take(take).ToListAsync();
            return new JsonResult(users);
        }
        if (emailConfirmed != null)
        {
            List<UserApp> users = await db.Users.AsNoTracking().Where(x => x.ItsEmailConfirmed == emailConfirmed).OrderByDescending(x => x.Id).Skip(skip).Take(take).ToListAsync();
            return new JsonResult(users);
        }
        if (blocked != null)
        {
            List<UserApp> users = await db.Users.AsNoTracking().Where(x => x.ItsBlocked == blocked).OrderByDescending(x => x.Id).Skip(skip).Take(take).ToListAsync();
            return new JsonResult(users);
        }
        else
        {
            List<UserApp> users = await db.Users.AsNoTracking().OrderByDescending(x => x.Id).Skip(skip).Take(take).ToListAsync();
            return new JsonResult(users);
        }
    }

    /// <summary>
    /// Get single user.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpGet]
    [Route("getsingle")]
    [ProducesResponseType(typeof(UserApp), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetSingle(int? id)
    {
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        // A missing id returns a default-constructed UserApp rather than a 404.
        if (id == null)
        {
            return new JsonResult(new UserApp());
        }
        var user = await db.Users.AsNoTracking().Where(x => x.Id == id).FirstOrDefaultAsync();
        if (user == null)
        {
            return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
        }
        return new JsonResult(user);
    }

    /// <summary>
    /// Block/unblock user.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpGet]
    [Route("blocked")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Blocked(int id, bool blocked)
    {
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        // Loaded without tracking; Update then attaches the entity and writes the whole row back,
        // with only ItsBlocked changed.
        var user = await db.Users.AsNoTracking().Where(x => x.Id == id).FirstOrDefaultAsync();
        if (user == null)
        {
            return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
        }
        user.ItsBlocked = blocked;
        db.Users.Update(user);
        await db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Remove user.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpGet]
    [Route("remove")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Remove(int id)
    {
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        var user = await db.Users.AsNoTracking().Where(x => x.Id == id).FirstOrDefaultAsync();
        if (user == null)
        {
            return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
        }
        // Remove attaches the detached entity as Deleted, and SaveChangesAsync deletes it by
        // primary key.
        db.Users.Remove(user);
        await db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Find users by name.
    /// </summary>
    /// <remarks>
    /// Admin only requared
    /// </remarks>
    [HttpGet]
    [Route("find")]
    [ProducesResponseType(typeof(IEnumerable<UserApp>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Find(string name, int skip = 0, int take = 20)
    {
        if (!User.IsInRole(UserRoles.admin.ToString()))
        {
            return StatusCode(401, new ErrorMessage { Message = "Доступ только администраторам" });
        }

        // Count() counts characters, so a name of two characters or fewer such as "ab" is
        // rejected, while "abc" proceeds.
        if (name.Count() <= 2)
        {
            return StatusCode(404, new ErrorMessage { Message = "Слишком короткий параметр name (не менее 2 символов)" });
        }
        // Contains matches a substring in either Email or Name; there is no OrderBy, so the order
        // of rows across pages is left to the database.
        List<UserApp> users = await db.Users.AsNoTracking().Where(x => x.Email.Contains(name) || x.Name.Contains(name)).Skip(skip).Take(take).ToListAsync();
        return new JsonResult(users);
    }

}
