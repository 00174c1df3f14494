/*
 * A WPF user control that displays a QR code with its expiry countdown and a wait overlay, plus
 * info and close buttons, bound through ReactiveUI to GuestScreenConnectionViewModel. Bindings are
 * created each time the view activates and torn down on deactivation. Theme resources are applied
 * once at construction, and the view model lives in a dependency property.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    public partial class GuestScreenConnectionView : UserControl, IViewFor<GuestScreenConnectionViewModel>
    {
        public GuestScreenConnectionView()
        {
            this.InitializeComponent();
            // BindControls runs on every activation, and the CompositeDisposable is disposed on
            // deactivation, so each binding must be added to it or it would outlive the view.
            this.WhenActivated(BindControls);

            // Locator.Current or the service may be null; the theme is then simply not applied.
            var resourceService = Locator.Current?.GetService<ResourceService>();
            resourceService?.SetTheme(Resources);
        }

        private void BindControls(CompositeDisposable disposable)
        {
            // Only minutes and seconds are formatted, so any hours part of the value is not shown.
            this.OneWayBind(ViewModel, vm => vm.ValueExpires, v => v.QrExpirationTime.Text,
                    x => x.ToString("mm':'ss"))
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.QRCodeValue, v => v.QrValue.Text)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.QRCodeImage, v => v.QrImage.Source)
                .DisposeWith(disposable);
            // The overlay stays visible until an image arrives; Hidden rather than Collapsed keeps
            // its layout space.
            this.WhenAnyValue(x => x.ViewModel.QRCodeImage).Select(image => image == null ? Visibility.Visible : Visibility.Hidden)
                    .BindTo(this, x => x.WaitOverlay.Visibility)
                    .DisposeWith(disposable);
            
            this.BindCommand(ViewModel, vm => vm.ShowInfoCommand, v => v.InfoButton)
                .DisposeWith(disposable);

            // The control's own Visibility follows whether ShowInfoCommand is executing, converted
            // by TrueToHiddenConverter.
            this.WhenAnyObservable(x => x.ViewModel.ShowInfoCommand.IsExecuting)
                    .BindTo(this, x => x.Visibility, vmToViewConverterOverride: new TrueToHiddenConverter())
                    .DisposeWith(disposable);

            
            this.BindCommand(ViewModel, vm => vm.CloseCommand, v => v.CloseButton)
                .DisposeWith(disposable);
        }

        /// <summary>
        /// A dependency property lets XAML bindings set the view model.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
            typeof(GuestScreenConnectionViewModel), typeof(GuestScreenConnectionView));

        public GuestScreenConnectionViewModel ViewModel
        {
            get => (GuestScreenConnectionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A value that is not a GuestScreenConnectionViewModel throws InvalidCastException
            // here.
            set => ViewModel = (GuestScreenConnectionViewModel)value;
        }
    }
}
