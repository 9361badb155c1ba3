/*
 * Serves a versioned JSON API over the UsersMeta table, whose records carry a Key and a Value and
 * belong to a user through IdUser. Almost every action first finds the caller's Users row by
 * email. It then answers 401 when the caller is unauthenticated or has no row, and 404 when the
 * account is blocked. Admins read, change and delete any record, while other callers are limited
 * to rows whose IdUser equals their own Id. Reads use AsNoTracking, and writes go through the
 * injected AppDbContext and SaveChangesAsync, with inserts and deletes recorded through
 * LogService.
 */
#pragma warning disable CS8602 // Разыменование вероятной пустой ссылки

using Asp.Versioning;
using FreeFront.Controllers;
using FreeFront.Plugins;
using FreeFront.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace FreeFront.Areas.Api.Controllers
{
	/// <summary>
	/// Every action is routed under api/v{version}/usermeta, for example GET
	/// api/v1.0/usermeta/get?skip=0&amp;take=20.
	/// </summary>
	[Area("api")]
	[ApiController]
	[ApiVersion("1.0")]
	[Route("api/v{version:apiVersion}/usermeta")]
	[Produces("application/json")]
	public class UserMetaController(IWebHostEnvironment _env, DataBase.AppDbContext _db) : _MyController
	{
		private readonly IWebHostEnvironment env = _env;
		/// <summary>
		/// Primary-constructor parameters are copied into readonly fields, and every action queries
		/// through db.
		/// </summary>
		private readonly DataBase.AppDbContext db = _db;

		#region Read
		/// <summary>
		/// Все записи пользователя
		/// </summary>
		/// <param name="skip">пропустить записей</param>
		/// <param name="take">взять записей</param>
		/// <returns></returns>
		[HttpGet]
		[Route("get")]
		[ProducesResponseType(typeof(IEnumerable<FreeFront.Models.UserMeta>), 200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> Get(int skip = 0, int take = 20)
		{
			// The caller is matched by Users.Email equal to the identity name, and the check below
			// rejects the request when either the identity is unauthenticated or no row matched.
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Ошибка авторизации" });
			}
			// A blocked account is answered with 404 and its own message before any UsersMeta row
			// is read; the same order of checks repeats in the other actions.
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			// The role decides the scope: admins page through all users' records. Skip and Take
			// run without an OrderBy, so which rows form a page follows the database's own row
			// order.
			if (User.IsInRole(UserRoles.admin.ToString()))
			{
				List<FreeFront.Models.UserMeta> usersMeta = await db.UsersMeta.AsNoTracking().Skip(skip).Take(take).ToListAsync();
				return new JsonResult(usersMeta);
			}
			else
			{
				// Non-admins see only their own rows, for example a user with Id 7 and 45 records
				// who asks for skip=40, take=20 gets the last 5.
				List<FreeFront.Models.UserMeta> usersMeta = await db.UsersMeta.AsNoTracking().Where(x => x.IdUser == user.Id).Skip(skip).Take(take).ToListAsync();
				return new JsonResult(usersMeta);
			}
		}

		/// <summary>
		/// Одиночная запись
		/// </summary>
		/// <param name="id">идентификатор</param>
		/// <returns></returns>
		[HttpGet]
		[Route("getsingle")]
		[ProducesResponseType(typeof(FreeFront.Models.UserMeta), 200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> GetSingle(int id)
		{
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Ошибка авторизации" });
			}
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			if (User.IsInRole(UserRoles.admin.ToString()))
			{
				FreeFront.Models.UserMeta? userMeta = await db.UsersMeta.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
				return new JsonResult(userMeta);
			}
			else
			{
				// For non-admins, an id that does not exist gives 404 and a record owned by
				// another user gives 401, in that order.
				FreeFront.Models.UserMeta? userMeta = await db.UsersMeta.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
				if (userMeta == null)
				{
					return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Данные не найдены" });
				}
				if (userMeta.IdUser != user.Id)
				{
					return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Вы не являетесь автором данной записи" });
				}
				return new JsonResult(userMeta);
			}
		}

		/// <summary>
		/// Количество записей
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		[Route("getcount")]
		[ProducesResponseType(200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> GetCount()
		{
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, "Ошибка авторизации");
			}
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			// Admins count every record, and others count only their own. The number is returned
			// as a bare integer in the 200 body.
			if (User.IsInRole(UserRoles.admin.ToString()))
			{
				int count = await db.UsersMeta.AsNoTracking().CountAsync();
				return Ok(count);
			}
			else
			{
				int count = await db.UsersMeta.AsNoTracking().Where(x => x.IdUser == user.Id).CountAsync();
				return Ok(count);
			}
		}

		/// <summary>
		/// Последние
		/// </summary>
		/// <param name="take">взять записей</param>
		/// <returns></returns>
		[HttpGet]
		[Route("getlast")]
		[ProducesResponseType(typeof(IEnumerable<FreeFront.Models.UserMeta>), 200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		public async Task<IActionResult> GetLast(int take = 20)
		{
			// This action checks only the admin role and does no user lookup. Ordering by
			// descending Id returns the newest rows first, so take=5 yields the five highest Ids.
			if (User.IsInRole(UserRoles.admin.ToString()))
			{
				List<FreeFront.Models.UserMeta> usersMeta = await db.UsersMeta.AsNoTracking().OrderByDescending(x => x.Id).Take(take).ToListAsync();
				return new JsonResult(usersMeta);
			}
			else
			{
				return StatusCode(StatusCodes.Status401Unauthorized);
			}
		}

		/// <summary>
		/// Все записи с заданным ключом
		/// </summary>
		/// <param name="key">ключ</param>
		/// <param name="skip">пропустить записей</param>
		/// <param name="take">взять записей</param>
		/// <returns></returns>
		[HttpGet]
		[Route("getbykey")]
		[ProducesResponseType(typeof(IEnumerable<FreeFront.Models.UserMeta>), 200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> GetByKey(string key, int skip = 0, int take = 20)
		{
			// A null or empty key gives 404 before the database is touched.
			if (string.IsNullOrEmpty(key))
			{
				return StatusCode(StatusCodes.Status404NotFound);
			}
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Ошибка авторизации" });
			}
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			if (User.IsInRole(UserRoles.admin.ToString()))
			{
				// Key must match exactly; admins get matches from all users.
				List<FreeFront.Models.UserMeta> usersMeta = await db.UsersMeta.AsNoTracking().Where(x => x.Key == key).Skip(skip).Take(take).ToListAsync();
				return new JsonResult(usersMeta);
			}
			else
			{
				// Non-admins additionally filter on their own IdUser, so another user's record
				// with the same key is never returned.
				List<FreeFront.Models.UserMeta> usersMeta = await db.UsersMeta.AsNoTracking().Where(x => x.IdUser == user.Id && x.Key == key).Skip(skip).Take(take).ToListAsync();
				return new JsonResult(usersMeta);
			}
		}

		/// <summary>
		/// Все записи пользователя
		/// </summary>
		/// <param name="id">идентификатор</param>
		/// <param name="skip">пропустить записей</param>
		/// <param name="take">взять записей</param>
		/// <returns></returns>
		[HttpGet]
		[Route("getbyuserid")]
		[ProducesResponseType(typeof(IEnumerable<FreeFront.Models.UserMeta>), 200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> GetByUserId(int id, int skip = 0, int take = 20)
		{
			// Id 0 is rejected up front with 404, before any lookup.
			if (id == 0)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Укажите идентификатор пользователя" });
			}
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Ошибка авторизации" });
			}
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			// Only admins reach the query; any other authenticated, unblocked caller falls through
			// to 401.
			if (User.IsInRole(UserRoles.admin.ToString()))
			{
				List<FreeFront.Models.UserMeta> usersMeta = await db.UsersMeta.AsNoTracking().Where(x => x.IdUser == id).Skip(skip).Take(take).ToListAsync();
				return new JsonResult(usersMeta);
			}
			return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Доступ только администраторам" });
		}
		#endregion

		#region Write
		/// <summary>
		/// Сохранение
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		[HttpPost]
		[Route("save")]
		[ProducesResponseType(typeof(FreeFront.Models.UserMeta), 200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 400)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> Save([FromForm] FreeFront.Models.UserMeta model)
		{
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Ошибка авторизации" });
			}
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			// Model validation runs after the identity checks, so an unauthenticated caller gets
			// 401 even when the form is also invalid.
			if (!ModelState.IsValid)
			{
				return StatusCode(StatusCodes.Status400BadRequest, new Models.ErrorMessage { Message = "Верно заполните все поля" });
			}
			// The Value length is capped by the SecurUserMetaSingleLength setting; with a setting
			// of 500, a 501-character Value gets 400.
			if (model.Value.Length > SettingsService.GetInt("SecurUserMetaSingleLength"))
			{
				return StatusCode(StatusCodes.Status400BadRequest, new Models.ErrorMessage { Message = "Количество символов одной записи ограничено в настройках приложения." });
			}
			// A positive Id means update of an existing row, and zero or a negative Id means
			// insert.
			if (model.Id > 0)
			{
				// The stored row is loaded without tracking only to check that it exists and who
				// owns it; the posted model is what gets written.
				FreeFront.Models.UserMeta? userMeta = await db.UsersMeta.AsNoTracking().FirstOrDefaultAsync(x => x.Id == model.Id);
				if (userMeta == null)
				{
					return StatusCode(StatusCodes.Status400BadRequest, new Models.ErrorMessage { Message = "Запись не найдена" });
				}
				if (!User.IsInRole(UserRoles.admin.ToString()))
				{
					if (userMeta.IdUser != user.Id)
					{
						return StatusCode(StatusCodes.Status400BadRequest, new Models.ErrorMessage { Message = "Вы не можете редактировать чужую запись" });
					}
					// For non-admins the owner is forced to the caller, so a posted IdUser cannot
					// move a record to another user.
					model.IdUser = user.Id;
				}
				userMeta = model;
				// When an admin posts IdUser 0, the record is assigned to the admin.
				if (userMeta.IdUser == 0)
				{
					userMeta.IdUser = user.Id;
				}
				// Update attaches the posted entity and marks all its properties modified, so
				// every column is overwritten with the posted values.
				db.UsersMeta.Update(userMeta);
				await db.SaveChangesAsync();
				return new JsonResult(userMeta);
			}
			else
			{
				// The insert path counts the caller's existing records against SecurUserMetaCount
				// with >=, so with a limit of 10 a caller holding 10 records gets 413 on the
				// eleventh.
				int count = await db.UsersMeta.AsNoTracking().Where(x => x.IdUser == user.Id).CountAsync();
				if (count >= SettingsService.GetInt("SecurUserMetaCount"))
				{
					return StatusCode(StatusCodes.Status413RequestEntityTooLarge, new Models.ErrorMessage { Message = "Достигнуто ограничение на максимальное количество записей для одного пользователя" });
				}
				// On insert IdUser is always the caller's Id, whatever was posted, admins
				// included.
				model.IdUser = user.Id;
				await db.UsersMeta.AddAsync(model);
				await db.SaveChangesAsync();
				// The log entry is written after SaveChangesAsync, so only inserts that were saved
				// are logged.
				LogService.Add($"Пользователь добавил UserMeta: {model.Key}", LogType.Info, User.Identity.Name);
				return new JsonResult(model);
			}
		}
		#endregion

		#region Remove
		/// <summary>
		/// Удаление одной записи
		/// </summary>
		/// <param name="id">идентификатор</param>
		/// <returns></returns>
		[HttpPost]
		[Route("remove")]
		[ProducesResponseType(200)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 400)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 401)]
		[ProducesResponseType(typeof(Models.ErrorMessage), 404)]
		public async Task<IActionResult> Remove(int id)
		{
			FreeFront.Models.UserApp? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity!.Name);
			if (!User.Identity!.IsAuthenticated || user == null)
			{
				return StatusCode(StatusCodes.Status401Unauthorized, new Models.ErrorMessage { Message = "Ошибка авторизации" });
			}
			if (user.ItsBlocked)
			{
				return StatusCode(StatusCodes.Status404NotFound, new Models.ErrorMessage { Message = "Пользователь заблокирован" });
			}
			// The record is read untracked; a missing id gives 400 here rather than the 404 used
			// by GetSingle.
			FreeFront.Models.UserMeta? userMeta = await db.UsersMeta.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
			if (userMeta == null)
			{
				return StatusCode(StatusCodes.Status400BadRequest, new Models.ErrorMessage { Message = "Запись не найдена" });
			}
			// Non-admins may delete only their own records; an admin skips the ownership check.
			if (!User.IsInRole(UserRoles.admin.ToString()))
			{
				if (userMeta.IdUser != user.Id)
				{
					return StatusCode(StatusCodes.Status400BadRequest, new Models.ErrorMessage { Message = "Только адмирнистраторы могут удалять чужие записи" });
				}
			}
			// Remove attaches the untracked instance and marks it Deleted, so SaveChangesAsync
			// deletes the row by its key.
			db.UsersMeta.Remove(userMeta);
			await db.SaveChangesAsync();
			// The key is taken from the instance loaded earlier, which is still in memory after
			// the delete, and logged with the caller's name.
			LogService.Add($"Пользователь удалил UserMeta: {userMeta.Key}", LogType.Info, User.Identity.Name);
			return StatusCode(StatusCodes.Status200OK);
		}
		#endregion
	}
}
#pragma warning restore CS8602 // Разыменование вероятной пустой ссылки
