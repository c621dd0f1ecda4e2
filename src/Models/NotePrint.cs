/*
 * Plain id and name pair with no change notification.
 */
namespace Lorrovan.Models
{
    public class NotePrint
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
