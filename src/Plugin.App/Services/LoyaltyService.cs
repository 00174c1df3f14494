/*
 * Supplies guest-screen loyalty data for an order, merging data from an external operation with UI
 * constants from the remote guest-screen configuration. GetLoyaltyContext is the pull path: it
 * calls the external GetLoyaltyData operation for the order. The push path is the UpdateContext
 * operation registered in the constructor, whose handler republishes incoming data through
 * LoyaltyChanged. Both paths re-read the configuration on every call. When loyalty is disabled,
 * both return a near-empty LoyaltyData that carries only the configured promotions. Dispose
 * releases the operation registration.
 */
using LazyCache;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.GuestScreen;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Plugin.Sdk.Extensions.Operations;
using System.Security.Cryptography;

namespace Plugin.App.Services
{
    public sealed class LoyaltyService : ILoyaltyService, IDisposable
    {
        private const string OperationServiceName = "GuestScreenLoyalty";
        private const string GetLoyaltyDataOperationName = "GetLoyaltyData";
        private const string UpdateContextOperationName = "UpdateContext";
        private IDisposable _updateContextDisposable;

        /// <summary>
        /// Only the UpdateContext handler pushes values here; GetLoyaltyContext returns its result
        /// without publishing it.
        /// </summary>
        public IObservable<LoyaltyData> LoyaltyChanged => _loyaltyChanged.AsObservable();
        private readonly ISubject<LoyaltyData> _loyaltyChanged = new Subject<LoyaltyData>();
        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        private readonly IGeneralConstantsService _generalConstantsService;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;

        public LoyaltyService(RemoteConfigurationService<GuestScreenConfig> configurationService,
            IGeneralConstantsService generalConstantsService,
            IOperationService operationService,
            ILogger logger)
        {
            _configurationService = configurationService;
            _generalConstantsService = generalConstantsService;
            _operationService = operationService;
            _logger = logger;
            // Registering in the constructor makes the push path live as soon as the service
            // exists; the returned handle is kept so Dispose can unregister it.
            RegisterUpdateLoyaltyOperation();
        }


        public LoyaltyData GetLoyaltyContext(Guid orderId)
        {
            var config = _configurationService.Get();
            // When loyalty is disabled, the external call is skipped entirely.
            if (!CheckLoyaltyEnabled(out var noLoyaltyData, config))
            {
                return noLoyaltyData;
            }
            var loyaltyData = GetLoyaltyData(orderId);
            // Passed by ref so that a null result from the external operation is replaced with a
            // fresh instance before it is returned.
            SetLoyaltyConstants(ref loyaltyData, config.UiConstants);
            return loyaltyData;
        }


        /// <summary>
        /// Only Item1, the loyalty data, is read here; the other tuple items are ignored. A
        /// disabled configuration returns the promotions-only object and publishes nothing, while
        /// an enabled one publishes and returns "OK".
        /// </summary>
        private object UpdateLoyaltyContext((LoyaltyData, string, int, Guid) tuple)
        {
            var config = _configurationService.Get();
            if (!CheckLoyaltyEnabled(out var noLoyaltyData, config))
            {
                return noLoyaltyData;
            }

            // Because Item1 is passed by ref, a null replaced inside SetLoyaltyConstants is the
            // value published on the next line.
            SetLoyaltyConstants(ref tuple.Item1, config.UiConstants);

            _loyaltyChanged.OnNext(tuple.Item1);
            return "OK";
        }

        private bool CheckLoyaltyEnabled(out LoyaltyData noLoyaltyData, GuestScreenConfig configuration)
        {
            // Built on every call, but callers use it only when this method returns false.
            noLoyaltyData = new LoyaltyData
            {
            };
            if (!configuration.LoyaltySettings.LoyaltyEnabled)
            {
                noLoyaltyData.Promotions = configuration.UiConstants.Promotions;
                return false;
            }
            return true;
        }

        /// <summary>
        /// All five fields are overwritten from configuration, so any values supplied by the
        /// external operation for them, Promotions included, are discarded.
        /// </summary>
        private void SetLoyaltyConstants(ref LoyaltyData loyaltyData, UiConstants uiConstants)
        {
            if (loyaltyData == null)
            {
                loyaltyData = new LoyaltyData();
            }
            loyaltyData.AnonymousGreetingText = uiConstants.AnonymousGreetingText;
            loyaltyData.AnonymousQrData = uiConstants.AnonymousQrData;
            loyaltyData.AnonymousLoyaltyText = uiConstants.AnonymousLoyaltyText;
            loyaltyData.ClientGreetingMessage = uiConstants.ClientGreetingMessage;
            loyaltyData.Promotions = uiConstants.Promotions;
        }

        #region Operations

        private LoyaltyData GetLoyaltyData(Guid orderId)
        {
            return _operationService.CallExternalOperation<Guid, LoyaltyData>(
                operationModuleId: _generalConstantsService.PluginLicenseModuleId,
                operationServiceName: OperationServiceName,
                operationName: GetLoyaltyDataOperationName,
                arg: orderId,
                logger: _logger);
        }

        private void RegisterUpdateLoyaltyOperation()
        {
            _updateContextDisposable = _operationService.RegisterExternalOperation<LoyaltyData, object>(
                operationServiceName: OperationServiceName,
                operationName: UpdateContextOperationName,
                operation: UpdateLoyaltyContext,
                logger: _logger);
        }

        public void Dispose()
        {
            // Only the registration is released; the subject is not completed, so subscribers
            // receive no completion signal.
            _updateContextDisposable?.Dispose();
        }
        #endregion

    }
}
