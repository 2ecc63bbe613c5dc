/*
 * Flattens the per-server property sets attached to a data connection into the flat
 * custom-property and tag lists of a QrsDataConnectionFull, and copies the base connection fields
 * across unchanged. Each custom property value and each tag becomes its own entry, stamped with
 * the server it came from.
 */
using System.Collections.Generic;
using System.Linq;

namespace QopsModule
{
    public class DataConnection : QrsDataConnectionInfo
    {
        public IEnumerable<QlikSenseProperty> Properties { get; set; }

        public QrsDataConnectionFull ToQrsDataConnection()
        {
            List<QopsCustomProperty> prop = new List<QopsCustomProperty>();
            List<Tag> tags = new List<Tag>();
            // A null Properties gives empty lists. For example, one property set whose custom
            // property Env holds Dev and Test yields two QopsCustomProperty entries, both named
            // Env, with that set's server.
            foreach (var item in Properties ?? Enumerable.Empty<QlikSenseProperty>())
            {
                foreach (var custom in item.customProperties)
                {
                    foreach (var val in custom.values)
                    {
                        prop.Add(new QopsCustomProperty { name = custom.name, value = val, server = item.server });
                    }
                }

                foreach (var tag in item.tags)
                {
                    tags.Add(new Tag { Name = tag, server = item.server });
                }
            }

            return new QrsDataConnectionFull
            {
                Name = Name,
                CustomProperties = prop,
                Architecture = Architecture,
                ConnectionString = ConnectionString,
                Id = Id,
                LogOn = LogOn,
                SchemaPath = SchemaPath,
                ModifiedDate = ModifiedDate,
                Owner = Owner,
                Type = Type,
                Username = Username,
                Tags = tags
            };
        }

        /// <summary>
        /// Filled from the major version each time an instance is constructed.
        /// </summary>
        public string QOpsVersion = QopsVersion.GetMajorVersion();
    }
}
