/*
 * Pairs a cloud extension's metadata with a stream of its file, marked with the QopsCloud
 * extension type.
 */
using System.IO;

namespace QopsModule
{
    public class QlikSaasExtensionWithFile : QopsExtension
    {
        public QlikSaasExtensionWithFile() : base()
        {
            qopsExtensionType = "QopsCloud";
        }

        public QlikSaasExtension Extension { get; set; }
        public Stream File { get; set; }
    }
}
