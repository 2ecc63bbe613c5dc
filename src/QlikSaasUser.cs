/*
 * Mirrors a user record from a cloud tenant: identity, status, subject, contact and locale
 * settings, plain role names alongside assigned role and group records, timestamps and a self
 * link. Two pairs of timestamps exist, createdAt and lastUpdatedAt next to created and
 * lastUpdated, each filled from the JSON key of its own name.
 */
using System;

namespace QopsModule
{
    public class QlikSaasUser
    {
        public string id { get; set; }

        public string tenantId { get; set; }

        public string status { get; set; }

        public string subject { get; set; }

        public string name { get; set; }

        public string email { get; set; }

        public string[] roles { get; set; }

        public Assignedrole[] assignedRoles { get; set; }

        public Assignedgroup[] assignedGroups { get; set; }

        public DateTime createdAt { get; set; }

        public DateTime lastUpdatedAt { get; set; }

        public DateTime created { get; set; }

        public DateTime lastUpdated { get; set; }

        /// <summary>
        /// Holds the href of the user's own record under links.self.
        /// </summary>
        public Links links { get; set; }

        public string preferredLocale { get; set; }

        public string preferredZoneinfo { get; set; }

        public string picture { get; set; }

        public string locale { get; set; }

        public string zoneinfo { get; set; }
    }

    public class Links
    {
        public Self self { get; set; }
    }

    public class Self
    {
        public string href { get; set; }
    }

    public class Assignedrole
    {
        public string id { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        public string level { get; set; }
    }

    public class Assignedgroup
    {
        public string id { get; set; }

        public string name { get; set; }
    }
}
