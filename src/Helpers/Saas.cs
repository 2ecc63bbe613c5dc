/*
 * Plain property classes that Newtonsoft.Json fills from the cloud REST responses, with names
 * matching the JSON keys. Nullable DateTime members accept a missing or null date. The
 * non-nullable createdAt and updateAt of LegacySaasExtension stay DateTime.MinValue when the key
 * is missing, but an explicit null for them fails deserialization.
 */
using System;
using System.IO;

namespace QopsModule.Helpers
{
    /// <summary>
    /// Attributes of an items-listing entry; LegacyQlikSaasHelper.GetAppIdentifiers reads only id
    /// and name.
    /// </summary>
    public class LegacyResourceattributes
    {
        public string _resourcetype { get; set; }
        public DateTime? createdDate { get; set; }
        public string description { get; set; }
        public string dynamicColor { get; set; }
        public bool hasSectionAccess { get; set; }
        public string id { get; set; }
        public DateTime? lastReloadTime { get; set; }
        public DateTime? modifiedDate { get; set; }
        public string name { get; set; }
        public string originAppId { get; set; }
        public string owner { get; set; }
        public string ownerId { get; set; }
        public bool published { get; set; }
        public string publishTime { get; set; }
        public string spaceId { get; set; }
        public string thumbnail { get; set; }
    }

    /// <summary>
    /// Values above int.MaxValue (2,147,483,647) do not fit and make deserialization fail.
    /// </summary>
    public class LegacyResourcesize
    {
        public int appFile { get; set; }
        public int appMemory { get; set; }
    }

    /// <summary>
    /// One entry of LegacySaasItemsResponse.data, the apps listing.
    /// </summary>
    public class LegacySaasApp
    {
        public string[] actions { get; set; }
        public object[] collectionIds { get; set; }
        public DateTime? createdAt { get; set; }
        public string creatorId { get; set; }
        public string id { get; set; }
        public bool isFavorited { get; set; }
        public LegacyItemLinks links { get; set; }
        public LegacyMeta meta { get; set; }
        public string name { get; set; }
        public string ownerId { get; set; }
        public LegacyResourceattributes resourceAttributes { get; set; }
        public DateTime? resourceCreatedAt { get; set; }
        public object resourceCustomAttributes { get; set; }
        public string resourceId { get; set; }
        public DateTime? resourceReloadEndTime { get; set; }
        public string resourceReloadStatus { get; set; }
        public LegacyResourcesize resourceSize { get; set; }
        public string resourceSubType { get; set; }
        public string resourceType { get; set; }
        public DateTime? resourceUpdatedAt { get; set; }
        public string tenantId { get; set; }
        public DateTime? updatedAt { get; set; }
        public string updaterId { get; set; }
    }

    /// <summary>
    /// Shape of the app create and get responses: CreateAppWithName uses attributes.id and
    /// GetAppOwner uses attributes.ownerId.
    /// </summary>
    public class LegacySaasAppInfo
    {
        public LegacyAttributes attributes { get; set; }
    }

    /// <summary>
    /// One entry of the extensions listing: CreateExtensions compares by name, and
    /// GetExtensionsInfo uses id to build the file URL.
    /// </summary>
    public class LegacySaasExtension
    {
        public string author { get; set; }
        public LegacyBundle bundle { get; set; }
        public bool bundled { get; set; }
        public string checksum { get; set; }
        public DateTime createdAt { get; set; }
        public LegacyDependencies dependencies { get; set; }
        public DateTime? deprecated { get; set; }
        public string description { get; set; }
        public LegacySaasFile file { get; set; }
        public string homepage { get; set; }
        public string icon { get; set; }
        public string id { get; set; }
        public string keywords { get; set; }
        public string license { get; set; }
        public string name { get; set; }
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

    /// <summary>
    /// Pairs a tenant extension with its zip content. The constructor sets the type tag to
    /// QopsCloud, the value QlikCloudFileAdapter.LoadExtensions filters on. Whoever holds File must
    /// close it.
    /// </summary>
    public class LegacySaasExtensionWithFile : QopsExtension
    {
        public LegacySaasExtensionWithFile()
        {
            qopsExtensionType = "QopsCloud";
        }

        public string Id { get; set; }
        public LegacySaasExtension Extension { get; set; }
        public Stream File { get; set; }
    }

    /// <summary>
    /// Has no members, so any JSON under the file key is ignored during deserialization.
    /// </summary>
    public class LegacySaasFile
    { }

    public class LegacySaasItemsResponse
    {
        public LegacySaasApp[] data { get; set; }
        public LegacyLinks links { get; set; }
    }

    public class LegacySelf
    {
        public string href { get; set; }
    }
}
