/*
 * Carries one selected file and the open request body stream to handlers of per-file upload
 * events, along with whether that file is finished. The two subclasses fix that flag: false for a
 * start and true for a completion. Handlers can set the inherited IsProcessed to tell the uploader
 * that they wrote a part themselves.
 */
using System.IO;
using System.Windows.Browser;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class FileUploadEventArgs : ProcessingEventArgs
    {
        private readonly RadUploadSelectedFile file;
        /// <summary>
        /// The request body being written. A handler that sets IsProcessed can write its own bytes
        /// here in place of the default output.
        /// </summary>
        private readonly Stream streamOut;
        private readonly bool uploadFinished;

        public FileUploadEventArgs(RadUploadSelectedFile file, Stream streamOut, bool uploadFinished)
        {
            this.file = file;
            this.streamOut = streamOut;
            this.uploadFinished = uploadFinished;
        }

        public RadUploadSelectedFile File
        {
            get
            {
                return this.file;
            }
        }

        public Stream StreamOut
        {
            get
            {
                return this.streamOut;
            }
        }

        public bool UploadFinished
        {
            get
            {
                return this.uploadFinished;
            }
        }
    }

    [ScriptableType]
    public class FileStartedEventArgs : FileUploadEventArgs
    {
        public FileStartedEventArgs(RadUploadSelectedFile file, Stream streamOut)
            : base(file, streamOut, false)
        {
        }
    }

    [ScriptableType]
    public class FileCompletedEventArgs : FileUploadEventArgs
    {
        public FileCompletedEventArgs(RadUploadSelectedFile file, Stream streamOut)
            : base(file, streamOut, true)
        {
        }
    }
}
