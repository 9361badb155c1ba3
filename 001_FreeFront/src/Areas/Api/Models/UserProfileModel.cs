/*
 * User profile data with display labels, and MaxLength limits that model validation applies to
 * Avatar (300), Status and PhoneNumber (70) and TelegramId (100).
 */
using FreeFront.Models;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace FreeFront.Areas.Api.Models
{
    public class UserProfileModel
    {
        public int Id { get; set; }

        [DisplayName("Имя пользователя")]
        public string Name { get; set; } = string.Empty;

        [MaxLength(300)]
        [DisplayName("URL аватара пользователя")]
        public string Avatar { get; set; } = string.Empty;

        [DisplayName("Email")]
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the name of UserRoles.user, so a new model holds the role string "user".
        /// </summary>
        [DisplayName("Роль пользователя")]
        public string Role { get; set; } = UserRoles.user.ToString();

        [DisplayName("Email подтверждён")]
        public Boolean ItsEmailConfirmed { get; set; }

        /// <summary>
        /// The date is kept as a string, so any formatting happens where the model is filled.
        /// </summary>
        [DisplayName("Дата регистрации")]
        public string DateRegistered { get; set; }

        [MaxLength(70)]
        public string Status { get; set; }

        [MaxLength(70)]
        public string PhoneNumber { get; set; }

        [MaxLength(100)]
        public string TelegramId { get; set; }
    }
}
