/*
 * Holds a reload task read from the repository, with custom properties and tags grouped per
 * server, and turns it into the flat task shape used to write it back. ToQrsReloadTask copies
 * every scalar field and expands each grouped value into its own entry.
 */
using Newtonsoft.Json;
using QopsModule.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace QopsModule.Dtos.QlikSense {
    public class ReloadTask : QlikSenseBaseOutputNoId {
        public IEnumerable<QlikSenseProperty> Properties { get; set; }
        /// <summary>
        /// The Id can be set from outside but is readable only inside the assembly.
        /// </summary>
        public string Id { internal get; set; }
        public ShortcutApp app { get; set; }
        public bool enabled { get; set; }
        public bool isManuallyTriggered { get; set; }
        public bool isPartialReload { get; set; }
        public int maxRetries { get; set; }
        /// <summary>
        /// Operational data is left out of JSON and YAML output but is still copied by
        /// ToQrsReloadTask.
        /// </summary>
        [JsonIgnore]
        [YamlDotNet.Serialization.YamlIgnore]
        public Operational operational { get; set; }
        public object privileges { get; set; }
        public string schemaPath { get; set; }
        public int taskSessionTimeout { get; set; }
        public int taskType { get; set; }

        /// <summary>
        /// Each value of each custom property becomes its own entry stamped with its group's
        /// server. For example, a group on server A with property Env ["Dev","Test"] and tags ["x"]
        /// gives two custom properties and one tag, all on A. Null groups, property lists, value
        /// lists and tag lists add nothing.
        /// </summary>
        public QrsReloadTaskFull ToQrsReloadTask() {
            var props = new List<QopsCustomProperty>();
            var tags = new List<Tag>();
            if (Properties != null) { 
                foreach (var property in Properties) {
                    foreach (var prop in property?.customProperties ?? Enumerable.Empty<ExtensionCustomProperty>()) {
                        foreach (var value in prop.values ?? Enumerable.Empty<string>()) {
                            props.Add(new QopsCustomProperty {
                                name = prop.name,
                                value = value,
                                server = property.server
                            });
                        }
                    }

                    foreach (var tag in property?.tags ?? Enumerable.Empty<string>()) {
                        tags.Add(new Tag {
                            Name = tag,
                            server = property.server
                        });
                    }
                }
            }

            return new QrsReloadTaskFull {
                Name = this.Name,
                customProperties = props,
                app = this.app,
                enabled = this.enabled,
                isManuallyTriggered = this.isManuallyTriggered,
                isPartialReload = this.isPartialReload,
                maxRetries = this.maxRetries,
                operational = this.operational,
                privileges = this.privileges,
                schemaPath = this.schemaPath,
                taskSessionTimeout = this.taskSessionTimeout,
                taskType = this.taskType,
                tags = tags,
                Id = this.Id
            };

        }

        /// <summary>
        /// Instance field set when each task is created, so every serialized task carries the major
        /// version.
        /// </summary>
        public string QOpsVersion = QopsVersion.GetMajorVersion();
    }
}
