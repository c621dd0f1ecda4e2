/*
 * Plain property bag linking an event to an optional free quantity and a string of category ids,
 * with optional dates and staff id.
 */
using System;

namespace Lorrovan.Models
{
    public class Detail_Event_Combos
    {
        public int Id { get; set; }
        public int Id_Event { get; set; }   
        public int? Quantity_Free { get; set; } 
        public string Id_Categorys { get; set; }
        
        public DateTime? Created_Date { get; set; }
        public DateTime? Edited_Date { get; set; }

        public int? Id_Staff { get; set; }
    }
}
