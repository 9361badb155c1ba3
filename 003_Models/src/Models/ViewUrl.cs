/*
 * Holds a URL's view count and last status code, dated by a DateOnly rather than by text.
 */
namespace FreeFront.Models
{
    public class ViewUrl
    {
        public int Id { get; set; }
        public DateOnly DateShort { get; set; }
        public int LastStatusCode { get; set; }
        public int Views { get; set; }

        public string? UrlShort { get; set; }
    }
}
