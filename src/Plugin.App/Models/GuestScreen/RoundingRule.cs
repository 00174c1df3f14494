namespace Plugin.App.Models.GuestScreen
{
    /// <summary>
    /// Правило округления суммы заказа
    /// </summary>
    public enum RoundingRule
    {
        None,
        /// <summary>
        /// Chosen when the host restaurant has IsRoundingDownOrderSum set.
        /// </summary>
        RoundDown
    }
}
