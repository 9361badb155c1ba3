/*
 * Describes one configurable setting, using DataAnnotations for length and required rules and for
 * display labels. It also declares the SettingType enum, which supplies the default Type text.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace FreeFront.Models
{
    public class Setting
    {
        [MaxLength(100)]
        [Required]
        [DisplayName("Уникальный ключ настройки")]
        public string Key { get; set; } = string.Empty;
        [MaxLength(100)]
        [Required]
        [DisplayName("Название настройки")]
        public string Name { get; set; } = string.Empty;
        [MaxLength(500)]
        [DisplayName("Описание настройки")]
        public string? Description { get; set; }
        [MaxLength(100)]
        [Required]
        [DisplayName("Категория настроек")]
        public string Category { get; set; } = string.Empty;
        [Required]
        [DisplayName("Тип данных")]
        public string Type { get; set; } = SettingType.text.ToString();
        [Required]
        [DisplayName("Значение настройки")]
        public string Value { get; set; } = string.Empty;
        public string? Options { get; set; }
        public bool ItsPublic { get; set; }
    }

    public enum SettingType
    {
        text,
        email,
        number,
        checkbox,
        select
    }
}
