/*
 * Backs a WPF form for editing GuestScreenConfig. The constructor creates four commands, routes
 * their thrown exceptions to the log, and starts loading at once. Loading stores the config in
 * _config and copies its values into bindable properties. Saving copies the properties back into
 * that same _config and saves it, so a save depends on a load having finished first. The close
 * path and both save paths close the host view on its dispatcher, after disposing the commands.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Plugin.App.Models.Config;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Serilog;
using Splat;

namespace Plugin.App.Wpf.ViewModels
{
    public partial class GuestScreenConfiguratorViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        private readonly ILogger _logger;
        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        /// <summary>
        /// Holds the commands and their exception subscriptions; it is disposed just before the
        /// view closes.
        /// </summary>
        private readonly CompositeDisposable _compositeDisposable = new CompositeDisposable();
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set by LoadCommandHandle; SaveConfig writes into this same instance, so it is null until
        /// a load completes.
        /// </summary>
        private GuestScreenConfig _config;
        [Reactive] public partial bool PluginEnabled { get; set; }
        [Reactive] public partial string AppBuildName{ get; set; }
        /// <summary>
        /// Kept as text for binding; SaveConfig turns it back into minutes with int.Parse.
        /// </summary>
        [Reactive] public partial string AppSessionTimeout  { get; set; }
        [Reactive] public partial bool AppEnabled { get; set; }
        [Reactive] public partial bool LoyaltyEnabled { get; set; }
        [Reactive] public partial bool BonusSpendEnabled { get; set; }
        [Reactive] public partial bool BonusEarnEnabled { get; set; }
        [Reactive] public partial string Subs { get; set; }

        /// <summary>
        /// Resolves to null when HostScreen is not an AppRouterScreen.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveDefaultCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public GuestScreenConfiguratorViewModel(ILogger logger,
            RemoteConfigurationService<GuestScreenConfig> configurationService, IScreen screen)
        {
            _configurationService = configurationService;
            HostScreen = screen;
            _logger = logger;
            LoadCommand = ReactiveCommand.CreateFromObservable(LoadCommandHandle).DisposeWith(_compositeDisposable);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseCommandHandle).DisposeWith(_compositeDisposable);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfigObservable)
                .DisposeWith(_compositeDisposable);
            SaveDefaultCommand = ReactiveCommand.CreateFromObservable(SaveDefaultConfigObservable)
                .DisposeWith(_compositeDisposable);
            // Exceptions surfaced by the commands are logged at Information level rather than
            // rethrown.
            SaveConfigCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(_compositeDisposable);
            SaveDefaultCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(_compositeDisposable);
            LoadCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(_compositeDisposable);
            // Loading starts as soon as the view model is built, so the form fills without user
            // action.
            LoadCommand.Execute().RunAsync(_tokenSource.Token);
        }

        private IObservable<Unit> CloseCommandHandle()
        {
            // Runs on a pool thread; the UI work is marshalled back through Dispatcher.Invoke,
            // because the view must be closed on its own thread.
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The commands are disposed before the view closes, which ends their
                    // subscriptions.
                    _compositeDisposable?.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }, _tokenSource.Token), RxApp.MainThreadScheduler);
        }

        private void WriteExceptionToLog(Exception ex)
        {
            _logger?.Information(ex, ex.Message);
        }

        private IObservable<Unit> LoadCommandHandle()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                _config = _configurationService.Load();
                // The `== true` comparison covers null AppSettings, null Connections and an empty
                // list; in those cases Subs keeps its previous value.
                if( _config.AppSettings?.Connections?.Any()==true){
                    // Each connection becomes one multi-line block, and the blocks are separated
                    // by a dashed line. For example, two connections give two blocks with one
                    // separator between them.
                    Subs = string.Join("\n\n   -------------\n\n",_config.AppSettings.Connections
                        .Select(x=>$"TerminalId: {x.TerminalId}\nDeviceName: {x.DeviceName}\nComponentKey: {x.ComponentKey}\nLast online: {x.LastOnline} | Disconnected: {x.Disconnected}"));
                }
                LoyaltyEnabled = _config.LoyaltySettings.LoyaltyEnabled;
                BonusSpendEnabled = _config.LoyaltySettings.BonusSpendEnabled;
                BonusEarnEnabled = _config.LoyaltySettings.BonusEarnEnabled;
                PluginEnabled = _config.PluginEnabled;
                AppEnabled = _config.AppSettings.Enabled;
                // The int is shown as text, e.g. 30 becomes "30".
                AppSessionTimeout = _config.AppSettings.SessionExpirationTimeMinutes.ToString();
                AppBuildName = _config.AppSettings.BuildName;
            }, _tokenSource.Token),RxApp.MainThreadScheduler);
        }

        private void SaveConfig()
        {
            try
            {
                _config.PluginEnabled = PluginEnabled;
                _config.AppSettings.Enabled = AppEnabled;
                // Non-numeric text such as "abc" throws a FormatException, which the catch below
                // logs. Then nothing is saved and the view stays open.
                _config.AppSettings.SessionExpirationTimeMinutes = int.Parse(AppSessionTimeout);
                _config.AppSettings.BuildName = AppBuildName;
                _config.LoyaltySettings.LoyaltyEnabled = LoyaltyEnabled;
                _config.LoyaltySettings.BonusSpendEnabled = BonusSpendEnabled;
                _config.LoyaltySettings.BonusEarnEnabled = BonusEarnEnabled;
                // The loaded object is saved with only the edited fields changed, so values the
                // form does not show, such as Connections, go back as they were loaded.
                _configurationService.Save(_config);
                // The view closes only after Save returns without an exception.
                Dispatcher.Invoke(() =>
                {
                    _compositeDisposable?.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }
            catch(Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }
        
        
        private void SaveDefaultConfig()
        {
            try
            {
                // Calls the parameterless Save overload, so the form's current values are not used
                // here.
                _configurationService.Save();
                Dispatcher.Invoke(() =>
                {
                    _compositeDisposable?.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }
            catch(Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> SaveDefaultConfigObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(SaveDefaultConfig), RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> SaveConfigObservable()
        {
            // The save and close work runs on a pool thread via StartNew; only the close inside
            // SaveConfig goes through the dispatcher.
            return Observable.StartAsync(() => Task.Factory.StartNew(SaveConfig), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Has no setter or initializer, so it stays null.
        /// </summary>
        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }
    }
}
