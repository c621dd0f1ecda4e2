/*
 * Describes one event type as a name, two text hints and two flags, all plain settable properties.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Loại sự kiện — event_type
    /// </summary>
    public class EventTypeDto
    {
        public int Id { get; set; }
        public string Name_Type { get; set; }
        public string Hint_Game { get; set; }
        public string Hint_Product { get; set; }
        public bool Need_Category { get; set; }
        public bool Has_Detail { get; set; }
    }
}
