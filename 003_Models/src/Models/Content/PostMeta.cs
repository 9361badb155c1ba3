/*
 * Holds only an integer Id and carries no other data.
 */
namespace FreeFront.Models
{
    public class PostMeta
    {
        public int Id { get; set; }
    }
}
