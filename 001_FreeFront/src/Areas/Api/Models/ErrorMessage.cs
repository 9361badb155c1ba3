/*
 * JSON error body whose Type defaults to a generic error heading.
 */
namespace FreeFront.Areas.Api.Models
{
    public class ErrorMessage
    {   
        public string Type { get; set; } = "Ошибка!";

        public string Message { get; set; } = string.Empty;
    }

}
