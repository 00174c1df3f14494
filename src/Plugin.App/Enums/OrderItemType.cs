/*
 * Kinds of order item, numbered 0, 1, 2 in declaration order.
 */
namespace Plugin.App.Enums
{
    public enum OrderItemType
    {
        Product,
        Service,
        Compound
    }
}
