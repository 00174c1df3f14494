// Stand-in for the maker's TerminalService.Sdk, Clients.Payload and Awesome.Worker.Base. The terminal service
// (a server that commands the devices) and the payload server can't be had: their tasks and payloads are kept
// in memory here.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalService
    {
        Task CreateTaskAsync(Guid terminalId, string componentKey, string type, object payload);
    }

    /// <summary>This POS as a device of the terminal service.</summary>
    public interface ITerminalServiceConfiguration
    {
        Guid DeviceGuid { get; }
        string ComponentKey { get; }
    }

    public interface IDeviceService
    {
        Guid GetDeviceGuid();
    }
}

namespace TerminalService.Sdk.Extensions
{
    public static class DeviceServiceExtensions
    {
        /// <summary>The device guid, or Guid.Empty when it can't be read.</summary>
        public static Guid TryGetDeviceGuid(this IDeviceService deviceService)
        {
            try
            {
                return deviceService.GetDeviceGuid();
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }
    }
}

namespace TerminalService.Sdk
{
    public sealed class TerminalTask
    {
        public Guid TerminalId { get; set; }
        public string ComponentKey { get; set; }
        public string Type { get; set; }
        public string Payload { get; set; }
    }

    /// <summary>Records each task, with its payload as JSON at the time it was created.</summary>
    public sealed class TerminalServiceClient : ITerminalService
    {
        public ConcurrentQueue<TerminalTask> Tasks { get; } = new ConcurrentQueue<TerminalTask>();

        public Task CreateTaskAsync(Guid terminalId, string componentKey, string type, object payload)
        {
            Tasks.Enqueue(new TerminalTask
            {
                TerminalId = terminalId,
                ComponentKey = componentKey,
                Type = type,
                Payload = JsonConvert.SerializeObject(payload)
            });
            return Task.CompletedTask;
        }
    }

    /// <summary>This POS's device guid and component key, kept in the configs folder (made on first use).</summary>
    public sealed class TerminalServiceConfiguration : ITerminalServiceConfiguration, IDeviceService
    {
        public TerminalServiceConfiguration()
        {
            var path = Path.Combine(PluginContext.ConfigsDirectory, "TerminalService.json");
            if (File.Exists(path))
            {
                JsonConvert.PopulateObject(File.ReadAllText(path), this);
                return;
            }

            DeviceGuid = Guid.NewGuid();
            ComponentKey = "guest_screen_plugin";
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }

        [JsonProperty]
        public Guid DeviceGuid { get; private set; }

        [JsonProperty]
        public string ComponentKey { get; private set; }

        public Guid GetDeviceGuid() => DeviceGuid;
    }
}

namespace Clients.Payload.Models
{
    public sealed class SetPayloadModel
    {
        /// <summary>Minutes the payload is kept.</summary>
        public int Expiration { get; set; }

        public object Payload { get; set; }
    }

    /// <summary>The answer to a payload that was kept.</summary>
    public sealed class SetPayloadResult
    {
    }
}

namespace Clients.Payload.Interfaces
{
    public interface IPayloadClient
    {
        /// <summary>Publishes the payload under the key; null when it could not.</summary>
        Task<SetPayloadResult> SetInfoAsync(string key, SetPayloadModel model);
    }
}

namespace Clients.Payload
{
    /// <summary>Keeps each payload as JSON under its key until it expires; a key in use is refused.</summary>
    public sealed class PayloadClient : IPayloadClient
    {
        public ConcurrentDictionary<string, (string Json, DateTime ExpiresAt)> Payloads { get; } =
            new ConcurrentDictionary<string, (string, DateTime)>();

        public Task<SetPayloadResult> SetInfoAsync(string key, SetPayloadModel model)
        {
            var now = DateTime.UtcNow;
            var entry = (JsonConvert.SerializeObject(model.Payload), now.AddMinutes(model.Expiration));
            var stored = Payloads.AddOrUpdate(key, entry, (_, old) => old.ExpiresAt > now ? old : entry);
            return Task.FromResult(stored == entry ? new SetPayloadResult() : null);
        }
    }
}

namespace Awesome.Worker.Base
{
    /// <summary>Runs Elapsed() every period after Start(), one run at a time, errors logged; Dispose stops it.</summary>
    public abstract class BaseWorker : IDisposable
    {
        private readonly string _name;
        private readonly TimeSpan _period;
        private readonly Timer _timer;
        private int _running;

        protected BaseWorker(string name, TimeSpan period, ILogger logger)
        {
            _name = name;
            _period = period;
            Logger = logger;
            _timer = new Timer(_ => Tick());
        }

        protected ILogger Logger { get; }

        public void Start() => _timer.Change(TimeSpan.Zero, _period);

        public abstract void Elapsed();

        private void Tick()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;
            try
            {
                Elapsed();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Ошибка воркера {Name}", _name);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public void Dispose() => _timer.Dispose();
    }
}
