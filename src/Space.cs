/*
 * Holds the id, type, owner, tenant, name and description of a cloud tenant's space.
 */
namespace QopsModule
{
    public class Space
    {
        public string id { get; set; }

        public string type { get; set; }

        public string ownerId { get; set; }

        public string tenantId { get; set; }

        public string name { get; set; }

        public string description { get; set; }
    }
}
