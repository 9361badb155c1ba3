/*
 * Stores a comment's text, its post's id and a verification flag.
 */
namespace FreeFront.Models
{
    public class Comment
    {
        public int Id { get; set; }
        public int IdPost { get; set; }
        public string Content { get; set; } = string.Empty;
        public bool ItsVerify { get; set; }
    }
}
