/*
 * One point of view analytics: how many views fell on a given date.
 */
namespace FreeFront.Areas.Api.Models
{
    public class ViewsAnaliticsViewModel
    {
        public DateOnly Date { get; set; }
        public int Views { get; set; }
    }
}
