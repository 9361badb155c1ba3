/*
 * Links one token string to a user id and an IP address, with its expiry kept as text.
 */
namespace FreeFront.Models
{
    public class UserTokens
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string IP { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string ExpireDate { get; set; } = string.Empty;
    }
}
