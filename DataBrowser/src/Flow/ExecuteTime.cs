/*
 * Timing record. Begin and End both default to the moment of construction.
 */
namespace DataBrowser.Flow
{
    public class ExecuteTime
    {
        public DateTime Begin { get; set; } = DateTime.Now;
        public DateTime End { get; set; } = DateTime.Now;
        public string Url { get; set; }        
        public bool Finished { get; set; }
    }

}
