/*
 * Maps an event type number to the strategy that computes its discount, and falls back to a
 * default strategy for any number not in the table.
 */
using System.Collections.Generic;
using Lorrovan.Models;


namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Factory để tạo đúng Strategy dựa trên Event_Type
    /// </summary>
    public static class EventDiscountStrategyFactory
    {
        /// <summary>
        /// Each instance is built once and reused for every call, so strategies are shared across
        /// calculations. Keys 1 and 2 hold separate instances of the same class.
        /// </summary>
        private static readonly Dictionary<int, IEventDiscountStrategy> _strategies
            = new Dictionary<int, IEventDiscountStrategy>
            {
                { 1,  new EventType1And2Strategy() },
                { 2,  new EventType1And2Strategy() },
                { 3,  new EventType3Strategy() },
                { 4,  new EventType4Strategy() },
                { 5,  new EventType5Strategy() },
                { 6,  new EventType6Strategy() },
                { 7,  new EventType7Strategy() },
                { 8,  new EventType8Strategy() },
                { 9,  new EventType9Strategy() },
                { 10, new EventType10Strategy() },    // Combo
                { 11, new EventType11Strategy() },
                { 12, new EventType12Strategy() },
                { 13, new EventType13Strategy() },
            };

        /// <summary>
        /// Lấy strategy phù hợp theo loại event
        /// </summary>
        public static IEventDiscountStrategy GetStrategy(int eventType)
        {
            // An unknown event type gets a new DefaultEventStrategy rather than an exception.
            if (_strategies.TryGetValue(eventType, out var strategy))
            {
                return strategy;
            }

            // Fallback: trả DefaultStrategy nếu Event_Type không hợp lệ
            return new DefaultEventStrategy();
        }
    }
}
