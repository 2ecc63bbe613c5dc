/*
 * Result of an action on an app, convertible to the two reload result shapes.
 */
namespace QopsModule
{
    public class QopsActionResult : IQlikSenseBaseOutput
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Drops Name; only Id and Status carry over.
        /// </summary>
        public DetachedReloadResult GetDetachedReloadResult()
        {
            return new DetachedReloadResult { Id = Id, Status = Status };
        }

        /// <summary>
        /// Log defaults to empty.
        /// </summary>
        public ReloadResult GetReloadResult(string log = "")
        {
            return new ReloadResult { Id = Id, Name = Name, Status = Status, Log = log };
        }
    }
}
