/*
 * Settings shared by all profiles: a default line-ending style, the list of named connection
 * profiles, and the serialization format.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace QopsModule
{
    public class GlobalConfig
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EOLStyle? EolStyle { get; set; }

        public List<QopsConfigProfile> Profiles { get; set; }

        /// <summary>
        /// Defaults to Yaml; QopsConfig copies it only when its own format is unset.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public SerializationType SerializationType { get; set; } = SerializationType.Yaml;
    }
}
