/*
 * Meets the library content interface for a SaaS app by always returning an empty sequence. The
 * app is only stored, and Dispose does not dispose it, so the caller keeps that responsibility.
 */
using Qlik.Engine;
using System;
using System.Collections.Generic;

namespace QopsModule.Helpers
{
    public class QsLibraryContentSaasHelper : IDisposable, IQsLibraryContentHelper
    {
        public QsLibraryContentSaasHelper(IApp app)
        {
            App = app;
        }

        public Logger Logger;
        public IApp App { get; }
        public void Dispose()
        {
        }

        public IEnumerable<QsContentLibraryEntry> GetContentLibraryEntries()
        {
            return Array.Empty<QsContentLibraryEntry>();
        }
    }
}
