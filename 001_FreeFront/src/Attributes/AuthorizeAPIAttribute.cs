/*
 * Authorization filter for API endpoints that looks up the signed-in identity in the user table
 * and can also require a role. Any failure sets status 401 and a JSON ErrorMessage as the context
 * result, and that result ends the request. On success it leaves Result unset, so the request goes
 * on.
 */
using FreeFront.Areas.Api.Models;
using FreeFront.DataBase;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using System.Security.Principal;

namespace FreeFront.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class AuthorizeAPIAttribute : Attribute, IAuthorizationFilter
    {
        /// <summary>
        /// Null lets any existing user through; otherwise the user's stored Role string must equal
        /// this enum value's name, compared case-sensitively.
        /// </summary>
        private UserRoles? role;

        public AuthorizeAPIAttribute(UserRoles role)
        {
            this.role = role;
        }

        public AuthorizeAPIAttribute()
        {
            this.role = null;
        }

		public async void OnAuthorization(AuthorizationFilterContext context)
        {
			IIdentity? user = context.HttpContext.User.Identity;

            if (user == null)
            {
                context.HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
				context.Result = new JsonResult(new ErrorMessage { Message = "Пользователь не авторизован" });
				return;
            }

            using (var db = new AppDbContext())
            {
                // Identity.Name is matched against Email, the value SignInUser puts in the name
                // claim. A new context is opened and disposed on each call, and AsNoTracking keeps
                // the lookup read-only.
                var userApp = db.Users.AsNoTracking().FirstOrDefault( x => x.Email == user.Name);
				if (userApp != null)
				{
					string roleUser = userApp.Role;

					if (role.HasValue && roleUser != role.ToString())
					{
                        context.HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
						context.Result = new JsonResult(new ErrorMessage { Message = "Не достаточно прав доступа" });
						return;
					}
				}
				else
				{
                    context.HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
					context.Result = new JsonResult(new ErrorMessage { Message = "Пользователь не найден" });
				}

			}
        }
    }
}
