// Stand-in for the maker's Plugin.Sdk services and extensions: the remote configuration (kept here as a
// JSON file in the plugin's configs folder), time and logger extensions, and calls between plugins.
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Services
{
    public abstract class ConfigurationService<T> where T : class, new()
    {
        private readonly object _lock = new object();
        private T _config;

        /// <summary>The configuration, read once.</summary>
        public T Get()
        {
            lock (_lock)
                return _config ??= Read() ?? new T();
        }

        /// <summary>Reads the configuration again.</summary>
        public T Load()
        {
            lock (_lock)
                return _config = Read() ?? new T();
        }

        public void Save(T config)
        {
            lock (_lock)
            {
                Write(config);
                _config = config;
            }
        }

        /// <summary>Saves the default configuration.</summary>
        public void Save() => Save(new T());

        protected abstract T Read();
        protected abstract void Write(T config);
    }

    /// <summary>The configuration that the maker's backend keeps; here a JSON file in the configs folder.</summary>
    public class RemoteConfigurationService<T> : ConfigurationService<T> where T : class, new()
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true
        };

        public string FilePath => Path.Combine(PluginContext.ConfigsDirectory, typeof(T).Name + ".json");

        protected override T Read() =>
            File.Exists(FilePath) ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), Options) : null;

        protected override void Write(T config) =>
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(config, Options));
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class SdkExtensions
    {
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);

        /// <summary>A logger whose events are not sent on to error tracking.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}

namespace Plugin.Sdk.Extensions.Operations
{
    /// <summary>Calls between plugins, as JSON over the host's byte-array operations.</summary>
    public static class OperationExtensions
    {
        public static TResult CallExternalOperation<TArg, TResult>(this IOperationService operationService,
            int operationModuleId, string operationServiceName, string operationName, TArg arg, ILogger logger)
        {
            try
            {
                var response = operationService.CallExternalOperation(operationModuleId, operationServiceName,
                    operationName, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(arg)));
                return JsonConvert.DeserializeObject<TResult>(Encoding.UTF8.GetString(response));
            }
            catch (Exception e)
            {
                logger.Error(e, "Ошибка вызова операции {Service}/{Operation}", operationServiceName, operationName);
                return default;
            }
        }

        /// <summary>The operation gets (request, caller plugin name, caller module id, terminal id).</summary>
        public static IDisposable RegisterExternalOperation<TArg, TResult>(this IOperationService operationService,
            string operationServiceName, string operationName, Func<(TArg, string, int, Guid), TResult> operation,
            ILogger logger) =>
            operationService.RegisterExternalOperation(operationServiceName, operationName,
                (request, pluginName, moduleId, terminalId) =>
                {
                    try
                    {
                        var arg = JsonConvert.DeserializeObject<TArg>(Encoding.UTF8.GetString(request));
                        var result = operation((arg, pluginName, moduleId, terminalId));
                        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Ошибка выполнения операции {Service}/{Operation}", operationServiceName, operationName);
                        throw;
                    }
                });
    }
}
