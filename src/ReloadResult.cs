/*
 * Outcome of a reload: app id, name, status and the reload log.
 */
namespace QopsModule
{
    public class ReloadResult : IQlikSenseBaseOutput
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        public string Log { get; set; }
    }
}
