/*
 * Plain entity for a row of the Campaigns set: id, name, note, user id, and created and edited
 * timestamps, with no change notification.
 */
using System;

namespace Lorrovan.Models
{
    public partial class Campaign
    {
        public int Id { get; set; }
        public string Campaign_Name { get; set; }
        public string Campaign_Note { get; set; }
        public Nullable<int> User_Id { get; set; }
        public Nullable<System.DateTime> Created_Dated { get; set; }
        public Nullable<System.DateTime> Edited_Date { get; set; }
    }
}
