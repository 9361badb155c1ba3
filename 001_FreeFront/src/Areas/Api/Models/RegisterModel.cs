/*
 * Groups six nullable registration strings; nothing here checks that Password and PasswordConfirm
 * match or that any value is present.
 */
namespace FreeFront.Areas.Api.Models
{
    public class RegisterModel
    {
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? PasswordConfirm { get; set; }
        public string? Name { get; set; }
        public string? TelegramId { get; set; }
        public string? ReturnUrl { get; set; }
    }
}
