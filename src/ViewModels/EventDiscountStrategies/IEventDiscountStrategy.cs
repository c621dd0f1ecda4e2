namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Quy tắc giảm giá của một loại event (Event_Type): tính tiền giờ, tiền sản phẩm và giảm giá
    /// </summary>
    public interface IEventDiscountStrategy
    {
        DiscountResult Calculate(DiscountContext context);
    }
}
