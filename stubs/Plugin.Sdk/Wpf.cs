// Stand-in for the maker's Plugin.Sdk.Wpf: the dialog service, the router screen of a dialog window, the
// admin PIN check, a converter, the theme and two controls. Plain WPF; it compiles here and runs on Windows.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autofac;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        /// <summary>Opens the view model's view in a modal window.</summary>
        void ShowDialog<TViewModel>() where TViewModel : class;

        void ShowNotification(string title, string message, string button);
    }
}

namespace Plugin.Sdk.Wpf.ViewModels
{
    /// <summary>The screen of a dialog window: view models close the window through <see cref="View"/>.</summary>
    public class AppRouterScreen : ReactiveObject, IScreen
    {
        public AppRouterScreen(Window view) => View = view;

        public Window View { get; }

        public RoutingState Router { get; } = new RoutingState();
    }
}

namespace Plugin.Sdk.Wpf
{
    public sealed class DialogService : IDialogService
    {
        private readonly ILifetimeScope _scope;

        public DialogService(ILifetimeScope scope) => _scope = scope;

        public void ShowDialog<TViewModel>() where TViewModel : class => OnUiThread(() =>
        {
            var window = new Window { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            var viewModel = _scope.Resolve<TViewModel>(TypedParameter.From<IScreen>(new AppRouterScreen(window)));
            var view = _scope.Resolve<IViewFor<TViewModel>>();
            view.ViewModel = viewModel;
            window.Content = view;
            window.ShowDialog();
        });

        public void ShowNotification(string title, string message, string button) => OnUiThread(() =>
        {
            var window = new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            var close = new Button { Content = button, HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, __) => window.Close();
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
            panel.Children.Add(close);
            window.Content = panel;
            window.ShowDialog();
        });

        /// <summary>
        /// The plugin's one UI thread (STA, with a running dispatcher), made on first use: every window is shown
        /// there, as ReactiveUI.WPF keeps the first dispatcher that RxApp.MainThreadScheduler meets.
        /// </summary>
        private static readonly Lazy<Dispatcher> UiThread = new Lazy<Dispatcher>(() =>
        {
            var ready = new TaskCompletionSource<Dispatcher>();
            var thread = new Thread(() =>
            {
                ready.SetResult(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
            }) { IsBackground = true, Name = "Plugin UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ready.Task.Result;
        });

        /// <summary>Runs on the UI thread and waits; a plugins-menu callback may come on any thread.</summary>
        private static void OnUiThread(Action show)
        {
            if (UiThread.Value.CheckAccess())
            {
                show();
                return;
            }

            // BeginInvoke and a wait of our own: Mono's Dispatcher.Invoke doesn't return.
            var shown = new TaskCompletionSource<bool>();
            UiThread.Value.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    show();
                    shown.SetResult(true);
                }
                catch (Exception e)
                {
                    shown.SetException(e);
                }
            }));
            shown.Task.GetAwaiter().GetResult();
        }
    }
}

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>Asks the cashier for a PIN; true when it belongs to an administrator.</summary>
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            var pin = viewManager.ShowKeypadDialog("Введите пин-код администратора");
            return !string.IsNullOrEmpty(pin) && PluginContext.Operations.TryGetUserByPin(pin)?.IsAdministrator == true;
        }
    }
}

namespace Plugin.Sdk.Wpf.Converters
{
    /// <summary>true -> Hidden, false -> Visible.</summary>
    public sealed class TrueToHiddenConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType) =>
            fromType == typeof(bool) && toType == typeof(Visibility) ? 100 : 0;

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            result = from is true ? Visibility.Hidden : Visibility.Visible;
            return true;
        }
    }
}

namespace Plugin.Sdk.Wpf.Services
{
    public sealed class ResourceService
    {
        /// <summary>Puts the theme's brushes into the resources.</summary>
        public void SetTheme(ResourceDictionary resources)
        {
            resources["Primary"] = new SolidColorBrush(Colors.White);
            resources["Accent"] = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
        }
    }
}

namespace Plugin.Sdk.Wpf.Controls
{
    /// <summary>An overlay shown while something is loading.</summary>
    public class WaitBorder : Border
    {
        public WaitBorder()
        {
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF));
            Child = new TextBlock { Text = "Подождите...", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
    }

    /// <summary>A text field for touch input.</summary>
    public class TouchInputWithDescription : StackPanel
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text),
            typeof(string), typeof(TouchInputWithDescription), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public TouchInputWithDescription()
        {
            var input = new TextBox { MinHeight = 40 };
            input.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(Text))
                { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            Children.Add(input);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }
}
