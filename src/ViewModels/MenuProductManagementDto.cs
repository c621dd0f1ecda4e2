/*
 * Declares plain data classes for units, categories, areas, menu products, ingredients and recipe
 * lines, in two groups. The Dto classes hold fuller records with display names next to their ids,
 * and the Request classes hold smaller sets of inputs for the same things, mostly ids without
 * names. No class has a constructor, method or validation, so each property keeps its type's
 * default (null for strings and nullable values, 0 for int and double, false for bool) until a
 * caller or serializer sets it.
 */
namespace Lorrovan.ViewModels
{
    public class UnitDto
    {
        public int Id { get; set; }
        public string Unit_Name { get; set; }
        public bool In_Use { get; set; }
    }

    public class CategoryDto
    {
        public int Id { get; set; }
        public string Vn_Category_Name { get; set; }
        public string Kr_Category_Name { get; set; }
        /// <summary>
        /// Product_Count is a plain settable int that nothing here computes, so it stays 0 unless
        /// whoever fills the object sets it.
        /// </summary>
        public int Product_Count { get; set; }
    }

    public class AreaDto
    {
        /// <summary>
        /// AreaDto names its key Id_Area instead of Id, so any mapping by property name has to use
        /// these names.
        /// </summary>
        public int Id_Area { get; set; }
        public string Name_Area { get; set; }
    }

    public class MenuProductDto
    {
        public int Id { get; set; }
        public string Vn_Product_Name { get; set; }
        public string Kr_Product_Name { get; set; }

        public int Price_Ouput { get; set; }
        public int Price_Input { get; set; }
        public int Quantity { get; set; }

        /// <summary>
        /// Both are nullable, so an unset value (null) stays distinct from an explicit 0 rate or
        /// price.
        /// </summary>
        public double? VAT_Product { get; set; }
        public int? Special_Price { get; set; }

        public string Unit_Product { get; set; }
        public int? Category_Id { get; set; }
        public string Category_Name { get; set; }
        /// <summary>
        /// Active is an int rather than a bool like In_Use, and no range is enforced on it.
        /// </summary>
        public int Active { get; set; }
        public string Name_Area { get; set; }
    }

    public class IngredientDto
    {
        public int Id { get; set; }
        public string Name_Ingredient { get; set; }

        /// <summary>
        /// Each unit and the zone are held as both an id and a name, while IngredientRequest
        /// carries only the ids.
        /// </summary>
        public int Id_Unit_Ingredient { get; set; }
        public string Name_Unit_Ingredient { get; set; }

        public int Id_Unit_Charge { get; set; }
        public string Name_Unit_Charge { get; set; }

        public int Quantity_Charge { get; set; }
        public int Zone_Ingredient { get; set; }
        public string Zone_Name { get; set; }
        public double Current_Quantity { get; set; }

        public bool In_Use { get; set; }
    }

    public class RecipeLineDto
    {
        public int Id { get; set; }
        public int Id_Product { get; set; }

        /// <summary>
        /// Id_Ingredient is nullable here but a plain int in RecipeRequest, so a request with no
        /// ingredient set carries 0 rather than null.
        /// </summary>
        public int? Id_Ingredient { get; set; }
        public string Use_Ingredients { get; set; }
        public double Use_Quantity { get; set; }

        public int Unit_Id { get; set; }
        public string Unit_Name { get; set; }
    }

    public class UnitRequest
    {
        /// <summary>
        /// Id is nullable in every Request class, unlike the int Id of the Dto classes, and these
        /// classes leave the meaning of null to their callers.
        /// </summary>
        public int? Id { get; set; }
        public string Unit_Name { get; set; }
    }

    public class CategoryRequest
    {
        public int? Id { get; set; }
        public string Vn_Category_Name { get; set; }
        public string Kr_Category_Name { get; set; }
    }

    public class MenuListRequest
    {
        public string Keyword { get; set; }
        public int? Id_Category { get; set; }
    }

    public class MenuProductRequest
    {
        public int? Id { get; set; }
        public string Vn_Product_Name { get; set; }
        public string Kr_Product_Name { get; set; }
        public int? Id_Category { get; set; }
        public string Unit_Product { get; set; }

        public int Price_Ouput { get; set; }
        /// <summary>
        /// Is_Combo exists only on the request, since MenuProductDto has no matching property, and
        /// the request in turn has no Price_Input.
        /// </summary>
        public bool Is_Combo { get; set; }
        public int Quantity { get; set; }

        public double? VAT_Product { get; set; }
        public int? Special_Price { get; set; }
        public int Active { get; set; }
    }

    public class IngredientListRequest
    {
        public string Keyword { get; set; }
    }

    public class IngredientRequest
    {
        public int? Id { get; set; }
        public string Name_Ingredient { get; set; }

        public int Id_Unit_Ingredient { get; set; }
        public int Id_Unit_Charge { get; set; }
        public int Quantity_Charge { get; set; }
        public int Zone_Ingredient { get; set; }
        public double Current_Quantity { get; set; }
    }

    public class RecipeRequest
    {
        public int? Id { get; set; }
        public int Id_Product { get; set; }

        public int Id_Ingredient { get; set; }
        public double Use_Quantity { get; set; }
        public int Unit_Id { get; set; }
    }
}
