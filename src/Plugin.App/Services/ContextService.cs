/*
 * Builds and maintains one GuestScreenContext snapshot of the order on screen, and pushes it to
 * observers whenever its serialized form changes. Screen-change notifications pick which order is
 * tracked and open a per-order subscription. That subscription's order and loyalty events rebuild
 * the order part of the context through ChangeContext and ChangeLoyaltyContext. Payment-screen
 * updates are throttled and refresh loyalty and bonus-payment data. Every change ends in
 * NotifyChanged, which compares JSON against the last published snapshot. SendContext separately
 * posts the current context to a terminal as a task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.GuestScreen;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public class ContextService : IDisposable, IContextService
    {
        /// <summary>
        /// Quiet period for payment-screen updates: a burst of updates closer together than one
        /// second produces a single call to OnPaymentScreenChanged, with the last tuple, one second
        /// after the burst ends.
        /// </summary>
        private readonly TimeSpan _paymentChangedThrottleValue = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// Quiet period for changes of the tracked order, applied before they are merged with
        /// loyalty changes, so rapid edits collapse into one ChangeContext call.
        /// </summary>
        private readonly TimeSpan _orderChangedThrottleValue = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Internal relay: the notification stream is re-raised through this event so
        /// Observable.FromEvent can wrap it and apply Throttle in the constructor.
        /// </summary>
        private event Action<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdatedEvent;

        /// <summary>
        /// Upper bound for how long WaitOrderClosing polls for the order to close after leaving the
        /// pay screen.
        /// </summary>
        private const int OrderClosingWaitingTimeSec = 5;


        /// <summary>
        /// Subscription to events of the order currently on screen; null while no order is tracked.
        /// TryClearOrderSubscription disposes it and resets it to null.
        /// </summary>
        private IDisposable _orderSubscription;

        private readonly Guid _terminalId;

        private readonly CompositeDisposable _subscription = new CompositeDisposable();


        /// <summary>
        /// Wraps the screen-change handling; the second argument is a label passed alongside each
        /// call.
        /// </summary>
        private readonly SyncLastCallExecutor _screenChangeExecutor;

        /// <summary>
        /// Every mutation of GuestScreenContext.Order from event handlers goes through this
        /// executor.
        /// </summary>
        private readonly SyncLastCallExecutor _changeContextExecutor;

        /// <summary>
        /// Last screen handed to OnScreenChanged; ChangeContext reads its type name into
        /// CurrentIikoScreen.
        /// </summary>
        private IScreen _currentScreen;

        /// <summary>
        /// JSON of the last context pushed to observers; NotifyChanged compares against it to
        /// suppress identical emissions.
        /// </summary>
        private string _lastContextJson;

        /// <summary>
        /// A plain Subject keeps no value, so observers only get changes made after they subscribe;
        /// the current state is available through GuestScreenContext.
        /// </summary>
        public IObservable<GuestScreenContext> ContextChanged => _contextChanged.AsObservable();
        private readonly ISubject<GuestScreenContext> _contextChanged = new Subject<GuestScreenContext>();


        private readonly Sdk.Services.RemoteConfigurationService<GuestScreenConfig> _configurationService;

        private readonly ITerminalService _terminalService;

        private readonly INotificationService _notificationService;

        private readonly IOperationService _operationService;

        private readonly ILoyaltyService _loyaltyService;

        private readonly ILogger _logger;


        /// <summary>
        /// The single mutable context object; changes update it in place or replace its Order, and
        /// it is the same instance that ContextChanged emits.
        /// </summary>
        public GuestScreenContext GuestScreenContext { get; private set; }

        public ContextService(Sdk.Services.RemoteConfigurationService<GuestScreenConfig> configurationService,
            ITerminalService terminalService,
            INotificationService notificationService,
            IDeviceService deviceService,
            IOperationService operationService,
            ILoyaltyService loyaltyService,
            ILogger logger)
        {
            _terminalService = terminalService;
            _configurationService = configurationService;
            _notificationService = notificationService;
            _operationService = operationService;
            _loyaltyService = loyaltyService;
            _logger = logger;

            // The two executors are separate, so screen handling (which can block in
            // WaitOrderClosing) and context changes are wrapped independently.
            _screenChangeExecutor = new SyncLastCallExecutor(_logger, "OnScreenChanged");
            _changeContextExecutor = new SyncLastCallExecutor(_logger, "ChangeContext");

            // Forwards each payment-screen notification into the private event, where the
            // throttled pipeline below picks it up.
            _subscription.Add(_notificationService.PaymentScreenUpdated
                .Subscribe(tuple => PaymentScreenUpdatedEvent?.Invoke(tuple)));
            _subscription.Add(Observable
                .FromEvent<(IPaymentScreenUpdatedContext context, IViewManager viewManager)>(
                    h => PaymentScreenUpdatedEvent += h,
                    h => PaymentScreenUpdatedEvent -= h)
                .Throttle(_paymentChangedThrottleValue)
                .Subscribe(OnPaymentScreenChanged));
            // Screen changes are moved onto the thread pool, so the notifying thread does not wait
            // while OnScreenChanged runs, including WaitOrderClosing sleeps of up to about 15
            // seconds.
            _subscription.Add(_notificationService.ScreenChanged
                .ObserveOn(ThreadPoolScheduler.Instance)
                .Subscribe(OnScreenChanged));

            _terminalId = deviceService.TryGetDeviceGuid();
            // The context has to exist before SetUiConstants and InitializeOrder, which write into
            // it. The rounding rule comes from the host restaurant once here and is not refreshed
            // later.
            GuestScreenContext = new GuestScreenContext()
            {
	            AppSettings = new ContextAppSettings()
	            {
		            SessionExpirationTimeMinutes =
			            _configurationService.Get().AppSettings.SessionExpirationTimeMinutes
	            },
               TerminalId = _terminalId,
               RoundingRule = _operationService.GetHostRestaurant().IsRoundingDownOrderSum
	               ? RoundingRule.RoundDown
	               : RoundingRule.None
            };

            SetUiConstants();
            InitializeOrder();
            // The first NotifyChanged always emits, because _lastContextJson is still null and
            // cannot equal the serialized context.
            NotifyChanged();
            _lastContextJson = JsonConvert.SerializeObject(GuestScreenContext);
        }
        
        /// <summary>
        /// Runs after the one-second throttle. It only refreshes loyalty and bonus data when the
        /// payment screen belongs to the order already in the context; updates for any other order
        /// are ignored.
        /// </summary>
        private void OnPaymentScreenChanged((IPaymentScreenUpdatedContext context, IViewManager viewManager) tuple)
        {
            _logger.Debug(
                "Сработало событие изменения экрана оплаты. Заказ из контекста: {Num}:{Id}",
                GuestScreenContext?.Order?.Number, tuple.context.OrderId);
            // The payments and the order id are read before Task.Run, so the background work uses
            // this notification's values rather than reading the tuple later.
            var payments = tuple.context.Payments.ToList();
			var orderId = tuple.context.OrderId;
            Task.Run(() =>
            {
	            if (GuestScreenContext?.Order?.Id == orderId)
	            {
		            _changeContextExecutor.Execute(() =>
		            {
			            // Loyalty is fetched again for the order, then SetIikoCardBonuses overlays
			            // the bonus-payment sum taken from the snapshot of payments.
			            GuestScreenContext.Order.Loyalty = _loyaltyService.GetLoyaltyContext(orderId);
			            SetIikoCardBonuses(payments);
			            NotifyChanged();
		            }, $"Изменение экрана оплаты, заказ в контексте: {GuestScreenContext?.Order?.Number}:{GuestScreenContext?.Order?.Id}");
	            }
            });
        }

        /// <summary>
        /// Fire-and-forget: returns immediately. The context object is read when the task runs, and
        /// any failure while creating the terminal task is only logged.
        /// </summary>
        public void SendContext(Guid terminalId, string componentKey)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _terminalService.CreateTaskAsync(
                        terminalId,
                        componentKey,
                        "gs_update_context",
                        GuestScreenContext);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Ошибка отправки контекста");
                }
            });
        }

        /// <summary>
        /// Decides which order the context tracks. Leaving the pay screen may first block in
        /// WaitOrderClosing. A screen without an order, a null order or a delivery order clears
        /// tracking. Any other order screen starts a fresh subscription to that order.
        /// </summary>
        private void OnScreenChanged(IScreen screen)
        {
            var currentScreenType = screen.GetType().Name;
            _logger.Debug("Current Screen: {0}", currentScreenType);

            _screenChangeExecutor.Execute(() =>
            {
                var sw = Stopwatch.StartNew();
                _logger.Information("ScreenChanged {screenName} начал выполнение", currentScreenType);
                // nameof(IOrderPayScreen).Substring(1) drops the leading I, giving
                // "OrderPayScreen", which is compared with the stored concrete type name. The wait
                // happens only when the previous screen was the pay screen and the new screen does
                // not show the same order. Example: pay screen for order A, then a screen for
                // order B or a screen without an order, leads to waiting; pay screen for A, then
                // an order screen for A, does not.
                if (GuestScreenContext.CurrentIikoScreen == nameof(IOrderPayScreen).Substring(1)
                    && !(screen is IScreenWithOrder screenWithOrder
                         && screenWithOrder.Order?.Id == GuestScreenContext.Order?.Id))
                    WaitOrderClosing();
                
                // The new screen is stored only after the wait, so ChangeContext calls made while
                // waiting still report the pay screen.
                _currentScreen = screen;
                GuestScreenContext.CurrentIikoScreen = _currentScreen.GetType().Name;
                // A screen with an order slot but no order is treated like leaving the order: the
                // subscription is dropped and the context order is set to null.
                if (screen is IScreenWithOrder p && p.Order == null)
                {
	                _logger.WithoutSentry().Error(
	                    "Заказ на экране {Screen} был Null, имеющиеся подписки на заказ будут сброшены.", currentScreenType);
                    TryClearOrderSubscription();
                }
                else if (screen is IScreenWithOrder scrWithOrder)
                {
                    // Delivery orders are not shown. The early return also skips the timing log at
                    // the end.
                    if (scrWithOrder.Order is IDeliveryOrder)
                    {
                        TryClearOrderSubscription();
                        return;
                    }

                    // Drops the previous order's subscription without clearing the context. After
                    // this call _orderSubscription is null, so the block below runs for every
                    // non-delivery order screen and re-subscribes.
                    TryClearOrderSubscription(false);

                    if (_orderSubscription == null)
                    {
                        // InitializeOrder only fills Order if it is null; ChangeContext then
                        // replaces it with a fully built Order for this order.
                        InitializeOrder();
                        _logger.Information("Начата работа с заказом {Num}:{Id}", scrWithOrder.Order.Number,
                            scrWithOrder.Order.Id);
                        ChangeContext(_operationService.TryGetOrderById(scrWithOrder.Order.Id));

                        // Order events are filtered to this order's Id and throttled by 250 ms.
                        // Loyalty events are merged in without filtering or throttling. Both are
                        // cast to object so the two streams can be merged, and the handler
                        // dispatches by runtime type.
                        _orderSubscription = _notificationService.OrderChanged
                            .Select(args => (object)args.Entity)
                            .Where(o => ((IOrder)o).Id.Equals(scrWithOrder.Order.Id))
                            .Throttle(_orderChangedThrottleValue)
                            .Merge(_loyaltyService.LoyaltyChanged.Select(data => (object)data))
                            .Subscribe(evt =>
                            {
                                if (evt is IOrder order)
                                {
                                    _logger.Debug("Сработало событие изменения заказа {Num}:{Id}",
                                        order?.Number, order?.Id);
                                    ChangeContext(order);
                                }
                                else if (evt is LoyaltyData loyalty)
                                {
                                    _logger.Debug("Сработало событие изменения лояльности");
                                    ChangeLoyaltyContext(loyalty);
                                }
                            });
                    }
                }
                else
                {
                    _logger.Information("Экран сменился на экран без заказа, имеющиеся подписки на заказ будут сброшены.");
                    TryClearOrderSubscription();
                }
                _logger.Information("ScreenChanged {screenName} завершен, время работы - {Sw} ms", currentScreenType, (long)sw.Elapsed.TotalMilliseconds);
            }, "Изменение экрана на " + currentScreenType + (screen is IScreenWithOrder scr ? $" -> {scr.Order?.Number}:{scr.Order?.Id}" : string.Empty));
        }
        /// <summary>
        /// Polls every 500 ms for up to 5 seconds, about ten checks, for the context's order to
        /// close. A closed status can arrive either in the context itself (set by ChangeContext
        /// from an order event) or from a direct lookup by Id. Once closed, the thread sleeps 10
        /// seconds so the closed order stays on the guest screen before the next screen is
        /// processed. It returns early if the context order becomes null. If the time runs out, it
        /// returns without a pause.
        /// </summary>
        private void WaitOrderClosing()
        {
            _logger.Information("OnScreenChanged заблокирован, ожидание оплаты заказа {Sec} сек.", OrderClosingWaitingTimeSec);
            var waitingUntil = DateTime.UtcNow.AddSeconds(OrderClosingWaitingTimeSec);
            while (DateTime.UtcNow < waitingUntil)
            {
                Thread.Sleep(500);
                if (GuestScreenContext?.Order == null)
                {
	                _logger.WithoutSentry().Warning("Заказ из контекста стал null, блокировка сброшена");
                    return;
                }

                if (GuestScreenContext.Order.Status == OrderStatus.Closed)
                {
                    _logger.Information(
                        "Заказ {Num} закрылся, поток смены экрана заблокирован на 10с для отображения успешной оплаты",
                        GuestScreenContext.Order.Number, GuestScreenContext.Order.Id);
                    Thread.Sleep(10000);
                    _logger.Information("Поток смены экрана разблокирован");
                    return;
                }

                // An empty Id cannot be looked up, so only the context's own status is checked on
                // that pass.
                if (GuestScreenContext.Order.Id != Guid.Empty)
                {
                    var o = _operationService.TryGetOrderById(GuestScreenContext.Order.Id);
                    _logger.Debug("Статус заказа {Num}:{Id}: {Status}",
                        o?.Number, o?.Id, o?.Status);
                    if (o != null && o.Status == OrderStatus.Closed)
                    {
                        // With a closed order, ChangeContext only copies the Closed status into
                        // the context and notifies observers, leaving items and totals as they
                        // were.
                        ChangeContext(o);
                        _logger.Information(
                            "Заказ {Num}:{Id} закрылся (отследили через запрос заказа по Id), поток смены экрана заблокирован на 10с для отображения успешной оплаты",
                            GuestScreenContext.Order.Number, GuestScreenContext.Order.Id);
                        Thread.Sleep(10000);
                        _logger.Information("Поток смены экрана разблокирован");
                        return;
                    }
                }
            }

            _logger.Information("Заказ не был закрыт за {Sec} сек. Отображение окна 'Заказ оплачен' будет пропущено",
                OrderClosingWaitingTimeSec);
        }
        /// <summary>
        /// Applies loyalty data pushed by the loyalty service to the current context order. It is
        /// ignored when no order is tracked. DiscountAmount is recomputed from the live order as
        /// applied discounts plus the expected loyalty discount, for example 150 applied plus 50
        /// expected gives 200.
        /// </summary>
        private void ChangeLoyaltyContext(LoyaltyData loyalty)
        {
            _changeContextExecutor.Execute(() =>
            {
                var sw = Stopwatch.StartNew();
                _logger.Information("Начал выполнение метод изменения контекста лояльности для заказа {Num}:{Id}",
                    GuestScreenContext?.Order?.Number, GuestScreenContext?.Order?.Id);
                if (GuestScreenContext?.Order == null) return;
                GuestScreenContext.Order.Loyalty = loyalty;
                if (GuestScreenContext?.Order?.Id != null)
                {
                    var order = _operationService.TryGetOrderById(GuestScreenContext.Order.Id);
                    if (order != null)
                    {
                        // This replaces rather than adds to the previous DiscountAmount, so
                        // repeated loyalty events do not accumulate the expected discount.
                        GuestScreenContext.Order.DiscountAmount = GetDiscountAmount(order) + loyalty.ExceptedDiscount;
                        SetIikoCardBonuses(order?.Payments);
                    }
                }

                NotifyChanged();
                _logger.Information("Метод изменения лояльности завершен, время работы - {Sw} ms", sw.Elapsed.TotalMilliseconds);
            }, $"Изменение контекста лояльности, заказ в контексте: {GuestScreenContext?.Order?.Number}:{GuestScreenContext?.Order?.Id}");
        }

        /// <summary>
        /// With clearContext true, the context order is reset through ChangeContext(null) before
        /// unsubscribing. With false, only the subscription is dropped. Exceptions are logged and
        /// swallowed, so screen handling continues.
        /// </summary>
        private void TryClearOrderSubscription(bool clearContext = true)
        {
            try
            {
                if (_orderSubscription != null)
                {
                    _logger.Information("Закончена работа с заказом, произошла отписка от контекста заказа");
                    if (clearContext)
                        ChangeContext(null);
                    _orderSubscription?.Dispose();
                    _orderSubscription = null;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Произошла ошибка: {ErMsg}", e.Message);
            }
        }

        /// <summary>
        /// Without a client name the greeting is the configured text plus "!"; with one it becomes
        /// "text, name!". Missing UI constants leave the greeting and images unchanged.
        /// </summary>
        private void SetUiConstants(string clientName = null)
        {
            var uiConstants = _configurationService.Get()?.UiConstants;
            if (uiConstants == null)
            {
	            _logger.WithoutSentry().Error("Константы UI были null, ошибка конфигурации");
                return;
            }
            GuestScreenContext.GreetingText = string.IsNullOrWhiteSpace(clientName) 
                ? $"{uiConstants.GreetingText}!" 
                : $"{uiConstants.GreetingText}, {clientName}!";
            GuestScreenContext.GreetingPromoImages = uiConstants.GreetingPromoImages;
            GuestScreenContext.GreetingLogoImage = uiConstants.GreetingLogoImage;
        }

        /// <summary>
        /// Rebuilds the order part of the context. A closed order only updates Status, so the last
        /// shown contents remain on screen. Null clears the order and reloads app settings from
        /// configuration. Any other order builds a new Order. Any exception is logged and the
        /// context keeps whatever was set before it.
        /// </summary>
        private void ChangeContext(IOrder order)
        {
            _changeContextExecutor.Execute(() =>
            {
                var sw = Stopwatch.StartNew();
                _logger.Information("Начал выполнение метод изменения контекста для заказа {Num}:{Id}", order?.Number, order?.Id);
                try
                {
                    GuestScreenContext.CurrentIikoScreen = _currentScreen.GetType().Name;
                    // Resets the greeting to the version without a client name; GetClientInfo
                    // below puts the client's name back when the order has a client.
                    SetUiConstants();
                    if (order != null && order.Status == OrderStatus.Closed)
                    {
                        GuestScreenContext.Order.Status = order.Status;
                        NotifyChanged();
                        return;
                    }

                    if (order == null)
                    {
                        GuestScreenContext.AppSettings = new ContextAppSettings()
                        {
							SessionExpirationTimeMinutes = _configurationService.Get().AppSettings.SessionExpirationTimeMinutes
                        };
                        GuestScreenContext.OrderOpened = false;
                        GuestScreenContext.Order = null;
                    }
                    else
                    {
                        GuestScreenContext.OrderOpened = true;
                        // Loyalty is set first because GetItemsFromOrder reads
                        // Order.Loyalty.IgnoredProductsIds to drop ignored products.
                        GuestScreenContext.Order = new Order()
                        {
                            Loyalty = _loyaltyService.GetLoyaltyContext(order.Id),
                        };

                        _logger.Information("Сбор лояльности для конекста заказа {Num}:{Id} завершен, время работы - {Sw} ms", 
                            order?.Number, order?.Id, sw.Elapsed.TotalMilliseconds);
                        
                        GuestScreenContext.Order.Id = order.Id;
                        GuestScreenContext.Order.Number = GetOrderNumber(order);
                        GuestScreenContext.Order.Status = order.Status;
                        GuestScreenContext.Order.OrderItems = GetItemsFromOrder(order);
                        GuestScreenContext.Order.DiscountAmount = GetDiscountAmount(order);
                        GuestScreenContext.Order.Client = GetClientInfo(order);

                        // The expected loyalty discount is added to DiscountAmount everywhere
                        // except the pay screen. Example: 100 applied and 30 expected gives 130 on
                        // an order screen and 100 on the pay screen.
                        if (GuestScreenContext.CurrentIikoScreen != nameof(IOrderPayScreen).Substring(1)
                            && (GuestScreenContext.Order?.Loyalty?.ExceptedDiscount ?? 0) != 0)
                        {
                            GuestScreenContext.Order.DiscountAmount += GuestScreenContext.Order.Loyalty.ExceptedDiscount;
                        }
						
                        SetIikoCardBonuses(order?.Payments);
                    }

                    NotifyChanged();
                    _logger.Information("Сбор контекста для заказа {Num}:{Id} завершен, время работы - {Sw} ms", 
                        order?.Number, order?.Id, sw.Elapsed.TotalMilliseconds);
                }
                catch (Exception e)
                {
                    _logger.WithoutSentry().Error(e, "При получении контекста для заказа {Num}:{Id} произошла ошибка: {ErMsg}", 
                        order?.Number, order?.Id, e.Message);
                }
            }, $"Изменение контекста заказа {order?.Number}:{order?.Id}");
        }

        /// <summary>
        /// With ShowShortOrderNumber on, only the last two digits are kept: 1234 becomes "34",
        /// while 7 stays "7".
        /// </summary>
        private string GetOrderNumber(IOrder order)
        {
            if (order == null) return null;
            if (_configurationService.Get().AppSettings.ShowShortOrderNumber)
            {
                var res = order.Number.ToString();
                return res.Length < 2 ? res : res.Substring(res.Length - 2, 2);
            }

            return order.Number.ToString();
        }

        /// <summary>
        /// Stores the sum of the first payment whose AdditionalData is
        /// IikoCard51PaymentItemAdditionalData, creating loyalty data if needed. Without such a
        /// payment, an existing value is reset to 0. It expects GuestScreenContext.Order to be
        /// non-null.
        /// </summary>
        private void SetIikoCardBonuses(IReadOnlyList<IPaymentItem> payments)
        {
            var iikoCardBonusPayment = 
	            
	            payments?.FirstOrDefault(x => x.AdditionalData is IikoCard51PaymentItemAdditionalData);

            if (iikoCardBonusPayment != null)
            {
	            GuestScreenContext.Order.Loyalty ??= new LoyaltyData();
                GuestScreenContext.Order.Loyalty.IikoCardBonusPayment = iikoCardBonusPayment.Sum;
            }
            else
            {
	            if (GuestScreenContext.Order.Loyalty != null)
	            {
		            GuestScreenContext.Order.Loyalty.IikoCardBonusPayment = 0;
	            }
            }
        }

        /// <summary>
        /// Gives the context a placeholder order with an empty client and empty loyalty data only
        /// when none exists; an existing order is left untouched.
        /// </summary>
        private void InitializeOrder()
        {
	        GuestScreenContext.Order ??= new Order
	        {
		        Client = new Client(),
		        Loyalty = new LoyaltyData()
	        };
        }
        /// <summary>
        /// Sums DiscountSum over the applied discounts; null discounts give 0.
        /// </summary>
        private decimal GetDiscountAmount(IOrder order)
        {
            return order.AppliedDiscounts?.Sum(x => x.DiscountSum) ?? 0m;
        }

        /// <summary>
        /// Publishes only when the JSON differs from the last published snapshot, so identical
        /// rebuilds are silent. force publishes even when nothing changed, and the snapshot is
        /// updated whenever something is published.
        /// </summary>
        public void NotifyChanged(bool force = false)
        {
            var context = JsonConvert.SerializeObject(GuestScreenContext);
            if (context != _lastContextJson || force)
            {
                _contextChanged.OnNext(GuestScreenContext);
                _lastContextJson = context;
            }
        }

        /// <summary>
        /// Besides building the client for the context, this sets the greeting to include "Name
        /// Surname". The phone is the one flagged as main, or null.
        /// </summary>
        private Client GetClientInfo(IOrder order)
        {
            var iikoClient = GetClient(order);
            if (iikoClient == null) return null;

            SetUiConstants(iikoClient.Name + " " + iikoClient.Surname);

            return new Client
            {
                Name = iikoClient.Name,
                Surname = iikoClient.Surname,
                CardNumber = iikoClient.CardNumber,
                PhoneNumber = iikoClient.Phones?.FirstOrDefault(x => x.IsMain)?.Value
            };
        }

        /// <summary>
        /// Uses only the first customer id. A missing id, which is the default Guid, gives no
        /// client.
        /// </summary>
        private IClient GetClient(IOrder order)
        {
            var customerId = order.CustomerIds.FirstOrDefault();
            if (customerId == default)
                return null;

            return _operationService.TryGetClientById(customerId);
        }

        /// <summary>
        /// Turns non-deleted order items into display items. Products listed in the loyalty's
        /// ignored ids are dropped, services and compound halves count as quantity 1, and unknown
        /// item types are dropped. An item that throws is logged and dropped instead of failing the
        /// whole list. If order.Items is null, the whole chain yields null rather than an empty
        /// list.
        /// </summary>
        private List<OrderItem> GetItemsFromOrder(IOrder order)
        {
            return order.Items?.Where(item => !item.Deleted)
                .Select(item =>
                {
                    try
                    {
                        if (item is IOrderProductItem productItem)
                        {
                            if (GuestScreenContext?.Order?.Loyalty?.IgnoredProductsIds?.Contains(productItem.Product.Id) == true)
                                return null;
                            return new OrderItem
                            {
                                ItemType = OrderItemType.Product,
                                Primary = new ProductItem
                                {
                                    Name = productItem.Product.Name,
                                    Price = productItem.Price,
                                    Cost = productItem.Cost,
                                    Quantity = productItem.Amount
                                },
                                Modifiers = GetModifiers(productItem.AssignedModifiers)
                            };
                        }
                        else if (item is IOrderServiceItem serviceItem)
                        {
                            return new OrderItem
                            {
                                ItemType = OrderItemType.Service,
                                Primary = new ProductItem
                                {
                                    Name = serviceItem.Service.Name,
                                    Price = serviceItem.Price,
                                    Cost = serviceItem.Cost,
                                    Quantity = 1.0m
                                }
                            };
                        }
                        else if (item is IOrderCompoundItem compoundItem)
                        {
                            return new OrderItem
                            {
                                ItemType = OrderItemType.Compound,
                                Primary = new ProductItem
                                {
                                    Name = compoundItem.PrimaryComponent?.Product?.Name,
                                    Price = compoundItem.PrimaryComponent?.Price ?? 0,
                                    Quantity = 1.0m,
                                    Cost = compoundItem.PrimaryComponent?.Cost ?? 0,
                                    Modifiers = GetModifiers(compoundItem.PrimaryComponent?.Modifiers)
                                },
                                Secondary = new ProductItem
                                {
                                    Name = compoundItem.SecondaryComponent?.Product?.Name,
                                    Price = compoundItem.SecondaryComponent?.Price ?? 0,
                                    Quantity = 1.0m,
                                    Cost = compoundItem.SecondaryComponent?.Cost ?? 0,
                                    Modifiers = GetModifiers(compoundItem.SecondaryComponent?.Modifiers)
                                },
                                Modifiers = GetModifiers(compoundItem.CommonModifiers)
                            };
                        }
                        else
                        {
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Ошибка при обработке позиции {@Item}. Сообщение ошибки: {ErMsg}", item, e.Message);
                        return null;
                    }
                }).Where(x => x != null).ToList();
        }

        /// <summary>
        /// Null and empty inputs both give null rather than an empty list. Deleted modifiers are
        /// skipped, and Amount is truncated to an int, so 1.5 becomes 1.
        /// </summary>
        private List<ModifierItem> GetModifiers(IReadOnlyList<IOrderModifierItem> modifiers)
        {
            if (modifiers == null)
                return null;

            if (modifiers != null && modifiers.Count < 1)
                return null;

            return modifiers.Where(x => !x.Deleted).Select(x =>
                new ModifierItem
                {
                    Name = x.Product?.Name,
                    Price = x.Price,
                    Cost = x.Cost,
                    Quantity = (int)x.Amount
                }
            ).ToList();
        }

        /// <summary>
        /// Ends the notification subscriptions and the current order subscription; ContextChanged
        /// observers get no completion signal.
        /// </summary>
        public void Dispose()
        {
            _subscription?.Dispose();
            _orderSubscription?.Dispose();
        }
    }
}
