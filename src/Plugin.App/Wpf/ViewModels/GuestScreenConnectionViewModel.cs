/*
 * Shows a numeric connection key and its QR code for pairing a guest-screen device, and replaces
 * the key whenever its countdown runs out. The constructor builds one payload from the terminal
 * configuration, then starts a one-second timer whose ticks run RunQrCodeTickAsync one after
 * another. A tick either lowers ValueExpires by a second or, at zero, clears the code, generates a
 * new key and registers it with the payload client. Only if registration succeeds does it show the
 * key and restart the countdown. The timer and both commands share _compositeDisposable, which the
 * close command disposes before closing the host view.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Plugin.App.Helpers;
using Plugin.App.Models.Config;
using Plugin.App.Models.Payload;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Serilog;
using Splat;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Модель представления подключения устройства гостевого экрана
/// </summary>
public partial class GuestScreenConnectionViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
{
    /// <summary>
    /// QR код пустой, отображаем загрузку
    /// </summary>
    private const string QRLoadingMessage = "Выполняется генерация QR кода";
    
    /// <summary>
    /// Шаблон QR кода
    /// </summary>
    private const string QRCodeTemplate = "{0}";
    
    /// <summary>
    /// Количество символов в Payload ключе
    /// </summary>
    private const int QrKeyLength = 6;
    
    private readonly ILogger _logger;
    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
    private readonly IDialogService _dialogService;
    private readonly IPayloadClient _payloadClient;
    /// <summary>
    /// Lifetime of each key, also sent to the payload client as the payload expiration.
    /// </summary>
    private readonly TimeSpan _qrExpirationTime;
    /// <summary>
    /// Built once in the constructor and reused for every key, so all keys published by one
    /// instance carry the same connection data.
    /// </summary>
    private readonly SetPayloadModel _payload;

    /// <summary>
    /// Null when the host screen is not an AppRouterScreen.
    /// </summary>
    private Dispatcher? Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

    /// <summary>
    /// Группа дисопзабле объектов
    /// </summary>
    private readonly CompositeDisposable _compositeDisposable = new();
    
    /// <summary>
    /// Кансел токен
    /// </summary>
    private readonly CancellationTokenSource _tokenSource = new();

    /// <summary>
    /// Конструктор
    /// </summary>
    public GuestScreenConnectionViewModel(
        [NotNull] IOperationService operationService,
        ITerminalServiceConfiguration terminalServiceConfiguration,
        IDialogService dialogService,
        ILogger logger,
        RemoteConfigurationService<GuestScreenConfig> configurationService,
        IPayloadClient payloadClient,
        IScreen screen)
    {
        _dialogService = dialogService;
        _payloadClient = payloadClient;
        _configurationService = configurationService;
        HostScreen = screen;
        _logger = logger;

        QRCodeImage = null;
        QRCodeValue = QRLoadingMessage;

        var generateTime = _configurationService.Get().AppSettings.QRCodeExpirationTime;

        // A non-positive configured lifetime falls back to 5, so the countdown does not restart at
        // zero and trigger a new key on every tick.
        if (generateTime <= 0)
            generateTime = 5;
        _qrExpirationTime = generateTime.Minutes();
        
        // Starting at zero makes the first tick, one second after construction, generate and
        // publish the first key.
        ValueExpires = TimeSpan.Zero;

        _payload = GeneratePayload(terminalServiceConfiguration, operationService, _qrExpirationTime);

        // Concat subscribes to each tick's task only after the previous one finishes, so a slow
        // key registration never overlaps the next tick; ticks wait in order instead.
        Observable.Timer(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), RxApp.MainThreadScheduler)
            .Select(_ => Observable.FromAsync(() => RunQrCodeTickAsync()))
            .Concat()
            .Subscribe(_ => { }, ex => _logger.Error(ex, "QR Tick failed"), () => _logger.Information("QR Tick stream completed"))
            .DisposeWith(_compositeDisposable);
        
        CloseCommand = ReactiveCommand.CreateFromObservable(CloseCommandHandle).DisposeWith(_compositeDisposable);
        ShowInfoCommand = ReactiveCommand.CreateFromObservable(ShowInfoObservable).DisposeWith(_compositeDisposable);
       
        // Subscribing to ThrownExceptions means failures of the info command are logged here
        // rather than left unhandled.
        ShowInfoCommand.ThrownExceptions.Subscribe(ex =>
        {
            _logger?.Information(ex, ex.Message);
        }).DisposeWith(_compositeDisposable);
    }

    /// <summary>
    /// Ссылка на QR код
    /// </summary>
    [Reactive]
    public partial string QRCodeValue { get; set; }
    
    /// <summary>
    /// Время после истечения которого нужно сгенерировать новый ключ
    /// </summary>
    [Reactive]
    public partial TimeSpan ValueExpires { get; set; }
    
    /// <summary>
    /// QR-код
    /// </summary>
    [Reactive]
    public partial BitmapImage? QRCodeImage { get; set; }

    /// <summary>
    /// Показать информацию
    /// </summary>
    public ReactiveCommand<Unit, Unit> ShowInfoCommand { get; }

    /// <summary>
    /// Закрыть
    /// </summary>
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Url путь для навигации
    /// </summary>
    public string? UrlPathSegment { get; }

    /// <summary>
    /// Ссылка на стартовый вью модель
    /// </summary>
    public IScreen HostScreen { get; }

    
    /// <summary>
    /// Обработка таймера QR
    /// </summary>
    private async Task RunQrCodeTickAsync()
    {
        try
        {
            // At zero the key has expired, and the old code is replaced by the loading message
            // before a new key is requested. If registration fails, ValueExpires stays zero and
            // the next tick tries again with a fresh key.
            if (ValueExpires <= TimeSpan.Zero)
            {
                ClearQRCode();

                await OnConnectionExpiredAsync();
                return;
            }

            // Counts down by one second per tick; with a 5-minute lifetime a key lives about 300
            // ticks before it is replaced.
            Dispatcher.Invoke(() =>
            {
                ValueExpires -= TimeSpan.FromSeconds(1);
            });
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so that one failing tick does not end the Concat
            // timer stream.
            _logger.Error(e, e.Message);
        }
    }

    private void ClearQRCode()
    {
        QRCodeImage = null;
        QRCodeValue = QRLoadingMessage;
    }

    private async Task OnConnectionExpiredAsync()
    {
        // A new key is generated for each attempt; the displayed value and image change only after
        // the payload client accepts it.
        string payloadKey = GenerateKey();
        
        if (!await TrySetPayload(payloadKey))
            return;
        
        QRCodeValue = payloadKey;
        QRCodeImage = QrCodeHelper.GenerateQrCode(string.Format(QRCodeTemplate, QRCodeValue));

        // Restarting the countdown only here ties each key's display time to a successful
        // registration.
        ValueExpires = _qrExpirationTime;
    }

    /// <summary>
    /// Disposing the shared group first stops the timer and both commands before the host view
    /// closes; the work is marshalled back to the view's dispatcher.
    /// </summary>
    private IObservable<Unit> CloseCommandHandle()
    {
        return Observable.StartAsync(() =>
        {
            return Task.Factory.StartNew(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    _compositeDisposable?.Dispose();
                    ((AppRouterScreen)HostScreen).View.Close();
                });
            }, _tokenSource.Token);
        }, RxApp.MainThreadScheduler);
    }

    private void ShowInfo()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                _dialogService.ShowNotification("Информация",
                    "Для подключения устройства гостевого экрана отсканируйте QR через 'Присоединить устройство' в настройках приложения, или введите номер подключения вручную, при успешном подключении отобразится нотификация",
                    "Закрыть");
            });
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    private IObservable<Unit> ShowInfoObservable()
    {
        return Observable.StartAsync(() =>
        {
            return Task.Factory.StartNew(ShowInfo);
        }, RxApp.MainThreadScheduler);
    }

    /// <summary>
    /// Builds QrKeyLength decimal digits from cryptographic random bytes. Bytes of 250 or more are
    /// redrawn so that each digit 0–9 comes from exactly 25 of the 250 accepted values; for example
    /// byte 137 gives 7, while 253 is discarded and drawn again. Six digits give 1,000,000 possible
    /// keys.
    /// </summary>
    private string GenerateKey()
    {
        using var random = RandomNumberGenerator.Create();
        StringBuilder sb = new StringBuilder(QrKeyLength);
        var buffer = new byte[1];
        for (var i = 0; i < QrKeyLength; i++)
        {
            do
            {
                random.GetBytes(buffer);
            } while (buffer[0] >= 250);

            sb.Append(buffer[0] % 10);
        }
        
        return sb.ToString();
    }

    /// <summary>
    /// Succeeds when the payload client returns a non-null result for the key.
    /// </summary>
    private async Task<bool> TrySetPayload(string payloadKey) =>
        await _payloadClient.SetInfoAsync(payloadKey, _payload) is not null;

    /// <summary>
    /// Expiration is sent as whole minutes; the int cast drops any fractional part.
    /// </summary>
    private SetPayloadModel GeneratePayload(ITerminalServiceConfiguration terminalServiceConfiguration,
        IOperationService operationService, TimeSpan expiration) =>
        new SetPayloadModel
        {
            Expiration = (int)expiration.TotalMinutes,
            Payload = new ConnectionPayload(terminalServiceConfiguration, operationService)
        };
}
