/*
 * Holds a category's name, optional URL name and description, plus an integer ParentId that
 * defaults to 0 when unset.
 */
namespace FreeFront.Models
{
    public class PostCategory
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? NameUrl { get; set; }
        public string? Description { get; set; }
        public int ParentId { get; set; }
    }
}
