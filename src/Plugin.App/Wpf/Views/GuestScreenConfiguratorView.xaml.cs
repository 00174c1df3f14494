/*
 * Binds the guest-screen configurator's text fields, checkboxes and buttons to its view model
 * while the view is active. The constructor registers these bindings for activation and applies
 * theme resources. Disposing the activation scope removes every binding.
 */
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using System.Reactive.Disposables;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;
using Splat;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Логика взаимодействия для GuestScreenConfiguratorView.xaml
    /// </summary>
    public partial class GuestScreenConfiguratorView : UserControl, IViewFor<GuestScreenConfiguratorViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel, so the view model can be set through WPF binding as well as
        /// directly.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(GuestScreenConfiguratorViewModel), typeof(GuestScreenConfiguratorView));

        public GuestScreenConfiguratorView()
        {
            InitializeComponent();

            this.WhenActivated(BindControls);
            // The theme is applied only when a ResourceService is registered with the locator.
            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public GuestScreenConfiguratorViewModel ViewModel
        {
            get => (GuestScreenConfiguratorViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The cast throws when given an object of another type.
            set => ViewModel = (GuestScreenConfiguratorViewModel)value;
        }

        private void BindControls(CompositeDisposable disposable)
        {
            // Two-way bindings push edits from the text boxes and checkboxes back to the view
            // model and refresh the controls when its properties change.
            this.Bind(ViewModel, vm => vm.AppBuildName, v => v.AppBuildName.Text).DisposeWith(disposable);
            this.Bind(ViewModel, vm => vm.AppSessionTimeout, v => v.AppSessionTimeout.Text).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.PluginEnabled, x => x.PluginEnabled.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.AppEnabled, x => x.AppEnabled.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.LoyaltyEnabled, x => x.LoyaltyEnabledCheckBox.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.BonusSpendEnabled, x => x.BonusSpendEnabledCheckBox.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.BonusEarnEnabled, x => x.BonusEarnEnabledCheckBox.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.Subs, x => x.SubsTextBox.Text).DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.SaveConfigCommand, x => x.ContinueButton).DisposeWith(disposable);
            // While the save command runs, its IsExecuting value is passed through
            // TrueToHiddenConverter to the whole view's Visibility.
            this.WhenAnyObservable(x => x.ViewModel.SaveConfigCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.SaveDefaultCommand, x => x.SaveDefaultButton).DisposeWith(disposable);
            // This binding targets the same Visibility as the save binding above, so the latest
            // value from either command's IsExecuting stream decides it.
            this.WhenAnyObservable(x => x.ViewModel.SaveDefaultCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);
        }
    }
}
