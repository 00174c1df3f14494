using System;
using System.Linq;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Services;
using Plugin.Sdk;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api.Attributes;
using IContainer = Autofac.IContainer;

namespace Plugin
{

    [PluginLicenseModuleId(21016318)]
    public sealed class EntryPoint : EntryPointWpfV8<FrontPlugin, GeneralConstantsService>
    {
        protected override Serilog.LoggerConfiguration GetLoggerConfiguration()
        {
            return new Serilog.LoggerConfiguration();
        }

        public override ContainerBuilder PreBuild(ContainerBuilder builder, System.Reflection.Assembly assembly)
        {
            return base.PreBuild(builder, assembly);
        }
    }

    public class FrontPlugin : IFrontPlugin
    {
        public System.Collections.Generic.Dictionary<string, string> GetTags(IComponentContext context)
        {
            return new System.Collections.Generic.Dictionary<string, string>();
        }

        public void Configuration(ContainerBuilder builder)
        {
            // Регистрация сервиса кеширования с синглтоном
            builder.Register(context => new LazyCache.CachingService()).As<LazyCache.IAppCache>().SingleInstance();
            
            // Регистрация ContextService как IContextService
            builder.RegisterType<ContextService>()
                .As<IContextService>()
                .SingleInstance();

            // Регистрация LoyaltyService как ILoyaltyService
            builder.RegisterType<LoyaltyService>()
                .As<ILoyaltyService>()
                .SingleInstance();


            // Регистрация FlatterApplicationService
            builder.RegisterType<FlatterApplicationService>()
                .As<IFlatterApplicationService>()
                .SingleInstance();
        }

        public void Run(IContainer container, System.Reactive.Disposables.CompositeDisposable subscription)
        {
            var loyaltyService = container.Resolve<ILoyaltyService>();
            var contextService = container.Resolve<IContextService>();
            var configurationService = container.Resolve<RemoteConfigurationService<GuestScreenConfig>>();
            // On every context change, the context is sent to each configured connection not
            // marked Disconnected. The configuration is read again each time, so edited
            // connections take effect. The subscription is disposed together with the plugin's
            // subscriptions.
            subscription.Add(contextService.ContextChanged.Subscribe(_ =>
            {
                foreach (var connection in configurationService.Get().AppSettings.Connections.Where(c => !c.Disconnected))
                    contextService.SendContext(connection.TerminalId, connection.ComponentKey);
            }));
            // WebView2 reads WEBVIEW2_USER_DATA_FOLDER when its environment is created. This must
            // run before any WebView2 starts, or the default folder is used. It points to a folder
            // under the plugin configs directory.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", System.IO.Path.Combine(Resto.Front.Api.PluginContext.ConfigsDirectory, @"UserDataFolder"));
        }

        public void Stop(IContainer container)
        {
        }
    }
}
