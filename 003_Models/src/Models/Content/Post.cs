/*
 * Post model that adds an HTML body, starting with a placeholder paragraph, to the preview fields.
 */
namespace FreeFront.Models {
    public class Post: PostPreviewViewModel
    {
        public string Content { get; set; } = "<p>Начните писать!</p>";
    }
}
