/*
 * Data carrier for a post's summary fields, with no logic of its own. Post derives from it and
 * adds the body, so every field here is shared by both types.
 */
namespace FreeFront.Models {
    public class PostPreviewViewModel
    {
        public int Id { get; set; }

        public string? Title { get; set; }

        public string? Url { get; set; }

        public string? Description { get; set; }
        /// <summary>
        /// Both dates are plain strings, so the type enforces no date format.
        /// </summary>
        public string? DateCreate { get; set; }
        public int UserId { get; set; }
        public string? DateLastModified { get; set; }
        public bool SendVerify { get; set; }
        public bool ItsVerify { get; set; }
        public bool ItsPublic { get; set; }
        public bool ItsAuthorizeOnly { get; set; }
        public string? Roles { get; set; }
        public bool ItsSystemPage { get; set; }
        /// <summary>
        /// This is a byte, so values range from 0 to 255.
        /// </summary>
        public byte TypePost { get; set; }

        public string? Tags { get; set; }

        public int Views { get; set; }
        public string? ImageUrl { get; set; }
        public string? Layout { get; set; }
        public bool CommentsEnable { get; set; }

        public int PostCategoryId { get; set; }
    }
}
