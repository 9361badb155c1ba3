/*
 * Cookie-based account management over a versioned JSON API, covering login with lockout,
 * registration, logout, password recovery and change, email confirmation, and reads of the current
 * user's role, id and profile. Every action works on the Users set of the injected database
 * context, looking a user up either by the submitted email or by the signed-in identity's name,
 * which the code compares against the Email column. Login and ChangePassword share one password
 * rule: the permanent hash is checked first, then the temporary hash that RestorePassword stores.
 * Sign-in and sign-out go through the cookie authentication scheme, and notable events are written
 * through LogService.
 */
using Asp.Versioning;
using FreeFront.Areas.Api.Models;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace FreeFront.Areas.Api.Controllers
{
    /// <summary>
    /// With version 1.0 the route template resolves to api/v1/account/..., which is the same prefix
    /// the confirmation link built in Register hard-codes.
    /// </summary>
    [ApiVersion("1.0")]
    [Area("api")]
    [Route("api/v{version:apiVersion}/account")]
    [ApiController]
    [Produces("application/json")]
    public class AccountController(IWebHostEnvironment _env, AppDbContext _db) : FreeFront.Controllers._MyController
    {
        private readonly IWebHostEnvironment env = _env;
        /// <summary>
        /// Reads use AsNoTracking, so each write passes the detached entity to Update, which starts
        /// tracking it as modified before SaveChangesAsync.
        /// </summary>
        private readonly AppDbContext db = _db;

        /// <summary>
        /// Авторизация
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [Route("login")]
        [ProducesResponseType(typeof(LoginModel), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> Login([FromForm] LoginModel model, string? ReturnUrl = null)
        {
            string email = model.Email;
            string password = model.Password;
            // Each field is rejected when null or empty, so whitespace-only values still reach the
            // lookup.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return StatusCode(400, new ErrorMessage() { Message = "Заполните верно все поля" });
            }
            // The email match is an exact equality in the query, so whether case is ignored
            // depends on the database collation.
            var person = db.Users.AsNoTracking().FirstOrDefault(p => p.Email == email);
            if (person == null)
            {
                return StatusCode(404, new ErrorMessage() { Message = $"Пользователь не найден" });
            }
            // A blocked user can only continue if the block came from failed passwords and has
            // expired. A block with a failure count below the threshold is never lifted here.
            if (person.ItsBlocked)
            {
                if (person.BadPassCount >= SettingsService.GetInt("SecurBadPassCount"))
                {
                    // DateTime.Parse reads the string written by DateTime.Now.ToString() in the
                    // lockout branch below, so both rely on the same current culture.
                    var dateBlocked = DateTime.Parse(person.DateBadPassBlocked);
                    var diff = DateTime.Now - dateBlocked;
                    int blockedMinutes = SettingsService.GetInt("SecurBadPassBlockedTime");
                    // Example: with SecurBadPassBlockedTime at 15 and a block set 16 minutes ago,
                    // diff.TotalMinutes is 16. Since 16 > 15, the counter, block date and flag are
                    // cleared, and the password check then runs as usual.
                    if (diff.TotalMinutes > blockedMinutes)
                    {
                        LogService.Add($"Пользователь разблокирован по истечении времени.", LogType.Info, person.Email);
                        person.BadPassCount = 0;
                        person.DateBadPassBlocked = string.Empty;
                        person.ItsBlocked = false;
                        db.Users.Update(person);
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        return StatusCode(404, new ErrorMessage() { Message = $"Пользователь заблокирован" });
                    }
                }
                else
                {
                    return StatusCode(404, new ErrorMessage() { Message = $"Пользователь заблокирован" });
                }
            }
            bool isPassCorrect = PasswordService.VerifyHashedPassword(person.PasswordHash, password);
            if (isPassCorrect == false)
            {
                // The threshold is checked before incrementing. With SecurBadPassCount at 3,
                // failures one to three raise the count to 3, and the fourth consecutive failure
                // sets the block and its timestamp.
                if (person.BadPassCount >= SettingsService.GetInt("SecurBadPassCount"))
                {
                    LogService.Add("Пользователь заблокирован.Превышено число попыток входа", LogType.Warn, person.Email);
                    person.ItsBlocked = true;
                    person.DateBadPassBlocked = DateTime.Now.ToString();
                    db.Users.Update(person);
                    await db.SaveChangesAsync();
                    return StatusCode(400, new ErrorMessage() { Message = $"Превышено допустимое количество попыток входа" });
                }
                // The count is saved before the temporary password is tried, so a correct
                // temporary password still adds a failure here, which the reset below clears.
                person.BadPassCount++;
                db.Users.Update(person);
                await db.SaveChangesAsync();
                if (!string.IsNullOrEmpty(person.TemporaryPassword))
                {
                    //Возможно ввел временный пароль
                    bool isTempPassCorrect = PasswordService.VerifyHashedPassword(person.TemporaryPassword, password);
                    if (isTempPassCorrect == false)
                    {
                        return StatusCode(400);
                    }
                }
                else
                {
                    return StatusCode(400);
                }
            }
            // Any successful match, permanent or temporary, resets the failure counter so later
            // lockouts start counting from zero.
            if (person.BadPassCount > 0)
            {
                person.BadPassCount = 0;
                db.Users.Update(person);
                await db.SaveChangesAsync();
            }
            await SignInUser(person);
            LogService.Add($"Пользователь выполнил вход", LogType.Info, person.Email);
            // The ReturnUrl query argument is checked before the one in the form model. A
            // non-local query value is ignored and falls through to the model checks.
            if (!string.IsNullOrEmpty(ReturnUrl) && Url.IsLocalUrl(ReturnUrl))
            {
                return new RedirectResult(ReturnUrl);
            }
            // AccountInfo is the response body only when the form carries no ReturnUrl. A
            // non-local form value redirects to the site root instead.
            AccountInfo AccountInfo = new AccountInfo() { Avatar = person.Avatar ?? string.Empty, Email = person.Email, Id = person.Id, Name = person.Name, Role = person.Role };
            if (string.IsNullOrEmpty(model.ReturnUrl))
                return new OkObjectResult(AccountInfo);
            if (Url.IsLocalUrl(model.ReturnUrl))
                return new RedirectResult(model.ReturnUrl);
            return new RedirectResult("/");
        }

        /// <summary>
        /// Проверка авторизован ли пользователь
        /// </summary>
        [HttpGet]
        [Route("itsauthorize")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        public async Task<IActionResult> ItsAuthorize()
        {
            // Returns a JSON 401 body from inside the action instead of relying on an
            // authorization challenge.
            if (User.Identity.IsAuthenticated == false)
            {
                return Unauthorized(new ErrorMessage() { Message = "Пользователь не авторизован" });
            }
            return StatusCode(200);
        }


        /// <summary>
        /// Регистрация
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [Route("register")]
        [ProducesResponseType(typeof(AccountInfo), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        public async Task<IActionResult> Register([FromForm] RegisterModel model)
        {
            // The registration switch is checked first, so no other validation runs while
            // registration is disabled.
            if (SettingsService.GetBool("SecurEnableRegistered") == false)
            {
                return StatusCode(400, new ErrorMessage() { Message = "Регистрация на сайте запрещена" });
            }
            var email = model.Email;
            var pass = model.Password;
            var pass2 = model.PasswordConfirm;
            var name = model.Name;
            // The null-conditional access only covers TelegramId, and an absent value is stored as
            // an empty string.
            var telegramId = model?.TelegramId ?? string.Empty;
            if (pass != pass2)
            {
                return StatusCode(400, new ErrorMessage() { Message = "Пароли не совпадают" });
            }
            int passLength = Convert.ToInt32(SettingsService.GetValue("SecurPasswordLength"));
            // Count() here counts characters. Example: with SecurPasswordLength at 8, "abc123" has
            // 6 and is rejected, and a null password skips this check.
            if (pass != null && pass.Count() < passLength)
            {
                return StatusCode(400, new ErrorMessage() { Message = $"Короткий пароль" });
            }
            // The same exact-email lookup as Login keeps one account per address, as far as this
            // check sees existing rows.
            var person = db.Users.AsNoTracking().FirstOrDefault(p => p.Email == email);
            if (person != null)
            {
                return StatusCode(400, new ErrorMessage() { Message = $"Пользователь с данным email уже зарегистрирован" });
            }
            // The generated value is the confirmation key saved on the user and embedded in the
            // emailed link that ConfirmEmail matches against.
            var emailConfirmKey = PasswordService.GenerateRandomPassword();
            var user = new UserApp
            {
                DateRegistered = DateTime.Now.ToString(),
                Email = email,
                Name = name,
                ItsEmailConfirmed = false,
                EmailConfirmedKey = emailConfirmKey,
                PasswordHash = PasswordService.HashPassword(pass),
                Role = UserRoles.user.ToString(),
                TelegramId = telegramId
            };
            // When confirmation is not required, the account starts confirmed, and the sign-in
            // further down happens straight after registration.
            bool confirmEmail = SettingsService.GetBool("SecurNeedConfirmEmail");
            if (confirmEmail == false)
            {
                //требование подтверждения email true/false>
                user.ItsEmailConfirmed = true;
            }
            //Первый пользователь получает права администратора
            if (db.Users.Count() == 0)
            {
                user.Role = UserRoles.admin.ToString();
                user.ItsEmailConfirmed = true;
                await SignInUser(user);
            }

            // SaveChangesAsync runs before the Telegram notice and the email, so a failure in
            // either still leaves the account stored.
            db.Users.Add(user);
            await db.SaveChangesAsync();
            LogService.Add($"Зарегистрирован новы пользователь", LogType.Info, user.Email);
            if (SettingsService.GetBool("TGNewRegister"))
            {
                TelegramBotService telegram = new TelegramBotService();
                await telegram.SendMessageAdminAsync($"Регистрация нового пользователя: {user.Email}");
            }
            try
            {
                if (user.ItsEmailConfirmed == false)
                {
                    EmailService emailService = new EmailService();
                    string subject = "Подтверждение адреса электронной почты";
                    // The link uses the current request's scheme and host. EscapeDataString keeps
                    // any reserved characters in the key from breaking the route's {key} segment.
                    string url = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/api/v1/account/confirmemail/{Uri.EscapeDataString(emailConfirmKey)}";
                    string message =
                        $"Для подверждения адреса электронной почты на сайте {SettingsService.GetValue("GeneralName")} перейдите по ссылке: <a href=\"{url}\" target=\"_blank\">{url}</a> <p>Если Вы не регистрировались на сайте, то игнорируйте данное сообщение </p>";
                    bool sendEmail = await emailService.SendEmailAsync(email, subject, message);
                    // A failed send does not stop registration. It only queues a message through
                    // AddMsg, and the response below is still returned.
                    if (sendEmail == false)
                    {
                        AddMsg("Ошибка", "Во время отправки сообщения возникла ошибка.", "error");
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Add("Ошибка при отправке письма подтверждения: " + ex.Message, LogType.Error, user.Email);
                AddMsg("Ошибка", "Во время отправки сообщения возникла ошибка.", "error");
            }
            // An unconfirmed user is not signed in, so the response carries account data without a
            // session cookie.
            if (user.ItsEmailConfirmed)
            {
                await SignInUser(user);
            }
            if (string.IsNullOrEmpty(model.ReturnUrl))
            {
                // The object is built after SaveChangesAsync, so a store-generated Id is already
                // filled in.
                var AccountInfo = new AccountInfo() { Avatar = user.Avatar ?? string.Empty, Email = user.Email, Id = user.Id, Name = user.Name, Role = user.Role };
                return new OkObjectResult(AccountInfo);
            }

            // A non-local ReturnUrl is replaced by the site root, which keeps redirects on this
            // host.
            return new RedirectResult(Url.IsLocalUrl(model.ReturnUrl) ? model.ReturnUrl : "/");
        }

        /// <summary>
        /// Выход из аккаунта
        /// </summary>
        [HttpGet]
        [Route("logout")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        public async Task<IActionResult> Logout()
        {
            if (User.Identity.IsAuthenticated == false)
            {
                return Unauthorized(new ErrorMessage() { Message = "Пользователь не авторизован" });
            }
            // SignOutAsync only changes the response cookie. User still holds the request's
            // identity, so its Name is still readable for the log entry.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            LogService.Add($"Пользователь вышел из системы", LogType.Info, User.Identity.Name);

            return StatusCode(200);
        }

        [HttpGet]
        [Route("getrole")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetRole()
        {
            if (User.Identity.IsAuthenticated == false)
            {
                return StatusCode(401, new ErrorMessage() { Message = "Ошибка авторизации" });
            }
            // The identity name is matched against Email, so this relies on the sign-in storing
            // the email as the name claim.
            UserApp? accountinfo = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (accountinfo == null)
            {
                return StatusCode(404, new ErrorMessage() { Message = "Пользователь не найден" });
            }
            // A blocked account gets 404 with a blocked message, just like Login, rather than its
            // role.
            if (accountinfo.ItsBlocked == true)
            {
                return StatusCode(404, new ErrorMessage() { Message = "Пользователь заблокирован" });
            }

            return Ok(accountinfo.Role);
        }

        [HttpGet]
        [Route("logoutredirect")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        public async Task<IActionResult> LogoutRedirect()
        {
            if (User.Identity.IsAuthenticated == false)
            {
                return Unauthorized(new ErrorMessage() { Message = "Пользователь не авторизован" });
            }
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            LogService.Add($"Пользователь вышел из системы", LogType.Info, User.Identity.Name);

            // Same sign-out as Logout, but the response is a redirect for browser navigation
            // instead of a bare 200.
            return new RedirectResult("/");
        }

        [HttpGet]
        [Route("getid")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        public async Task<IActionResult> GetId()
        {
            if (User.Identity.IsAuthenticated == false)
            {
                return Unauthorized(new ErrorMessage() { Message = "Пользователь не авторизован" });
            }
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);

            if (user == null)
            {
                return NotFound(new ErrorMessage() { Message = "Пользователь не найден" });
            }

            return Ok(user.Id);
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("restorepassword")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> RestorePassword([FromForm] RestorePasswordModel model)
        {
            // An invalid model is answered with 404 here, while an empty email gets 400 below.
            if (ModelState.IsValid == false)
            {
                return StatusCode(404, new ErrorMessage() { Message = "Заполните верно все поля" });
            }
            var email = model.Email;
            var returnUrl = model.ReturnUrl;
            if (string.IsNullOrEmpty(email))
            {
                return StatusCode(400, new ErrorMessage() { Message = "Необходимо указать Email" });
            }
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == email);
            if (user == null)
            {
                return StatusCode(404, new ErrorMessage() { Message = "Пользователь не найден" });
            }
            // A new temporary password is generated on every request and replaces any earlier
            // temporary hash. The permanent hash stays valid alongside it.
            var tempPassword = PasswordService.GenerateRandomPassword();
            var tempPasswordHash = PasswordService.HashPassword(tempPassword);
            // Only the hash is stored. The plain value exists only in this method and the email
            // body.
            user.TemporaryPassword = tempPasswordHash;
            db.Users.Update(user);
            // The temporary hash is saved before sending, so if sending fails and 500 is returned,
            // the new temporary password is already active.
            await db.SaveChangesAsync();
            try
            {
                EmailService emailService = new EmailService();
                string subject = "Восстановление пароля";
                string Message =
                    $"Ваш временный пароль на сайте {SettingsService.GetValue("GeneralName")}: {tempPassword}\r\n                                                  <p>Если Вы не регистрировались на сайте, то игнорируйте данное сообщение </p>\r\n                                                  <p>Вы можете использовать данный пароль для входа на сайт.<p>";
                bool sendEmail = await emailService.SendEmailAsync(email, subject, Message);
                if (sendEmail == false)
                {
                    return StatusCode(500, new ErrorMessage() { Message = "Во время отправки сообщения возникла ошибка." });
                }
                // A null ReturnUrl gives a bare 200. Any other value redirects, with non-local
                // targets replaced by the site root.
                if (returnUrl == null)
                {
                    return StatusCode(200);
                }
                return new RedirectResult(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
            }
            catch (Exception)
            {
                AddMsg("Ошибка", "Во время отправки сообщения возникла ошибка.", "error");
            }
            // Reached only after an exception was caught, since every path through the try block
            // returns.
            return StatusCode(500);
        }


        [Route("changepassword")]
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> ChangePassword([FromForm] ChangePasswordModel model)
        {
            if (User.Identity.IsAuthenticated == false)
            {
                return Unauthorized(new ErrorMessage { Message = "Пользователь не авторизован" });
            }
            if (ModelState.IsValid == false)
            {
                return StatusCode(400, new ErrorMessage { Message = "Заполните верно все поля" });
            }
            var password = model.Password;
            var passwordnew = model.PasswordNew;
            var returnUrl = model.ReturnUrl;

            // The user is resolved from the signed-in identity, not from form input, so only the
            // caller's own password can change.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (user == null)
            {
                if (returnUrl == null)
                {
                    return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
                }

                return new RedirectResult(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
            }
            // The same two-step check as Login: the current hash first, then the temporary hash.
            // This lets a user who restored access set a new permanent password, but no failure
            // counter is kept here.
            bool isPassCorrect = PasswordService.VerifyHashedPassword(user.PasswordHash, password);
            if (isPassCorrect == false)
            {
                if (!string.IsNullOrEmpty(user.TemporaryPassword))
                {
                    //Возможно ввел временный пароль
                    bool isTempPassCorrect = PasswordService.VerifyHashedPassword(user.TemporaryPassword, password);
                    if (isTempPassCorrect == false)
                    {
                        return StatusCode(400);
                    }
                }
                else
                {
                    return StatusCode(400);
                }

            }
            // Clearing the temporary hash means a password sent by RestorePassword stops working
            // once a new one is set.
            user.TemporaryPassword = null;
            user.PasswordHash = PasswordService.HashPassword(passwordnew);
            db.Users.Update(user);
            await db.SaveChangesAsync();
            LogService.Add($"Пользователь сменил пароль", LogType.Info, User.Identity.Name);
            // Unlike the user-not-found branch, any non-null returnUrl redirects to the site root
            // rather than to the given address.
            if (returnUrl == null)
            {
                return StatusCode(200);
            }

            return new RedirectResult("/");
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("confirmemail/{key}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> ConfirmEmail(string key)
        {
            // The user is found only by the key from the link, so anyone holding the link can
            // confirm without being signed in.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.EmailConfirmedKey == key);
            if (user == null)
            {
                return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
            }
            // Only the confirmation flag changes. The stored key is kept, and the response
            // redirects to the site root instead of returning JSON.
            user.ItsEmailConfirmed = true;
            db.Users.Update(user);
            await db.SaveChangesAsync();
            LogService.Add($"Пользователь подтвердил email", LogType.Info, user.Email);
            return new RedirectResult("/");
        }

        [Route("getmyprofile")]
        [HttpGet]
        [ProducesResponseType(typeof(UserProfileModel), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 401)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        public async Task<IActionResult> GetMyProfile()
        {
            if (User.Identity.IsAuthenticated == false)
            {
                return Unauthorized(new ErrorMessage { Message = "Пользователь не авторизован" });
            }
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == User.Identity.Name);
            if (user == null)
            {
                return StatusCode(404, new ErrorMessage { Message = "Пользователь не найден" });
            }
            // Only profile fields are copied, so the password hash, temporary password hash,
            // confirmation key and lockout fields stored on the user are not returned.
            var profile = new UserProfileModel
            {
                Avatar = user.Avatar,
                DateRegistered = user.DateRegistered,
                Email = user.Email,
                Id = user.Id,
                ItsEmailConfirmed = user.ItsEmailConfirmed,
                Name = user.Name,
                PhoneNumber = user.PhoneNumber,
                Role = user.Role,
                Status = user.Status,
                TelegramId = user.TelegramId
            };
           return new OkObjectResult(profile);
        }
    }
}
