namespace Lorrovan.Models
{
    /// <summary>
    /// One choice of reason kind (1 = error/fine, 2 = bonus); the list is built in
    /// TypeErrorBonusViewModels and the chosen Id is stored in Error_Users.Type.
    /// </summary>
    public class Type_Error_Bonus
    {
        public int Id { get; set; }
        public string Type_Name { get; set; }
    }
}
