/*
 * Password restore request with a required Email and optional ReturnUrl.
 */
using System.ComponentModel.DataAnnotations;

namespace FreeFront.Areas.Api.Models
{
    public class RestorePasswordModel
    {
        [Required]
        public string Email { get; set; }
        public string? ReturnUrl { get; set; }
    }
}
