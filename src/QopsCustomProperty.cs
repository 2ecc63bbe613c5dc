/*
 * A custom property value bound to a server, convertible to a repository custom property when it
 * matches an existing definition.
 */
using System.Linq;

namespace QopsModule
{
    public class QopsCustomProperty
    {
        Definition _definition;
        public Definition definition { internal get { return _definition; } set { _definition = value; } }

        /// <summary>
        /// Setting the name creates a definition holding it when none exists yet.
        /// </summary>
        public string name { get { return this._definition.name; }  set { if (_definition != null) { _definition.name = value; } else {_definition = new Definition(){name = value};}}}
        public string server { get; set; }
        public string value { get; set; }

        /// <summary>
        /// Returns null when the server is not currentServer, when no definition is found, or when
        /// value is not among its choice values.
        /// </summary>
        public CustomProperty ToQrsCustomProperty(QrsHelper qrsHelper, string currentServer)
        {
            if (this.server != currentServer) return null;

            var existingValidCustomPropertyDefinition = qrsHelper.GetCustomPropertyDefinition(name, value);

            if (existingValidCustomPropertyDefinition != null && existingValidCustomPropertyDefinition.choiceValues.Any(x => x == value))
            {
                return new CustomProperty
                {
                    value = value,
                    definition = existingValidCustomPropertyDefinition
                };
            }

            return null;
        }
    }
}
