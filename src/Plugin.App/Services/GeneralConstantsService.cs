using System.Reflection;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Attributes;

namespace Plugin.App.Services
{
    public class GeneralConstantsService : IGeneralConstantsService
    {
        public int PluginLicenseModuleId { get; } =
            typeof(EntryPoint).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;

#if DEBUG
        public string ReleaseType => "dev";
#else
        public string ReleaseType => "release";
#endif
    }
}
