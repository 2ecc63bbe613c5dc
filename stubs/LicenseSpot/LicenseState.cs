// Stand-in for the licence library's usage state of one licence, the record that secure storage
// keeps between runs.
using System;

namespace LicenseSpot.Framework
{
    /// <summary>
    /// The usage state of one licence on this machine.
    /// </summary>
    public class LicenseState
    {
        /// <summary>
        /// When the licence was first used here.
        /// </summary>
        public DateTime FirstUse { get; set; }

        /// <summary>
        /// When the licence was last validated.
        /// </summary>
        public DateTime LastValidation { get; set; }

        /// <summary>
        /// When the licence server last confirmed that the licence is genuine.
        /// </summary>
        public DateTime LastIsGenuine { get; set; }

        /// <summary>
        /// Whether daylight saving time was in force when the state was recorded.
        /// </summary>
        public bool IsDaylightSavingsTime { get; set; }

        /// <summary>
        /// How many times the licence has been used.
        /// </summary>
        public int Uses { get; set; }

        /// <summary>
        /// The connection the licence server issued when it last confirmed the licence, or
        /// <see cref="Guid.Empty"/> when it never did.
        /// </summary>
        public Guid ConnectionId { get; set; }
    }
}
