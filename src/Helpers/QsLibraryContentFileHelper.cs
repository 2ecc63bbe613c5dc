/*
 * Supplies content library entries from files. As the caller enumerates, each given entry gets its
 * Content loaded by the file adapter from its Name and Location, and the same entry object is
 * yielded. A null entry list yields nothing, and Dispose has nothing to release.
 */
using Qlik.Engine;
using Qlik.Sense.Client;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace QopsModule.Helpers
{
    public class QsLibraryContentFileHelper : IDisposable, IQsLibraryContentHelper
    {
        public QsLibraryContentFileHelper(IEnumerable<QsContentLibraryEntry> libraryEntries, IFileAdapter fileAdapter)
        {
            LibraryEntries = libraryEntries;
            FileAdapter = fileAdapter;
        }

        private IFileAdapter FileAdapter { get; }
        private IEnumerable<QsContentLibraryEntry> LibraryEntries { get; }
        public void Dispose()
        {
        }
        public IEnumerable<QsContentLibraryEntry> GetContentLibraryEntries()
        {
            if (LibraryEntries == null)
            {
                yield break;
            }

            foreach (var entry in LibraryEntries)
            {
                Console.WriteLine("Getting library content from file: {0}{1}",entry.Location,entry.Name);

                // The stream is assigned to the caller's entry object, so enumerating a second
                // time loads the content again and replaces the earlier stream.
                entry.Content = FileAdapter.LoadQlikSenseLibraryContent(entry.Name, entry.Location);
                yield return entry;
            }
        }
    }
}
