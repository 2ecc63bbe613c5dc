/*
 * Holds one content library item: its content stream, its library location and its name.
 */
using Qlik.Engine;
using System.IO;

namespace QopsModule.Helpers
{
    public class QsContentLibraryEntry
    {
        public Stream Content { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
    }
}
