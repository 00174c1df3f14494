/*
 * Describes the JSON model for the guest screen. GuestScreenContext carries greeting content, the
 * current screen name, whether an order is open, the order itself, a rounding rule and settings.
 * The order nests its items, client and loyalty data, and each item holds primary and secondary
 * products with modifiers. Newtonsoft attributes fix the wire names, mostly camelCase with a few
 * snake_case keys, so renaming a C# property does not change the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    /// <summary>
    /// The lists in this type start as null, so consumers must expect missing recommendations,
    /// promotions, applied names or ignored ids. orderPointsSpent is the only value derived from
    /// other members.
    /// </summary>
    public class LoyaltyData
    {
        [JsonProperty("recommendations")]
        public List<Recomendation> Recomendations { get; set; }

        [JsonProperty("promotions")]
        public List<Promotion> Promotions { get; set; }

        [JsonProperty("anonymousGreetingText")]
        public string AnonymousGreetingText { get; set; }

        [JsonProperty("anonymousLoyaltyText")]
        public string AnonymousLoyaltyText { get; set; }

        [JsonProperty("anonymousQrData")]
        public string AnonymousQrData { get; set; }

        [JsonProperty("clientGreetingMessage")]
        public string ClientGreetingMessage { get; set; }

        [JsonProperty("clientPointsTotal")]
        public int ClientPointsTotal { get; set; }

        [JsonProperty("clientPointsAvailable")]
        public int ClientPointsAvailable { get; set; }

        [JsonProperty("externalLoyaltyBonusSpent")]
        public decimal ExternalLoyaltyBonusSpent { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so it never appears on its own in the JSON and reaches the output
        /// only through OrderPointsSpent.
        /// </summary>
        [JsonIgnore]
        public decimal IikoCardBonusPayment { get; set; }

        /// <summary>
        /// Computed on each read and has no setter, so it is written out but never taken from
        /// incoming JSON. For example, 50 external bonus plus 30 card payment gives 80.
        /// </summary>
        [JsonProperty("orderPointsSpent")]
        public decimal OrderPointsSpent => ExternalLoyaltyBonusSpent + IikoCardBonusPayment;

        [JsonProperty("orderPointsEarned")]
        public int OrderPointsEarned { get; set; }

        [JsonProperty("promotionsApplied")]
        public int PromotionsApplied { get; set; }

        [JsonProperty("loyaltyEnabled")]
        public bool LoyaltyEnabled { get; set; }

        [JsonProperty("bonusSpendEnabled")]
        public bool BonusSpendEnabled { get; set; }

        [JsonProperty("bonusEarnEnabled")]
        public bool BonusEarnEnabled { get; set; }

        [JsonProperty("promotionsAppliedNames")]
        public List<string> PromotionsAppliedNames { get; set; }

        [JsonProperty("exceptedDiscount")]
        public decimal ExceptedDiscount { get; set; }

        [JsonProperty("ignoredProductsIds")]
        public List<Guid> IgnoredProductsIds { get; set; }
    }

    public class Client
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("cardNumber")]
        public string CardNumber { get; set; }
    }

    public class GuestScreenContext
    {
        [JsonProperty("terminalId")]
        public Guid TerminalId { get; set; }

        [JsonProperty("greetingText")]
        public string GreetingText { get; set; }

        [JsonProperty("greetingLogoImage")]
        public string GreetingLogoImage { get; set; }

        [JsonProperty("greetingPromoImages")]
        public List<string> GreetingPromoImages { get; set; }

        [JsonProperty("currentIikoScreen")]
        public string CurrentIikoScreen { get; set; }

        [JsonProperty("orderOpened")]
        public bool OrderOpened { get; set; }

        [JsonProperty("order")]
        public Order Order { get; set; }

        /// <summary>
        /// Serialized under the snake_case key rounding_rule, unlike the camelCase keys around it.
        /// </summary>
        [JsonProperty("rounding_rule")]
        public RoundingRule RoundingRule { get; set; }

        /// <summary>
        /// The C# name AppSettings maps to the key "settings" and holds ContextAppSettings, not the
        /// config AppSettings class.
        /// </summary>
        [JsonProperty("settings")]
        public ContextAppSettings AppSettings { get; set; }
    }

    public class ContextAppSettings
    {
        /// <summary>
        /// Nullable. When it is unset, Newtonsoft's default settings write null rather than
        /// omitting the key.
        /// </summary>
        [JsonProperty("sessio_expiration_time_minutes")]
        public int? SessionExpirationTimeMinutes { get; set; }
    }

    public class ModifierItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Modifier quantities are whole numbers, while ProductItem.Quantity is decimal and can
        /// carry fractions such as 0.5.
        /// </summary>
        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("cost")]
        public decimal Cost { get; set; }
    }

    public class Order
    {
        [JsonProperty("orderItems")]
        public List<OrderItem> OrderItems { get; set; }

        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum member's name as a string, so the JSON carries a
        /// name instead of a numeric value.
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderStatus Status { get; set; }

        [JsonProperty("loyaltyEnabled")]
        public bool LoyaltyEnabled { get; set; }

        [JsonProperty("loyalty")]
        public LoyaltyData Loyalty { get; set; }

        [JsonProperty("client")]
        public Client Client { get; set; }

        [JsonProperty("discountAmount")]
        public decimal DiscountAmount { get; set; }
    }

    public class OrderItem
    {
        /// <summary>
        /// Has no converter, so Newtonsoft's default writes ItemType as its numeric enum value,
        /// unlike Order.Status.
        /// </summary>
        [JsonProperty("itemType")]
        public Enums.OrderItemType ItemType { get; set; }

        [JsonProperty("primary")]
        public ProductItem Primary { get; set; }

        [JsonProperty("secondary")]
        public ProductItem Secondary { get; set; }

        [JsonProperty("modifiers")]
        public List<ModifierItem> Modifiers { get; set; }
    }

    public class ProductItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("cost")]
        public decimal Cost { get; set; }

        [JsonProperty("modifiers")]
        public List<ModifierItem> Modifiers { get; set; }
    }

    public class Promotion
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>
        /// Starts as an empty list, so a promotion created in code serializes its tags as [] rather
        /// than null. Promotion is also used by UiConstants.Promotions in the config.
        /// </summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; } = new List<string>();
    }

    public class Recomendation
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("weight")]
        public string Weight { get; set; }

        [JsonProperty("weightType")]
        public string WeightType { get; set; }
    }
}
