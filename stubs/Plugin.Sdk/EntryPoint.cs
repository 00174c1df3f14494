// Stand-in for the maker's Plugin.Sdk: the entry point that iikoFront creates, which builds the plugin's
// Autofac container, creates its handlers and workers, runs it, and takes it all down on Dispose.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Clients.Payload;
using Clients.Payload.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Splat;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;
using IContainer = Autofac.IContainer;

namespace Plugin.Sdk
{
    public abstract class EntryPointWpfV8<TPlugin, TConstants> : Resto.Front.Api.IFrontPlugin
        where TPlugin : Interfaces.IFrontPlugin, new()
        where TConstants : IGeneralConstantsService
    {
        private readonly TPlugin _plugin = new TPlugin();
        private readonly CompositeDisposable _subscription = new CompositeDisposable();
        private readonly List<object> _precreated = new List<object>();
        private Type[] _precreationTypes = new Type[0];

        protected EntryPointWpfV8()
        {
            var builder = new ContainerBuilder();
            var logFile = Path.Combine(PluginContext.ConfigsDirectory, "logs", "plugin.log");
            builder.RegisterInstance(GetLoggerConfiguration().WriteTo.Sink(new FileSink(logFile)).CreateLogger()).As<Serilog.ILogger>();
            builder.RegisterInstance(PluginContext.Operations).ExternallyOwned();
            builder.RegisterInstance(PluginContext.Notifications).ExternallyOwned();
            builder.RegisterType<TConstants>().As<IGeneralConstantsService>().SingleInstance();
            builder.RegisterGeneric(typeof(RemoteConfigurationService<>)).AsSelf().SingleInstance();
            builder.RegisterType<TerminalServiceClient>().As<ITerminalService>().SingleInstance();
            builder.RegisterType<TerminalServiceConfiguration>().As<ITerminalServiceConfiguration, IDeviceService>().SingleInstance();
            builder.RegisterType<PayloadClient>().As<IPayloadClient>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            PreBuild(builder, GetType().Assembly);
            _plugin.Configuration(builder);
            Container = builder.Build();
            Locator.CurrentMutable.RegisterLazySingleton(() => new ResourceService(), typeof(ResourceService));
            foreach (var type in _precreationTypes)
                _precreated.Add(Container.Resolve(type));
            _plugin.Run(Container, _subscription);
        }

        public IContainer Container { get; }

        protected abstract LoggerConfiguration GetLoggerConfiguration();

        /// <summary>Registers the plugin assembly's services (as their interfaces), view models, views,
        /// event handlers and [Precreation] types.</summary>
        public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray(); // the views, where WPF's assemblies are not there
            }

            types = types.Where(t => t.IsClass && !t.IsAbstract && Loads(t)).ToArray();
            builder.RegisterTypes(types.Where(t => t.Name.EndsWith("Service")).ToArray())
                .AsImplementedInterfaces().SingleInstance();
            builder.RegisterTypes(types.Where(t => t.Name.EndsWith("ViewModel")).ToArray()).AsSelf();
            builder.RegisterTypes(types.Where(t => t.GetInterfaces().Any(i =>
                    i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IViewFor<>))).ToArray())
                .AsImplementedInterfaces();
            _precreationTypes = types.Where(t =>
                typeof(IEventsHandler).IsAssignableFrom(t) || t.IsDefined(typeof(PrecreationAttribute))).ToArray();
            builder.RegisterTypes(_precreationTypes).AsSelf().SingleInstance();
            return builder;
        }

        /// <summary>False for a type that needs an assembly that is not there (WPF's, where WPF does not run).</summary>
        private static bool Loads(Type type)
        {
            try
            {
                return typeof(object).IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _plugin.Stop(Container);
            _subscription.Dispose();
            foreach (var created in _precreated.OfType<IDisposable>())
                created.Dispose();
            Container.Dispose();
        }

        /// <summary>Writes the plugin's log to a file in its configs folder.</summary>
        private sealed class FileSink : ILogEventSink
        {
            private readonly string _path;

            public FileSink(string path)
            {
                _path = path;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            public void Emit(LogEvent logEvent)
            {
                lock (this)
                    File.AppendAllText(_path, $"{logEvent.Timestamp:O} [{logEvent.Level}] {logEvent.RenderMessage()} {logEvent.Exception}\n");
            }
        }
    }
}

namespace Plugin.Sdk.Interfaces
{
    /// <summary>The plugin's own part, run by the entry point.</summary>
    public interface IFrontPlugin
    {
        void Configuration(ContainerBuilder builder);
        void Run(IContainer container, CompositeDisposable subscription);
        void Stop(IContainer container);
    }

    /// <summary>A class created at start and disposed at stop.</summary>
    public interface IEventsHandler : IDisposable
    {
    }

    public interface IGeneralConstantsService
    {
        int PluginLicenseModuleId { get; }
        string ReleaseType { get; }
    }
}

namespace Plugin.Sdk.Attributes
{
    /// <summary>The class is created when the plugin starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
