/*
 * Mirrors the JSON shape of an app record from a cloud tenant. The attributes block carries
 * identity, ownership, timestamps, publication, encryption and section-access flags, the origin
 * app and the space, while privileges and create are kept as untyped object arrays.
 */
namespace QopsModule
{
    public class QlikSaasApp
    {
        public Attributes attributes { get; set; }

        public object[] privileges { get; set; }

        public object[] create { get; set; }
    }

    public class Attributes
    {
        public string id { get; set; }

        public string name { get; set; }

        public string description { get; set; }

        public string thumbnail { get; set; }

        /// <summary>
        /// Left as object so whatever JSON value arrives, including null, is kept as given.
        /// </summary>
        public object lastReloadTime { get; set; }

        public System.DateTime createdDate { get; set; }

        public System.DateTime modifiedDate { get; set; }

        public string owner { get; set; }

        public string ownerId { get; set; }

        public string dynamicColor { get; set; }

        public bool published { get; set; }

        public string publishTime { get; set; }

        /// <summary>
        /// Untyped, so any custom JSON content is accepted without a fixed shape.
        /// </summary>
        public object custom { get; set; }

        public bool hasSectionAccess { get; set; }

        public bool encrypted { get; set; }

        public string originAppId { get; set; }

        public bool isDirectQueryMode { get; set; }

        public string usage { get; set; }

        public string _resourcetype { get; set; }

        public string spaceId { get; set; }
    }
}
