/*
 * Mirrors an item record from a cloud tenant's item listing: the item's own identity, creator,
 * updater, owner, tenant and timestamps, plus the underlying resource's type, id, times,
 * attributes and size. Resourceattributes repeats app-level fields, and Resourcesize holds the
 * app's file and memory sizes as doubles.
 */
using System;

namespace QopsModule
{
    public class QlikSaasItem
    {
        public string name { get; set; }

        public string description { get; set; }

        public string thumbnailId { get; set; }

        public Resourceattributes resourceAttributes { get; set; }

        /// <summary>
        /// Untyped so any custom attribute JSON is accepted as it arrives.
        /// </summary>
        public object resourceCustomAttributes { get; set; }

        public DateTime resourceUpdatedAt { get; set; }

        public string resourceType { get; set; }

        public string resourceId { get; set; }

        public DateTime resourceCreatedAt { get; set; }

        public string id { get; set; }

        public DateTime createdAt { get; set; }

        public DateTime updatedAt { get; set; }

        public string creatorId { get; set; }

        public string updaterId { get; set; }

        public string tenantId { get; set; }

        public bool isFavorited { get; set; }

        public string ownerId { get; set; }

        public Resourcesize resourceSize { get; set; }
    }

    public class Resourceattributes
    {
        public string _resourcetype { get; set; }

        public DateTime createdDate { get; set; }

        public bool hasSectionAccess { get; set; }

        public string id { get; set; }

        public bool isDirectQueryMode { get; set; }

        public DateTime modifiedDate { get; set; }

        public string name { get; set; }

        public string owner { get; set; }

        public string ownerId { get; set; }

        public bool published { get; set; }

        public string usage { get; set; }
    }

    public class Resourcesize
    {
        public double appFile { get; set; }

        public double appMemory { get; set; }
    }
}
