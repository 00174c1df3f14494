/*
 * Tests the JSON context the plugin sends to the guest screen as the host shows screens, changes
 * orders and updates the payment screen; front.Show and front.WaitForContext drive the host and
 * wait for a matching message in front.Sent. ContextTests covers item lines, the client greeting,
 * short order numbers, discounts, bonus payments, delivery orders, closed orders, and the executor
 * that keeps only the latest pending call. LoyaltyTests covers the companion loyalty plugin:
 * Companion registers its GetLoyaltyData on the host, and UpdateContext calls the plugin's own
 * operation, so the two plugins talk through the host's external operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Plugin.App.Models.GuestScreen;
using Plugin.App.Services;
using Plugin.Sdk.Extensions.Operations;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Serilog.Core;
using Xunit;
using Client = Resto.Front.Api.Host.Client;
using ModifierItem = Resto.Front.Api.Host.ModifierItem;
using Order = Resto.Front.Api.Host.Order;
using ProductItem = Resto.Front.Api.Host.ProductItem;

namespace Plugin.Tests
{
    public class ContextTests
    {
        /// <summary>
        /// Amount keeps ProductItem's default of 1 unless a test changes it.
        /// </summary>
        private static ProductItem Product(string name, decimal price, params ModifierItem[] modifiers) =>
            new ProductItem { Product = new Product { Name = name }, Price = price, AssignedModifiers = modifiers };

        private static ModifierItem Modifier(string name, decimal price, bool deleted = false) =>
            new ModifierItem { Product = new Product { Name = name }, Price = price, Deleted = deleted };

        /// <summary>The companion loyalty plugin's GetLoyaltyData.</summary>
        internal static IDisposable Companion(Front front, Func<Guid, LoyaltyData> getLoyaltyData) =>
            front.Host.Operations.RegisterExternalOperation<Guid, LoyaltyData>("GuestScreenLoyalty", "GetLoyaltyData",
                request => getLoyaltyData(request.Item1), Logger.None);

        [Fact]
        public void Lines_leave_out_deleted_items_and_modifiers_and_the_client_is_greeted()
        {
            using var front = new Front();
            front.Start();
            var client = new Client { Name = "Анна", Surname = "Петрова", CardNumber = "7001",
                Phones = new[] { new Phone { Value = "+7000" }, new Phone { Value = "+7999", IsMain = true } } };
            front.Host.Operations.Clients[client.Id] = client;
            // The deleted Корица modifier must be dropped, leaving Сироп as the only modifier of
            // the line.
            var latte = Product("Латте", 200, Modifier("Сироп", 30), Modifier("Корица", 10, deleted: true));
            // With an amount of 2 and a price of 200, the line's cost is 400; the 30 of the
            // modifier does not enter the primary cost.
            latte.Amount = 2;
            var order = new Order
            {
                Number = 12,
                CustomerIds = new[] { client.Id },
                Items = new IOrderItem[]
                {
                    latte,
                    new ProductItem { Product = new Product { Name = "Удалено" }, Price = 1, Deleted = true },
                    new ServiceItem { Service = new Service { Name = "Доставка" }, Price = 50 },
                    new CompoundItem
                    {
                        PrimaryComponent = new CompoundItemComponent { Product = new Product { Name = "Маргарита" }, Price = 300, Modifiers = new[] { Modifier("Сыр", 40) } },
                        SecondaryComponent = new CompoundItemComponent { Product = new Product { Name = "Пепперони" }, Price = 350 },
                        CommonModifiers = new[] { Modifier("Борт", 60) }
                    }
                }
            };

            front.Show(order);
            var context = front.WaitForContext(c => (string)c.SelectToken("order.number") == "12");
            var items = (JArray)context["order"]["orderItems"];
            // The deleted product is skipped, so three lines remain: the product as type 0, the
            // service as type 1 and the compound item as type 2.
            Assert.Equal(new[] { 0, 1, 2 }, items.Select(i => (int)i["itemType"]));
            Assert.Equal(("Латте", 2m, 400m), ((string)items[0]["primary"]["name"], (decimal)items[0]["primary"]["quantity"], (decimal)items[0]["primary"]["cost"]));
            Assert.Equal(new[] { "Сироп" }, items[0]["modifiers"].Select(m => (string)m["name"]));
            // A service has no amount of its own and is shown with a quantity of 1.
            Assert.Equal(("Доставка", 1m), ((string)items[1]["primary"]["name"], (decimal)items[1]["primary"]["quantity"]));
            Assert.Equal(("Маргарита", "Сыр", "Пепперони", "Борт"), ((string)items[2]["primary"]["name"],
                (string)items[2]["primary"]["modifiers"][0]["name"], (string)items[2]["secondary"]["name"], (string)items[2]["modifiers"][0]["name"]));
            // The greeting joins name and surname, and the phone number is the one marked IsMain
            // (+7999), not the first in the list (+7000).
            Assert.Equal("Привет, Анна Петрова!", (string)context["greetingText"]);
            Assert.Equal(("Анна", "+7999", "7001"), ((string)context["order"]["client"]["name"],
                (string)context["order"]["client"]["phoneNumber"], (string)context["order"]["client"]["cardNumber"]));

            // With no customer on the order, the greeting has no name and the client is null.
            front.Show(new Order { Number = 13 });
            context = front.WaitForContext(c => (string)c.SelectToken("order.number") == "13");
            Assert.Equal("Привет!", (string)context["greetingText"]);
            Assert.Null(context["order"]["client"].ToObject<object>());
        }

        [Fact]
        public void Short_order_number_is_read_from_the_saved_config()
        {
            using var front = new Front(c => c.AppSettings.ShowShortOrderNumber = true);
            front.Start();
            // With ShowShortOrderNumber on, 1042 is shown as "42", while 5 stays "5".
            front.Show(new Order { Number = 1042 });
            front.WaitForContext(c => (string)c.SelectToken("order.number") == "42");
            front.Show(new Order { Number = 5 });
            front.WaitForContext(c => (string)c.SelectToken("order.number") == "5");
        }

        [Fact]
        public void Discounts_add_the_excepted_discount_except_on_the_pay_screen()
        {
            using var front = new Front(c => c.LoyaltySettings.LoyaltyEnabled = true);
            front.Start();
            using var companion = Companion(front, _ => new LoyaltyData { ExceptedDiscount = 15 });
            var order = new Order { Number = 20, AppliedDiscounts = new[] { new Discount { DiscountSum = 30 }, new Discount { DiscountSum = 10 } } };

            front.Show(order);
            // On the order screen the discount is 30 + 10 from the order plus 15 excepted by the
            // companion, which gives 55.
            front.WaitForContext(c => (decimal?)c.SelectToken("order.discountAmount") == 55);
            front.Show(order, pay: true);
            // On the pay screen only the applied discounts count: 30 + 10 = 40.
            front.WaitForContext(c => (string)c["currentIikoScreen"] == "OrderPayScreen" && (decimal)c["order"]["discountAmount"] == 40);
        }

        [Fact]
        public void IikoCard_bonus_payment_on_the_pay_screen_counts_as_points_spent()
        {
            using var front = new Front();
            front.Start();
            var order = new Order { Number = 30 };
            front.Show(order, pay: true);
            front.WaitForContext(c => (string)c.SelectToken("order.number") == "30");

            // Only the 90 paid with IikoCard51PaymentItemAdditionalData counts as points spent;
            // the plain 500 payment does not.
            front.Host.UpdatePaymentScreen(order.Id, new ViewManager(), new PaymentItem { Sum = 500 },
                new PaymentItem { Sum = 90, AdditionalData = new IikoCard51PaymentItemAdditionalData() });
            front.WaitForContext(c => (decimal)c["order"]["loyalty"]["orderPointsSpent"] == 90);
            // A later update without a bonus payment brings the points spent back to 0.
            front.Host.UpdatePaymentScreen(order.Id, new ViewManager(), new PaymentItem { Sum = 590 });
            front.WaitForContext(c => (decimal)c["order"]["loyalty"]["orderPointsSpent"] == 0);
        }

        [Fact]
        public void Delivery_orders_are_left_out()
        {
            using var front = new Front();
            front.Start();
            front.Show(new Order { Number = 40 });
            front.WaitForContext(c => (string)c.SelectToken("order.number") == "40");

            front.Show(new DeliveryOrder { Number = 41 });
            // A delivery order gives a null order with orderOpened false, and after a pause its
            // number must never have been sent.
            front.WaitForContext(c => c["order"].Type == JTokenType.Null && !(bool)c["orderOpened"]);
            Thread.Sleep(500);
            Assert.DoesNotContain(front.Sent, c => (string)c.SelectToken("order.number") == "41");
        }

        [Fact]
        public void A_closed_order_stays_until_the_screen_changes_and_then_for_its_paid_display()
        {
            using var front = new Front();
            front.Start();
            var order = new Order { Number = 50 };
            front.Show(order, pay: true);
            front.WaitForContext(c => (string)c.SelectToken("order.number") == "50");
            // The order's changes are followed once the screen change is through.
            Assert.True(Front.WaitFor(() => front.Log.Contains("ScreenChanged \"OrderPayScreen\" завершен")));

            order.Status = OrderStatus.Closed;
            front.Host.ChangeOrder(order);
            front.WaitForContext(c => (string)c.SelectToken("order.status") == "Closed");
            // A second after the change the last context still shows the closed order, so it is
            // not cleared on its own.
            Thread.Sleep(1000);
            Assert.Equal("Closed", (string)front.Sent.Last()["order"]["status"]);

            front.Host.ShowScreen(new LockScreen());
            // Three seconds after the lock screen the closed order is still shown; it must be gone
            // within the next 15 seconds.
            Thread.Sleep(3000);
            Assert.Equal("Closed", (string)front.Sent.Last()["order"]["status"]);
            front.WaitForContext(c => c["order"].Type == JTokenType.Null && (string)c["currentIikoScreen"] == "LockScreen", 15);
        }

        [Fact]
        public void Executor_runs_the_current_call_then_only_the_latest_pending_one()
        {
            var executor = new SyncLastCallExecutor(Logger.None, "test");
            var ran = new List<int>();
            var release = new ManualResetEventSlim();
            // The first call blocks until release is set, so calls 2 to 4 arrive while it is still
            // running.
            executor.Execute(() => { release.Wait(); lock (ran) ran.Add(1); }, "1");
            for (var i = 2; i <= 4; i++)
            {
                // The for loop's variable is shared across iterations, so without this copy every
                // closure would read its final value, 5.
                var call = i;
                executor.Execute(() => { lock (ran) ran.Add(call); }, call.ToString());
            }
            release.Set();
            Assert.True(Front.WaitFor(() => ran.Count == 2));
            Thread.Sleep(200);
            // The pause after two runs confirms that no third call follows: calls 2 and 3 were
            // replaced by 4.
            Assert.Equal(new[] { 1, 4 }, ran);
        }
    }

    public class LoyaltyTests
    {
        [Fact]
        public void Enabled_asks_the_companion_applies_the_ui_constants_and_takes_its_context_updates()
        {
            using var front = new Front(c =>
            {
                c.LoyaltySettings.LoyaltyEnabled = true;
                c.UiConstants.AnonymousGreetingText = "Сканируйте QR";
                c.UiConstants.Promotions.Add(new Promotion { Name = "Кофе дня" });
            });
            front.Start();
            var ignored = new Product { Name = "Пакет" };
            var asked = new List<Guid>();
            // The companion answers 120 total points and marks the Пакет product as ignored, and
            // records each order id it is asked about.
            using var companion = ContextTests.Companion(front,
                orderId => { asked.Add(orderId); return new LoyaltyData { ClientPointsTotal = 120, IgnoredProductsIds = new List<Guid> { ignored.Id } }; });
            var order = new Order
            {
                Number = 60,
                AppliedDiscounts = new[] { new Discount { DiscountSum = 20 } },
                Items = new IOrderItem[] { new ProductItem { Product = new Product { Name = "Чай" }, Price = 100 }, new ProductItem { Product = ignored, Price = 5 } }
            };

            front.Show(order);
            var context = front.WaitForContext(c => (string)c.SelectToken("order.number") == "60");
            Assert.Contains(order.Id, asked);
            var loyalty = context["order"]["loyalty"];
            Assert.Equal((120, "Сканируйте QR", "Кофе дня"), ((int)loyalty["clientPointsTotal"], (string)loyalty["anonymousGreetingText"], (string)loyalty["promotions"][0]["name"]));
            // The ignored product is left out of the lines, so only Чай remains.
            Assert.Equal(new[] { "Чай" }, context["order"]["orderItems"].Select(i => (string)i["primary"]["name"]));
            // UpdateContext is only sent once the screen change has completed, because the update
            // is applied to the current order.
            Assert.True(Front.WaitFor(() => front.Log.Contains("ScreenChanged \"OrderEditScreen\" завершен")));

            // The update must be answered "OK", and the anonymous greeting from the UI constants
            // survives it.
            Assert.Equal("OK", UpdateContext(front, new LoyaltyData { ClientPointsAvailable = 77, ExceptedDiscount = 10 }));
            context = front.WaitForContext(c => (int)c["order"]["loyalty"]["clientPointsAvailable"] == 77);
            // Its excepted discount of 10 is added to the order's 20, which gives 30.
            Assert.Equal(("Сканируйте QR", 30m), ((string)context["order"]["loyalty"]["anonymousGreetingText"], (decimal)context["order"]["discountAmount"]));
        }

        [Fact]
        public void Disabled_holds_only_the_configured_promotions_and_ignores_context_updates()
        {
            using var front = new Front(c => c.UiConstants.Promotions.Add(new Promotion { Name = "Кофе дня" }));
            front.Start();
            var asked = 0;
            using var companion = ContextTests.Companion(front, _ => { asked++; return new LoyaltyData { ClientPointsTotal = 120 }; });

            front.Show(new Order { Number = 70 });
            var context = front.WaitForContext(c => (string)c.SelectToken("order.number") == "70");
            // With loyalty off, the companion is never asked, and the points stay at 0 although it
            // would answer 120.
            Assert.Equal(0, asked);
            Assert.Equal(new[] { "Кофе дня" }, context["order"]["loyalty"]["promotions"].Select(p => (string)p["name"]));
            Assert.Equal(0, (int)context["order"]["loyalty"]["clientPointsTotal"]);

            UpdateContext(front, new LoyaltyData { ClientPointsAvailable = 77 });
            Thread.Sleep(500);
            // The update is still accepted by the call, but nothing carrying its 77 points is ever
            // sent.
            Assert.DoesNotContain(front.Sent, c => (int?)c.SelectToken("order.loyalty.clientPointsAvailable") == 77);
        }

        [Fact]
        public void A_missing_companion_is_logged_and_the_context_still_sent()
        {
            using var front = new Front(c => c.LoyaltySettings.LoyaltyEnabled = true);
            front.Start();
            front.Show(new Order { Number = 80 });
            front.WaitForContext(c => (string)c.SelectToken("order.number") == "80");
            // The host's error names the missing operation's key, which ends up in the log while
            // the context is sent anyway.
            Assert.Contains("GuestScreenLoyalty/GetLoyaltyData", front.Log);
        }

        /// <summary>
        /// The call goes through the host to module 21016318 and reaches the operation the plugin
        /// registered under its own module id.
        /// </summary>
        private static object UpdateContext(Front front, LoyaltyData data) =>
            front.Host.Operations.CallExternalOperation<LoyaltyData, object>(21016318, "GuestScreenLoyalty", "UpdateContext", data, Logger.None);
    }
}
