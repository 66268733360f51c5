// Stand-in for NetOffice's Word Application and Documents: no Word process is started,
// a Document reads and writes the .docx package itself.

using System;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi
{
    public class Application : IDisposable
    {
        public Application()
        {
            Documents = new Documents();
        }

        public WdAlertLevel DisplayAlerts { get; set; }

        public Documents Documents { get; private set; }

        public void Quit(object saveChanges)
        {
            // No Word process to end: documents are never written back to the file they came from.
        }

        public void Dispose()
        {
        }
    }

    public class Documents
    {
        /// <summary>
        /// readOnly and the other flags are ignored here; Word honours them.
        /// </summary>
        public Document Open(object fileName, object confirmConversions, object readOnly, object addToRecentFiles)
        {
            return new Document((string)fileName);
        }
    }
}
