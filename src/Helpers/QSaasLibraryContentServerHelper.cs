/*
 * Lists the app-specific content library items of a Qlik app as entries that hold the library
 * name, the item URL and the item's content. The library list is read once, at construction. Each
 * item's content is fetched through QlikSaasHelper only as the caller enumerates, and items whose
 * fetch returns null are skipped. Dispose disposes the app that was passed in, so enumeration has
 * to finish before disposal.
 */
using Qlik.Engine;
using System.Collections.Generic;
using System.IO;

namespace QopsModule.Helpers
{
    public class QSaasLibraryContentServerHelper : System.IDisposable, IQsLibraryContentHelper
    {
        public QSaasLibraryContentServerHelper(IApp app, QlikSaasHelper qSaasHelper)
        {
            App = app;
            QSaasHelper = qSaasHelper;
            Libraries = app.GetContentLibraries().Items;
        }

        private IApp App { get; }
        private IEnumerable<ContentLibraryListItem> Libraries { get; }
        private QlikSaasHelper QSaasHelper { get; }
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
                    var items = libraryContents?.Items;
                    // A library whose content list is missing yields no entries instead of
                    // failing.
                    foreach (var item in items ?? new List<StaticContentListItem>())
                    {
                        Stream content = QSaasHelper.GetStaticContentFromUrl(item.Url);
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
