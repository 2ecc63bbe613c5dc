/*
 * Reports a local app set operation: name, origin and target app ids, status.
 */
namespace QopsModule
{
    public class SetLocalAppOutput
    {
        public string Name { get; set; }

        public string OriginAppId { get; set; }

        public string Status { get; set; }

        public string TargetAppId { get; set; }
    }
}
