/*
 * Plain log record of a notification: category, optional byte level, title, body, text in
 * Data_Json and staff name. It raises no change notices.
 */
using System;

namespace Lorrovan.Models
{
    public class Notification_Logs
    {
        public int Id { get; set; }
        public string Category { get; set; }
        public byte? Level { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Data_Json { get; set; }
        public string Staff_Name { get; set; }
        public DateTime? Created_Date { get; set; }
    }
}
