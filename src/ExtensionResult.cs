/*
 * Carries an extension's name and status as output without an identifier.
 */
namespace QopsModule
{
    public class ExtensionResult : IQlikSenseBaseOutputNoId
    {
        public string Name { get; set; }

        public string Status { get; set; }
    }
}
