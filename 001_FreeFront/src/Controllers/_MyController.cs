/*
 * Base controller whose helpers let derived controllers pass data to views through TempData and
 * sign users in with a cookie. AddMsg stores a notification's title, text and type.
 * SetSettingsPage stores page metadata and fills defaults for values left out. SignInUser issues
 * the auth cookie. The ApiExplorerSettings attribute keeps each helper out of API explorer output.
 */
using FreeFront.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using FreeFront.Services;
using FreeFront.Attributes;

namespace FreeFront.Controllers
{
    public class _MyController : Controller
    {
        public _MyController() { }

        [ApiExplorerSettings(IgnoreApi = true)]
        public void AddMsg(string title, string description, string type)
        {
            TempData["NotifyTitle"] = title;
            TempData["NotifyMessage"] = description;
            TempData["NotifyType"] = type;
        }

        /// <summary>
        /// Works like the string overload, but stores the enum member's name as the type.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public void AddMsg(string title, string description, MessageType type)
        {
            TempData["NotifyTitle"] = title;
            TempData["NotifyMessage"] = description;
            TempData["NotifyType"] = type.ToString();
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public void SetSettingsPage(string title, string description, string? h1 = null, string? urlImage = null, string? canoncial = null, bool noIndex = false, string? mainClass = null)
        {
            TempData["title"] = title;
            TempData["description"] = description;

            // Without an explicit h1, the page heading repeats the title.
            if (h1 == null)
                TempData["h1"] = title;
            else
                TempData["h1"] = h1;

            if (urlImage == null)
                TempData["urlImage"] = "";
            else
                TempData["urlImage"] = urlImage;

            // By default the canonical URL is the whole current request URL, query included, in
            // lower case, so a path like /Blog/Post?Id=5 becomes /blog/post?id=5 after the scheme
            // and host.
            if (canoncial == null)
                TempData["canoncial"] = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}{HttpContext.Request.QueryString}".ToLower();
            else
                TempData["canoncial"] = canoncial;

            // mainClass is written only when a value is given; otherwise no key is set.
            if (mainClass != null)
                TempData["mainClass"] = mainClass;

            TempData["noIndex"] = noIndex;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task SignInUser(UserApp user)
        {
            // The name claim holds the user's Email, which AuthorizeAPIAttribute later reads back
            // through Identity.Name to find the user.
            var claims = new List<Claim>
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.Email),
                new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", user.Role)
            };

            var claimsIdentity = new ClaimsIdentity(
                claims, "ApplicationCookie", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
                "http://schemas.microsoft.com/ws/2008/06/identity/claims/role");

            var principal = new ClaimsPrincipal(claimsIdentity);

            // Cookie persistence and lifetime come from settings: with COOKIE_USER_LIVE_MINUTES
            // set to 60, the ticket expires an hour after sign-in, in UTC.
            await HttpContext.SignInAsync("Cookies",
                principal,
                new AuthenticationProperties
                {
                    IsPersistent = SettingsService.GetBool("NEED_SAVE_COOKIE_USER"),
                    ExpiresUtc = (DateTime.UtcNow.AddMinutes(SettingsService.GetInt("COOKIE_USER_LIVE_MINUTES")))
                });
        }
    }
}
