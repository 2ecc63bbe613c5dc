/*
 * Describes an extension as listed by a cloud tenant, with its bundle, checksum, creation and
 * update times, deprecation time, file, keywords, license and source metadata, and sets the
 * inherited extension type to QopsCloud.
 */
using System;

namespace QopsModule
{

    public class QlikSaasExtension : QopsExtension
    {
        /// <summary>
        /// The constructor is private, so other code cannot call new QlikSaasExtension(); every
        /// instance built through it is marked as QopsCloud.
        /// </summary>
        private QlikSaasExtension()
        {
            qopsExtensionType = "QopsCloud";
        }

        public string author { get; set; }

        public Bundle bundle { get; set; }

        public bool bundled { get; set; }

        public string checksum { get; set; }

        public DateTime createdAt { get; set; }

        public object dependencies { get; set; }

        /// <summary>
        /// Nullable, so a missing or null deprecation time stays null instead of becoming a default
        /// date.
        /// </summary>
        public DateTime? deprecated { get; set; }

        public string description { get; set; }

        public object file { get; set; }

        public string homepage { get; set; }

        public string icon { get; set; }

        public string id { get; set; }

        public string keywords { get; set; }

        public string license { get; set; }

        public string preview { get; set; }

        public string qextFilename { get; set; }

        public string qextVersion { get; set; }

        public string repository { get; set; }

        public bool supernova { get; set; }

        public string supplier { get; set; }

        public object[] tags { get; set; }

        public string tenantId { get; set; }

        public string type { get; set; }

        public DateTime updateAt { get; set; }

        public string userId { get; set; }

        public string version { get; set; }
    }

    public class Bundle
    {
        public string description { get; set; }

        public string id { get; set; }

        public string name { get; set; }
    }
}
