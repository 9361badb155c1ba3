/*
 * Provides static read access to user accounts and their metadata through the Entity Framework
 * context, plus a first-run seed of accounts. Each method opens and disposes its own AppDbContext,
 * and reads use AsNoTracking, so returned entities are detached: editing them changes nothing in
 * the database unless they are attached to another context.
 */
using FreeFront.DataBase;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FreeFront.Services;

public class UsersService
{
    public static void Init()
    {
        using (AppDbContext db = new AppDbContext())
        {
            // Seeds only when the Users table has no rows at all, so it can be called at every
            // start and inserts accounts just once per empty database.
            if (!db.Users.Any())
            {
                // Five accounts cover the admin, moderator, author and user roles, the last one
                // blocked; four share the same name and differ only by email, so email is the
                // field that tells them apart.
                Models.UserApp user = new Models.UserApp()
                {
                    Name = "login",
                    PasswordHash = PasswordService.HashPassword("login"),
                    Email = "login@mail.com",
                    ItsEmailConfirmed = true,
                    Role = UserRoles.admin.ToString(),
                    ItsBlocked = false,
                    DateRegistered = DateTime.Now.ToString()
                };
                db.Users.Add(user);
                user = new Models.UserApp()
                {
                    Name = "Tom",
                    PasswordHash = PasswordService.HashPassword("login"),
                    Email = "login1@mail.com",
                    ItsEmailConfirmed = false,
                    Role = UserRoles.moderator.ToString(),
                    ItsBlocked = false,
                    DateRegistered = DateTime.Now.ToString()
                };
                db.Users.Add(user);
                user = new Models.UserApp()
                {
                    Name = "Tom",
                    PasswordHash = PasswordService.HashPassword("login"),
                    Email = "login2@mail.com",
                    ItsEmailConfirmed = false,
                    Role = UserRoles.author.ToString(),
                    ItsBlocked = false,
                    DateRegistered = DateTime.Now.ToString()
                };
                db.Users.Add(user);
                user = new Models.UserApp()
                {
                    Name = "Tom",
                    PasswordHash = PasswordService.HashPassword("login"),
                    Email = "login3@mail.com",
                    ItsEmailConfirmed = false,
                    Role = UserRoles.user.ToString(),
                    ItsBlocked = false,
                    DateRegistered = DateTime.Now.ToString()
                };
                db.Users.Add(user);
                user = new Models.UserApp()
                {
                    Name = "Tom",
                    PasswordHash = PasswordService.HashPassword("login"),
                    Email = "login4@mail.com",
                    ItsEmailConfirmed = false,
                    Role = UserRoles.user.ToString(),
                    ItsBlocked = true,
                    DateRegistered = DateTime.Now.ToString()
                };
                db.Users.Add(user);
                // A single SaveChanges inserts all five together; DateRegistered holds
                // DateTime.Now as text in the current culture's format.
                db.SaveChanges();
            }
        }
    }

    #region UserApp
    /// <summary>
    /// Получает все записи об учетных записях
    /// </summary>
    /// <returns>All users</returns>
    public static List<Models.UserApp> GetAll()
    {
        List<Models.UserApp> users = new List<Models.UserApp>();
        using (AppDbContext db = new AppDbContext())
        {
            // Loads the whole table into memory with no filtering or paging.
            users = db.Users.AsNoTracking().ToList();
        }
        return users;
    }

    /// <summary>
    /// Получает одну учетную запись
    /// </summary>
    /// <returns>Один результат</returns>
    public static Models.UserApp? GetSingle(int id)
    {
        Models.UserApp? user = null;
        using (AppDbContext db = new AppDbContext())
        {
            // Returns null when no row has this id.
            user = db.Users.AsNoTracking().FirstOrDefault(x => x.Id == id);
        }
        return user;
    }
    /// <summary>
    /// Получает одну учетную запись
    /// </summary>
    /// <returns>Одну запись по id</returns>
    public static async Task<Models.UserApp?> GetSingleAsync(int id)
    {
        Models.UserApp? user = null;
        using (AppDbContext db = new AppDbContext())
        {
            // Same lookup as GetSingle(int); the await sits inside the using block, so the context
            // is disposed only after the query completes.
            user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        }
        return user;
    }

    /// <summary>
    /// Получает одну учетную запись
    /// </summary>
    /// <returns>Одну запись по email</returns>
    public static Models.UserApp? GetSingle(string email)
    {
        Models.UserApp? user = null;
        using (AppDbContext db = new AppDbContext())
        {
            // Compares the email exactly as given; whether case matters depends on how the
            // database compares text. Returns the first match or null.
            user = db.Users.AsNoTracking().FirstOrDefault(x => x.Email == email);
        }
        return user;
    }

    /// <summary>
    /// Получает одну учетную запись
    /// </summary>
    /// <returns>Одну запись по email</returns>
    public static async Task<Models.UserApp?> GetSingleAsync(string email)
    {
        Models.UserApp? user = null;
        using (AppDbContext db = new AppDbContext())
        {
            // Asynchronous form of GetSingle(string), with the same matching and null result.
            user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == email);
        }
        return user;
    }
    #endregion

    #region UserMeta

    /// <summary>
    /// Получает все записи метаданных учетной записи по id Users
    /// </summary>
    /// <returns>Записи метаданных</returns>
    public static async Task<List<Models.UserMeta>> GetUserMetaAllAsync(int id)
    {
        List<Models.UserMeta> user = new List<Models.UserMeta>();
        using (AppDbContext db = new AppDbContext())
        {
            // Returns an empty list, not null, when the user has no metadata rows or does not
            // exist.
            user = await db.UsersMeta.AsNoTracking().Where(x => x.IdUser == id).ToListAsync();
        }
        return user;
    }

    #endregion

}
