/*
 * Pairs a profile name with its stored connection settings.
 */
namespace QopsModule
{
    public class QopsConfigProfile
    {
        public QopsProfile Profile { get; set; }
        public string ProfileName { get; set; }
    }
}
