/*
 * Represents a data connection from a cloud tenant, with q-prefixed fields for its architecture,
 * connect statement, log-on mode, credential handling and type, and reports the outcome of an
 * action on it as a QopsActionResult.
 */
using Newtonsoft.Json;

namespace QopsModule
{
    public class QlikSaasDataConnection : QlikSenseBaseOutputNoId, IDataConnection
    {
        /// <summary>
        /// The getter is internal, so code outside the assembly can set Id but not read it;
        /// GetActionResult reads it.
        /// </summary>
        public string Id { internal get; set; }

        public string datasourceID { get; set; }

        public int qArchitecture { get; set; }

        public string qConnectStatement { get; set; }

        public int qLogOn { get; set; }

        [JsonProperty(PropertyName = "qName")]
        public string qName { get; set; }

        public bool qSeparateCredentials { get; set; }

        public string qType { get; set; }

        public string qri { get; set; }

        private string _name = "";
        /// <summary>
        /// Returns the explicitly set name when non-empty, otherwise qName; setting null or an
        /// empty string makes it fall back to qName again.
        /// </summary>
        public string Name {
            get
            {
                if (!string.IsNullOrEmpty(_name))
                {
                    return _name;
                }

                    return qName;
            }
            set => _name = value; }

        public string version { get; set; }

        public QopsActionResult GetActionResult(string status)
        {
            return new QopsActionResult { Id = Id, Name = Name, Status = status };
        }
    }
}
