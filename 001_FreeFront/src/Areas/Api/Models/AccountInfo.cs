/*
 * Account data returned to API clients: Id, name, email, role and avatar URL with display labels,
 * plus a Token string that, like the other strings, starts empty.
 */
using FreeFront.Models;
using FreeFront.Services;
using System.ComponentModel;

namespace FreeFront.Areas.Api.Models
{
    public class AccountInfo
    {
        public int Id { get; set; }

        [DisplayName("Имя пользователя")]
        public string Name { get; set; } = string.Empty;
        [DisplayName("Email")]
        public string Email { get; set; } = string.Empty;
        [DisplayName("Роль пользователя")]
        public string Role { get; set; } = string.Empty;
        [DisplayName("URL аватарки пользователя")]
        public string Avatar { get; set; } = string.Empty;

        public string Token { get; set; } = string.Empty;
    }
}
