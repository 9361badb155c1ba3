/*
 * Carries three nullable strings for a login: email, password and return URL.
 */
namespace FreeFront.Areas.Api.Models
{
    public class LoginModel
    {
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? ReturnUrl { get; set; }
    }
}
