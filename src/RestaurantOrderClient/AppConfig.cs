namespace RestaurantOrderClient
{
    /// <summary>Shared display helpers of the control panel.</summary>
    public static class AppConfig
    {
        /// <summary>The text of an order status number (OrderStatus: Pending, Cooking, Completed, Paid).</summary>
        public static string StatusText(int status) => status switch
        {
            0 => "待接单",
            1 => "已接单",
            2 => "已完成",
            3 => "已支付",
            _ => "未知"
        };
    }
}
