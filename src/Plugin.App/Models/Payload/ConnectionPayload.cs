/*
 * Builds the JSON body that identifies this plugin instance. It has a "connection" part with the
 * device GUID and component key, and a "terminal_info" part describing the host terminal, terminal
 * group and restaurant. The parameterless constructor leaves both parts null, which is the
 * constructor Newtonsoft uses when reading JSON. The other constructor fills both parts from the
 * terminal service configuration and the host operation service.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using System;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Models.Payload
{
    public class ConnectionPayload
    {
        [JsonProperty("connection")]
        public PayloadConnectionInfo Connection { get; set; }

        [JsonProperty("terminal_info")]
        public PayloadIIkoInfo Iiko { get; set; }

        public ConnectionPayload()
        { }
        /// <summary>
        /// Runs the three host lookups first, and each result must be non-null because its members
        /// are read inside the object initializers. It copies only Id and Name from the terminal
        /// and the group, and Name, CompanyName and Address from the restaurant.
        /// </summary>
        public ConnectionPayload(ITerminalServiceConfiguration configuration, IOperationService operationService)
        {
            var terminal = operationService.GetHostTerminal();
            var terminalGroup = operationService.GetHostTerminalsGroup();
            var restaurant = operationService.GetHostRestaurant();

            // TerminalId comes from the configuration's DeviceGuid rather than the host terminal,
            // so connection.terminal_id and terminal_info.terminal.id come from different sources.
            Connection = new PayloadConnectionInfo
            {
                TerminalId = configuration.DeviceGuid,
                ComponentName = configuration.ComponentKey
            };

            Iiko = new PayloadIIkoInfo
            {
                Terminal = new PayloadTerminalInfo
                {
                    Id = terminal.Id,
                    Name = terminal.Name
                },
                TerminalGroup = new PayloadTerminalGroupInfo
                {
                    Id = terminalGroup.Id,
                    Name = terminalGroup.Name
                },
                Restaurant = new PayloadRestaurantInfo
                {
                    Name = restaurant.Name,
                    CompanyName = restaurant.CompanyName,
                    Address = restaurant.Address
                }
            };
        }
    }

    public class PayloadConnectionInfo
    {
        [JsonProperty("terminal_id")]
        public Guid TerminalId { get; set; }

        [JsonProperty("component_name")]
        public string ComponentName { get; set; }
    }

    public class PayloadIIkoInfo
    {
        [JsonProperty("terminal")]
        public PayloadTerminalInfo Terminal { get; set; }

        [JsonProperty("terminal_group")]
        public PayloadTerminalGroupInfo TerminalGroup { get; set; }

        [JsonProperty("restaurant")]
        public PayloadRestaurantInfo Restaurant { get; set; }
    }

    public class PayloadTerminalInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class PayloadTerminalGroupInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// The restaurant carries no id in the payload, unlike the terminal and the terminal group.
    /// </summary>
    public class PayloadRestaurantInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("company_name")]
        public string CompanyName { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
    }

}
