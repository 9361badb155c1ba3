/*
 * A named group of Setting entries whose list starts empty rather than null.
 */
using FreeFront.Models;

namespace FreeFront.Areas.Api.Models
{
    public class SettingsGroupModel
    {
        public string Name { get; set; } = string.Empty;
        public List<Setting> Settings { get; set; } = new List<Setting>();
    }
}
