/*
 * Holds the snake_case body with a terminal id, component key and device name. It also defines
 * ScreenInfo, a display description whose properties carry no JSON attributes and so keep their C#
 * names.
 */
using Newtonsoft.Json;
using Plugin.App.Models.Config;
using System;

namespace Plugin.App.Models.Tasks
{
    public class AppSubscribePayload
    {
        [JsonProperty("terminal_id")]
        public Guid TerminalId { get; set; }

        [JsonProperty("component_key")]
        public string ComponentKey { get; set; }

        [JsonProperty("device_name")]
        public string DeviceName { get; set; }
    }

    public class ScreenInfo
    {
        public string DeviceName { get; set; }
        public bool Primary { get; set; }
        public string Resolution { get; set; }
        public string Position { get; set; }
        public string Location { get; set; }
    }
}
