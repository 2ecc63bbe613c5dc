/*
 * Holds the full record of an app under lowercase property names, with its owner, tags and custom
 * properties; it has no behaviour of its own.
 */
using System;
using System.Collections.Generic;

namespace QopsModule
{
    public class QrsAppFull
    {
        public string appId { get; set; }
        public int availabilityStatus { get; set; }
        /// <summary>
        /// The DateTime fields are not nullable, so one that is never set holds DateTime.MinValue.
        /// </summary>
        public DateTime createdDate { get; set; }
        public IEnumerable<QopsCustomProperty> customProperties { get; set; }
        public string description { get; set; }
        public string dynamicColor { get; set; }
        public long fileSize { get; set; }
        public string id { get; set; }
        public DateTime lastDataDistribution { get; set; }
        public DateTime lastReloadTime { get; set; }
        public string migrationHash { get; set; }
        public string modifiedByUserName { get; set; }
        public DateTime modifiedDate { get; set; }
        public string name { get; set; }
        public QrsOwnerFull owner { get; set; }
        /// <summary>
        /// privileges and stream are typed object, so this class does not fix their structure.
        /// </summary>
        public object privileges { get; set; }
        public bool published { get; set; }
        public DateTime publishTime { get; set; }
        public string savedInProductVersion { get; set; }
        public string schemaPath { get; set; }
        public string sourceAppId { get; set; }
        public object stream { get; set; }
        public IEnumerable<QlikSenseTag> tags { get; set; }
        public string targetAppId { get; set; }
        public string thumbnail { get; set; }
    }
}
