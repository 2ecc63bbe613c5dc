/*
 * Serializable form of the engine's FieldAttributes using the engine's q-prefixed names in JSON
 * and YAML. The type enum is kept as its QixName string: the engine constructor converts it with
 * GetQixName, and QSVariable.GetFieldAttrTypeFromQixName turns it back.
 */
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;
using Qlik.Engine;
using Newtonsoft.Json;

namespace QopsModule
{
    public class QSFieldAttributes
    {
        public QSFieldAttributes()
        {
        }

        [YamlMember(Alias = "qType")]
        [JsonProperty("qType")]
        public string Type { get; set; }

        [YamlMember(Alias = "qnDec")]
        [JsonProperty("qnDec")]
        public int nDec { get; set; }

        [YamlMember(Alias = "qUseThou")]
        [JsonProperty("qUseThou")]
        public int UseThou { get; set; }

        [YamlMember(Alias = "qFmt")]
        [JsonProperty("qFmt")]
        public string Fmt { get; set; }

        [YamlMember(Alias = "qDec")]
        [JsonProperty("qDec")]
        public string Dec { get; set; }

        [YamlMember(Alias = "qThou")]
        [JsonProperty("qThou")]
        public string Thou { get; set; }

        public QSFieldAttributes(Qlik.Engine.FieldAttributes numberPresentation)
        {
            Type = GetQixName(numberPresentation.Type);
            nDec = numberPresentation.nDec;
            UseThou = numberPresentation.UseThou;
            Fmt = numberPresentation?.Fmt;
            Dec = numberPresentation?.Dec;
            Thou = numberPresentation?.Thou;
        }

        /// <summary>
        /// Looks up the enum member by its ToString name. A member without a QixName attribute
        /// gives null; a value matching no named member, whose ToString is then a number, gives
        /// "U".
        /// </summary>
        public static string GetQixName(FieldAttrType fieldAttrType)
        {
            var type = fieldAttrType.GetType();
            var memberInfo = type.GetMember(fieldAttrType.ToString()).FirstOrDefault();
            if (memberInfo != null)
            {
                var attribute = memberInfo.GetCustomAttributes(typeof(QixNameAttribute), false).FirstOrDefault() as QixNameAttribute;

                return attribute?.Name;
            }

            return "U";
        }
    }
}
