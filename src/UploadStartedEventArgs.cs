/*
 * Gives handlers of UploadStarted the whole list of selected files and the request body stream. It
 * is raised after the stream opens and before any file part is written. So a handler that writes
 * to StreamOut puts its bytes at the very start of the body, ahead of the first boundary.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Browser;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class UploadStartedEventArgs : ProcessingEventArgs
    {
        private IList<RadUploadSelectedFile> selectedFiles;
        private Stream streamOut;

        public UploadStartedEventArgs(IList<RadUploadSelectedFile> selectedFiles, Stream streamOut)
        {
            this.selectedFiles = selectedFiles;
            this.streamOut = streamOut;
        }

        [ScriptableMember()]
        public IList<RadUploadSelectedFile> SelectedFiles
        {
            get
            {
                return this.selectedFiles;
            }
        }

        [ScriptableMember()]
        public Stream StreamOut
        {
            get
            {
                return this.streamOut;
            }
        }
    }
}
