/*
 * Extension output carrying an extra extension type text.
 */
namespace QopsModule
{
    public class QopsExtension : QlikSenseBaseOutputNoId
    {
        public string qopsExtensionType { get; set; }
    }
}
