/*
 * Stores one key/value string pair tied to a user by IdUser; both strings default to empty.
 */
namespace FreeFront.Models
{
    public class UserMeta
    {
        public int Id { get; set; }
        public int IdUser { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
