// Stand-in for the licence library's validation input: the licence file a licence is read from.
namespace LicenseSpot.Framework
{
    /// <summary>
    /// What a licence is validated from.
    /// </summary>
    public class LicenseValidationInfo
    {
        /// <summary>
        /// The licence file to read the licence from.
        /// </summary>
        public LicenseFile LicenseFile { get; set; }
    }
}
