// Stand-in for the licence library's answer to "is this licence genuine".
namespace LicenseSpot.Framework
{
    /// <summary>
    /// The outcome of a genuineness check.
    /// </summary>
    public enum GenuineResult
    {
        /// <summary>
        /// The licence has been confirmed by the licence server.
        /// </summary>
        Genuine,

        /// <summary>
        /// The licence has not been confirmed.
        /// </summary>
        NotGenuine,
    }
}
