/*
 * Holds one user account's fields, using DataAnnotations for length and required rules and for
 * display labels. There is no logic here, so nothing in this class hashes passwords or checks the
 * flags.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace FreeFront.Models
{
    public class UserApp
    {
        public int Id { get; set; }

        [MaxLength(100)]
        [Required]
        [DisplayName("Имя пользователя")]
        public string Name { get; set; } = string.Empty;

        [MaxLength(200)]
        [Required]
        [DisplayName("Пароль")]
        public string PasswordHash { get; set; } = string.Empty;

        [DisplayName("Временный пароль")]
        public string? TemporaryPassword { get; set; }
        [MaxLength(300)]
        [DisplayName("URL аватара пользователя")]
        public string Avatar { get; set; } = string.Empty;

        [MaxLength(100)]
        [Required]
        [DisplayName("Email")]
        public string Email { get; set; } = string.Empty;

        [Required]
        [DisplayName("Email подтверждён")]
        public bool ItsEmailConfirmed { get; set; } = false;

        [MaxLength(30)]
        [DisplayName("Код подтверждения Email")]
        public string? EmailConfirmedKey { get; set; }

        /// <summary>
        /// New instances get the role "user" unless it is set otherwise.
        /// </summary>
        [DisplayName("Роль пользователя")]
        public string Role { get; set; } = "user";

        [DisplayName("Дата регистрации")]
        public string? DateRegistered { get; set; }

        [MaxLength(70)]
        public string? Status { get; set; }

        /// <summary>
        /// BadPassCount and DateBadPassBlocked sit together. Like DateRegistered, the date is a
        /// string, so no date format is enforced.
        /// </summary>
        public int BadPassCount { get; set; }
        public string? DateBadPassBlocked { get; set; }

        [MaxLength(70)]
        public string? PhoneNumber { get; set; }

        [MaxLength(100)]
        public string? TelegramId { get; set; }

        [DisplayName("Пользователь заблокирован")]
        public bool ItsBlocked { get; set; }

    }
}
