namespace Lorrovan.Models
{
    /// <summary>
    /// Staff role; Module_Access lists the modules the role may open.
    /// </summary>
    public class UserRole
    {
        public int Id { get; set; }
        public string Role_Name { get; set; }
        public string Module_Access { get; set; }
        public int? Active { get; set; }
    }
}
