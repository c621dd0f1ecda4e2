namespace Lorrovan.Models
{
    /// <summary>
    /// One choice of how a staff member is paid (1 = by month, 2 = by hour); the list is built in
    /// AddUserViewModels and the chosen Id is stored in User.Type_Salary.
    /// </summary>
    public class Type_Salary
    {
        public int Id { get; set; }
        public string Type_Salary_Name { get; set; }
    }
}
