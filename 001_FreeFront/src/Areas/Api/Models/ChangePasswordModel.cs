/*
 * Request body for a password change: current and new password required, ReturnUrl optional.
 */
using System.ComponentModel.DataAnnotations;

namespace FreeFront.Areas.Api.Models
{
    public class ChangePasswordModel
    {
        [Required]
        public string Password { get; set; }
        [Required]
        public string PasswordNew { get; set; }

        public string? ReturnUrl { get; set; }
    }
}
