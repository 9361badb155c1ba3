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
			string? ipAddr = context.HttpContext.Connection.RemoteIpAddress?.ToString();

            if (user == null)
            {
                context.HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
				context.Result = new JsonResult(new ErrorMessage { Message = "Пользователь не авторизован" });
				return;
            }

            using (var apb = new AppDbContext())
            {
                var u = apb.Users.AsNoTracking().FirstOrDefault( x => x.Email == user.Name);
				if (u != null)
				{
					string roleUser = u.Role;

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
