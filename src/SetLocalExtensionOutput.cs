/*
 * Reports a local extension set operation: origin and target names and status.
 */
namespace QopsModule
{
    public class SetLocalExtensionOutput
    {
        public string OriginExtensionName { get; set; }

        public string Status { get; set; }

        public string TargetExtensionName { get; set; }
    }
}
