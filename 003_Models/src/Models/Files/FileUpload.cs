/*
 * Records one stored file: owner id, name, path, URL, extension, byte length as a long, and
 * descriptive text fields; DateCreate is kept as a string, not a date type.
 */
namespace FreeFront.Models
{
    public class FileUpload
    {
        public int Id { get; set; }
        public int IdUser { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? Url { get; set; }
        public string? Extension { get; set; }
        public long Length { get; set; }
        public string? DateCreate { get; set; }
        public string? Tags { get; set; }
        public string? Alt { get; set; }
        public string? Title { get; set; }
    }
}
