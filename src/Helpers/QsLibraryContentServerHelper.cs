/*
 * Lists the app-specific content library items of a Qlik app as entries that hold the library
 * name, the item URL and the item's content, fetched through QrsHelper. The library list is
 * captured once, at construction. Content is fetched lazily during enumeration, and items whose
 * fetch returns null are skipped. Dispose disposes the given app, so enumeration must finish
 * first.
 */
using Qlik.Engine;
using System.Collections.Generic;
using System.IO;

namespace QopsModule.Helpers
{
    public class QsLibraryContentServerHelper : System.IDisposable, IQsLibraryContentHelper
    {
        public QsLibraryContentServerHelper(IApp app, QrsHelper qrsHelper)
        {
            App = app;
            QrsHelper = qrsHelper;
            Libraries = app.GetContentLibraries().Items;
        }

        private IApp App { get; }
        private IEnumerable<ContentLibraryListItem> Libraries { get; }
        private QrsHelper QrsHelper { get; }
        public void Dispose()
        {
            App.Dispose();
        }

        public IEnumerable<QsContentLibraryEntry> GetContentLibraryEntries()
        {
            foreach (var lib in Libraries)
            {
                if (lib.AppSpecific)
                {
                    var libraryContents = App.GetLibraryContent(lib.Name);
                    // A library with no content list is treated as empty rather than failing the
                    // loop.
                    var items = libraryContents?.Items ?? new List<StaticContentListItem>();
                    foreach (var item in items)
                    {
                        Stream content = QrsHelper.GetStaticContentFromUrl(item.Url);
                        if (content != null)
                        {
                            yield return new QsContentLibraryEntry
                            {
                                Location = lib.Name,
                                Name = item.Url,
                                Content = content
                            };
                        }
                    }
                }
            }
        }
    }
}
