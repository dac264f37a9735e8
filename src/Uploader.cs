/*
 * Builds and sends a multipart/form-data POST of the files the user picks, and raises script
 * events along the way so page script can follow the upload or take over parts of the body.
 * OpenDialog fills SelectedFiles, and SendRequest opens the request. RequestStarted then writes
 * one part per file through StreamFile and the Write helpers, closes the body with the final
 * boundary and asks for the reply, which OnResponse reads. OnResponse, and the file-streaming
 * error path, store their outcome in FinalResponse and queue UploadComplete through UIThread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Browser;
using System.Windows.Controls;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class Uploader
    {
        /// <summary>
        /// Multipart separator. When it is empty, Boundary generates one on first read and keeps it
        /// for later requests.
        /// </summary>
        private string boundary = string.Empty;
        /// <summary>
        /// Outcome of the last upload: the reply body, a status text or an error message.
        /// SendRequest resets it to empty.
        /// </summary>
        private string finalResponse = string.Empty;
        private SelectedFilesList selectedFiles;
        /// <summary>
        /// Request body stream, set in RequestStarted; every Write helper writes to it, so they
        /// must only run while it is open.
        /// </summary>
        private Stream streamOut;
        /// <summary>
        /// Request in flight. OnResponse clears it once a reply or an error arrives.
        /// </summary>
        private HttpWebRequest webrequest;
        /// <summary>
        /// Dialog filter text, handed to OpenFileDialog unchanged on the next OpenDialog call.
        /// </summary>
        private string _filter = string.Empty;

        private event EventHandler fileStarted;
        private event EventHandler streamContentType;
        private event EventHandler streamFileContent;
        private event EventHandler streamFileName;
        private event EventHandler<UploadCompleteEventArgs> uploadComplete;
        private event EventHandler uploadStarted;

        #region HTML accessible events
        /// <summary>
        /// Scriptable wrappers so page script can attach handlers. Each forwards add and remove to
        /// its private delegate, which the matching On method raises.
        /// </summary>
        [ScriptableMember]
        public event EventHandler FileStarted
        {
            add { fileStarted += value; }
            remove { fileStarted -= value; }
        }

        [ScriptableMember]
        public event EventHandler StreamContentType
        {
            add { streamContentType += value; }
            remove { streamContentType -= value; }
        }

        [ScriptableMember]
        public event EventHandler StreamFileContent
        {
            add { streamFileContent += value; }
            remove { streamFileContent -= value; }
        }

        [ScriptableMember]
        public event EventHandler StreamFileName
        {
            add { streamFileName += value; }
            remove { streamFileName -= value; }
        }

        [ScriptableMember]
        public event EventHandler<UploadCompleteEventArgs> UploadComplete
        {
            add { uploadComplete += value; }
            remove { uploadComplete -= value; }
        }

        [ScriptableMember]
        public event EventHandler UploadStarted
        {
            add { uploadStarted += value; }
            remove { uploadStarted -= value; }
        }

        #endregion accessible events

        /// <summary>
        /// Read for the Content-Type header and for every boundary line, so the value must not
        /// change during a request or the parts would no longer match the header. A generated value
        /// is a run of dashes followed by a new GUID.
        /// </summary>
        public string Boundary
        {
            get
            {
                if (string.IsNullOrEmpty(this.boundary))
                {
                    this.boundary = "---------------------------" + Guid.NewGuid().ToString();
                }

                return this.boundary;
            }
            set
            {
                this.boundary = value;
            }
        }

        public string FinalResponse
        {
            get
            {
                return this.finalResponse;
            }
            set
            {
                this.finalResponse = value;
            }
        }

        /// <summary>
        /// Created on first access, so callers never see null. OpenDialog, SendRequest and
        /// RequestStarted all work on this same list.
        /// </summary>
        public SelectedFilesList SelectedFiles
        {
            get
            {
                if (this.selectedFiles == null)
                {
                    this.selectedFiles = new SelectedFilesList();
                }

                return this.selectedFiles;
            }
        }

        [ScriptableMember()]
        public void SetFilter(string filter)
        {
            this._filter = filter;
        }

        /// <summary>
        /// Constructing the wrapper opens the file to read its size, so an unreadable file throws
        /// here and is not added.
        /// </summary>
        public void AddFile(FileInfo file)
        {
            this.SelectedFiles.Add(new RadUploadSelectedFile(file));
        }

        [ScriptableMember()]
        public void ClearFiles()
        {
            this.SelectedFiles.Clear();
        }

        /// <summary>
        /// Picks a type from the extension and the first bytes together. A .gif or .jpg file gets
        /// an image type only if its header matches; any other file gets text/plain if its start
        /// looks like text; everything else stays application/octet-stream. For example, photo.jpg
        /// starting FF D8 FF gives image/jpeg, while a .jpg holding text stays octet-stream. The
        /// switch compares exactly, so ".JPG" falls to the default case.
        /// </summary>
        private static string ContentType(FileInfo file)
        {
            string contentType = "application/octet-stream";

            if (!string.IsNullOrEmpty(file.Name))
            {
                // GetExtension returns the extension with its leading dot, such as ".gif", so
                // these cases compare against text with the dot.
                string ext = Path.GetExtension(file.Name);
                switch (ext)
                {
                    case ".gif":
                        if (IsContentImageGif(file))
                            contentType = "image/gif";
                        break;

                    case ".jpg":
                        if (IsContentImageJpg(file))
                            contentType = "image/jpeg";
                        break;

                    default:
                        if (IsContentTextPlain(file))
                            contentType = "text/plain";
                        break;
                }
            }

            return contentType;
        }

        /// <summary>
        /// Raised synchronously while the body is being written, before the file's part is written.
        /// </summary>
        private void OnFileStarted(FileStartedEventArgs e)
        {
            if (this.fileStarted != null)
            {
                this.fileStarted(this, e);
            }
        }

        /// <summary>
        /// Callback of BeginGetResponse. It turns the reply or the error into FinalResponse, then
        /// reports completion through the dispatcher.
        /// </summary>
        private void OnResponse(IAsyncResult asyncResult)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)this.webrequest.EndGetResponse(asyncResult);
            }
            catch (WebException x)
            {
                // An error status such as 413 or 500 comes as an exception that carries the reply.
                response = (HttpWebResponse)x.Response;
                if (response == null)
                {
                    // No reply at all, such as a refused connection: the error is the final response.
                    this.finalResponse = "Web Interface Error: " + x.Message;
                    this.webrequest = null;
                    UIThread.Run(() => this.OnUploadComplete(new UploadCompleteEventArgs()));
                    return;
                }
            }

            // For any status other than 200, the status text plus a hint becomes the result, and
            // the body is not read.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                this.finalResponse = response.StatusDescription;
                this.finalResponse +=
                    "\r\nProbably the length of the upload request exceeded maximum length allowed for destination site";
            }
            else
            {
                // The full body of a successful reply becomes FinalResponse.
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    this.finalResponse = sr.ReadToEnd();
                }
            }

            response.Close();

            this.webrequest = null;

            // FinalResponse is set before this is queued, so handlers of UploadComplete can read
            // it, and the request is cleared before, so they can start the next one.
            UIThread.Run(() => this.OnUploadComplete(new UploadCompleteEventArgs()));
        }

        private void OnStreamContentType(FileStartedEventArgs e)
        {
            if (this.streamContentType != null)
            {
                this.streamContentType(this, e);
            }
        }

        private void OnStreamFileContent(FileStartedEventArgs e)
        {
            if (this.streamFileContent != null)
            {
                this.streamFileContent(this, e);
            }
        }

        private void OnStreamFileName(FileStartedEventArgs e)
        {
            if (this.streamFileName != null)
            {
                this.streamFileName(this, e);
            }
        }

        /// <summary>
        /// Both completion paths reach this through UIThread.Run, so handlers of UploadComplete run
        /// on the dispatcher's thread.
        /// </summary>
        private void OnUploadComplete(UploadCompleteEventArgs e)
        {
            if (this.uploadComplete != null)
            {
                this.uploadComplete(this, e);
            }
        }

        /// <summary>
        /// Raised once per request, after the stream is open and before any part is written.
        /// </summary>
        private void OnUploadStarted(UploadStartedEventArgs e)
        {
            if (this.uploadStarted != null)
            {
                this.uploadStarted(this, e);
            }
        }

        /// <summary>
        /// Callback of BeginGetRequestStream. It writes the whole body, one part per file in list
        /// order, then requests the reply, passing the same context along.
        /// </summary>
        private void RequestStarted(IAsyncResult asyncResult)
        {
            this.streamOut = this.webrequest.EndGetRequestStream(asyncResult);
            RequestStartedContext context = (RequestStartedContext)asyncResult.AsyncState;

            this.OnUploadStarted(new UploadStartedEventArgs(this.SelectedFiles, this.streamOut));

            try
            {
                for (int i = 0; i < this.SelectedFiles.Count; i++)
                {
                    // Part names come from the context and the zero-based file index. For example,
                    // upload ID "U1", row 2 and the third file give "U1_row2_file2".
                    string fileInputID = string.Format("{0}_row{1}_file{2}", context.UploadID, context.RowIndex, i);
                    this.StreamFile(fileInputID, this.SelectedFiles[i]);
                }
            }
            catch (Exception x)
            {
                // A file that can no longer be read, such as one deleted since it was picked, ends
                // the upload: nothing is sent and the error is the final response.
                this.streamOut.Close();
                this.finalResponse = x.Message;
                UIThread.Run(() => this.OnUploadComplete(new UploadCompleteEventArgs()));
                return;
            }

            // The closing boundary goes after the last part even when handlers skipped every part,
            // so the body always ends with a terminator.
            this.WriteContentFinalBoundary();
            // Close Request
            this.streamOut.Close();
            // The body must be closed before BeginGetResponse, because the reply is requested only
            // after the full body has been sent.
            this.streamOut = null;

            // Start Response
            this.webrequest.BeginGetResponse(new AsyncCallback(this.OnResponse), context);
        }

        #region Content Type helper methods

        /// <summary>
        /// Compares the first six bytes, read as ASCII, with the two GIF header signatures. A file
        /// shorter than six bytes yields a shorter string and fails the check.
        /// </summary>
        private static bool IsContentImageGif(FileInfo file)
        {
            int bytesRead;
            byte[] someBytes = LoadSomeFileData(file, 512, out bytesRead);

            string signature = Encoding.ASCII.GetString(someBytes, 0, Math.Min(bytesRead, 6));
            return signature == "GIF87a" || signature == "GIF89a";
        }

        /// <summary>
        /// Checks that the file starts with the JPEG marker bytes FF D8 FF. Fewer than three bytes
        /// read means the file is not treated as a JPEG.
        /// </summary>
        private static bool IsContentImageJpg(FileInfo file)
        {
            int bytesRead;
            byte[] someBytes = LoadSomeFileData(file, 512, out bytesRead);

            return bytesRead >= 3 && someBytes[0] == 0xFF && someBytes[1] == 0xD8 && someBytes[2] == 0xFF;
        }

        /// <summary>
        /// Text when at least one byte was read and none is a control byte other than tab, line
        /// feed, form feed and carriage return.
        /// </summary>
        private static bool IsContentTextPlain(FileInfo file)
        {
            int bytesRead;
            byte[] someBytes = LoadSomeFileData(file, 512, out bytesRead);

            for (int i = 0; i < bytesRead; i++)
            {
                byte b = someBytes[i];
                if ((b < 0x20 || b == 0x7F) && b != '\t' && b != '\n' && b != '\f' && b != '\r')
                {
                    return false;
                }
            }

            // An empty file reads zero bytes, so it counts as not text and keeps
            // application/octet-stream.
            return bytesRead > 0;
        }

        /// <summary>
        /// Opens the file afresh on each call and does a single Read of at most toLoad bytes. The
        /// returned buffer is toLoad long, so callers must use only the first loaded bytes. A
        /// single Read may return fewer bytes than the file holds.
        /// </summary>
        private static byte[] LoadSomeFileData(FileInfo file, int toLoad, out int loaded)
        {
            loaded = 0;

            byte[] buffer = null;
            Stream inStream = null;

            try
            {
                inStream = file.OpenRead();
                buffer = new byte[toLoad];
                loaded = inStream.Read(buffer, 0, toLoad);
            }
            finally
            {
                if (inStream != null)
                {
                    inStream.Close();
                }
            }

            return buffer;
        }
        #endregion

        #region Web request stream helper methods
        /// <summary>
        /// Clears the current selection before showing the dialog, so cancelling leaves no files
        /// selected and returns false. On OK, each file in dialog.Files is added in the order they
        /// are listed.
        /// </summary>
        [ScriptableMember()]
        public bool OpenDialog()
        {
            this.ClearFiles();

            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = this._filter;

            bool answer = dialog.ShowDialog() == true;
            if (answer)
            {
                foreach (FileInfo file in dialog.Files)
                    this.AddFile(file);
            }

            return answer;
        }

        /// <summary>
        /// Sends a Upload Request to the specified URL location
        /// </summary>
        [ScriptableMember()]
        public void SendRequest(string uploadID, int rowIndex, string url)
        {
            // With no selected files, nothing is sent and no event is raised, so UploadComplete
            // does not fire for that call.
            if (this.SelectedFiles.Count > 0)
            {
                // Reset so a result from an earlier upload is not seen while this one runs.
                this.FinalResponse = "";
                try
                {
                    this.webrequest = (HttpWebRequest)HttpWebRequest.Create(new Uri(url));

                    this.webrequest.Method = "POST";
                    this.webrequest.ContentType = "multipart/form-data; boundary=" + this.Boundary;
                    // Returns at once. The body is written later in RequestStarted, which receives
                    // the upload ID and row index through the context.
                    this.webrequest.BeginGetRequestStream(new AsyncCallback(
                        this.RequestStarted), new RequestStartedContext(uploadID, rowIndex, this));
                }
                catch (WebException x)
                {
                    // Errors while creating or starting the request are stored, then rethrown to
                    // the caller without raising UploadComplete.
                    this.FinalResponse = "Web Interface Error: " + x.Message;
                    throw new WebException(this.FinalResponse);
                }
                catch (Exception x)
                {
                    this.FinalResponse = x.Message;
                    throw new Exception(this.FinalResponse);
                }
            }
        }

        /// <summary>
        /// Writes one part: boundary, Content-Disposition, Content-Type, a blank line, the file
        /// bytes and a line break. If a FileStarted handler sets IsProcessed, the whole part is
        /// skipped. If a StreamFileContent handler sets it, only the bytes are skipped and are left
        /// to that handler.
        /// </summary>
        private void StreamFile(string fileInputID, RadUploadSelectedFile file)
        {
            // The same args object goes to FileStarted and to StreamFileContent. IsProcessed is
            // still false at the second event, because a true value would have skipped the part.
            FileStartedEventArgs e = new FileStartedEventArgs(file, this.streamOut);
            this.OnFileStarted(e);
            if (!e.IsProcessed)
            {
                this.WriteContentBoundary();
                this.WriteContentDisposition(fileInputID, file);
                this.WriteContentType(file);
                // This second line break ends the headers with an empty line, since
                // WriteContentType already ended its own line.
                this.WriteContentSeparator();

                this.OnStreamFileContent(e);
                if (!e.IsProcessed)
                {
                    this.StreamFileData(file.File);
                }

                // Ends the part's data, so the next boundary starts on its own line.
                this.WriteContentSeparator();
            }
        }

        /// <summary>
        /// Copies the file into the request in 4096-byte chunks until Read returns zero, so the
        /// whole file is never held in memory. The file is closed even if a read or write throws,
        /// and the exception then reaches the catch in RequestStarted.
        /// </summary>
        private void StreamFileData(FileInfo file)
        {
            Stream streamFile = null;
            try
            {
                byte[] buffer = new byte[4096];
                streamFile = file.OpenRead();
                int bytesRead;
                while ((bytesRead = streamFile.Read(buffer, 0, buffer.Length)) > 0)
                {
                    this.streamOut.Write(buffer, 0, bytesRead);
                }
            }
            finally
            {
                if (streamFile != null)
                {
                    streamFile.Close();
                }
            }
        }

        #region Write Request Content Type
        /// <summary>
        /// Each piece of the body, file names included, is encoded as UTF-8 before it is written.
        /// </summary>
        private void Write(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            this.streamOut.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Formats before writing, so any literal brace in the format text would need doubling.
        /// Only the disposition header uses this overload.
        /// </summary>
        private void Write(string formatString, params object[] arguments)
        {
            string data = string.Format(formatString, arguments);
            this.Write(data);
        }

        /// <summary>
        /// Opens a part with "--", the boundary and CRLF. For example, a boundary B gives the line
        /// "--B".
        /// </summary>
        private void WriteContentBoundary()
        {
            this.Write("--");
            this.Write(this.Boundary);
            this.WriteContentSeparator();
        }

        /// <summary>
        /// The file name is written between quotes as it stands, unless a StreamFileName handler
        /// sets IsProcessed and writes its own name to the stream. The closing quote and the line
        /// break are written in both cases.
        /// </summary>
        private void WriteContentDisposition(string fileInputID, RadUploadSelectedFile file)
        {
            this.Write("Content-Disposition: form-data; name=\"{0}\"; filename=\"", fileInputID);
            FileStartedEventArgs e = new FileStartedEventArgs(file, this.streamOut);
            this.OnStreamFileName(e);
            if (!e.IsProcessed)
            {
                this.Write(file.File.Name);
            }
            this.Write("\"");
            this.WriteContentSeparator();
        }

        /// <summary>
        /// Like a part boundary but with a trailing "--", which marks the end of the multipart
        /// body.
        /// </summary>
        private void WriteContentFinalBoundary()
        {
            this.Write("--");
            this.Write(this.Boundary);
            this.Write("--");
            this.WriteContentSeparator();
        }

        /// <summary>
        /// CRLF, the line ending that multipart bodies use.
        /// </summary>
        private void WriteContentSeparator()
        {
            this.Write("\r\n");
        }

        /// <summary>
        /// As with the file name, a StreamContentType handler that sets IsProcessed writes the type
        /// text itself. Otherwise ContentType inspects the file, which opens it again.
        /// </summary>
        private void WriteContentType(RadUploadSelectedFile file)
        {
            this.Write("Content-Type: ");

            FileStartedEventArgs e = new FileStartedEventArgs(file, this.streamOut);
            this.OnStreamContentType(e);
            if (!e.IsProcessed)
            {
                this.Write(ContentType(file.File));
            }

            this.WriteContentSeparator();
        }
        #endregion

        #endregion
        /// <summary>
        /// Passed as async state from SendRequest to RequestStarted and on to OnResponse. UploadID
        /// and RowIndex build the part names.
        /// </summary>
        private class RequestStartedContext
        {
            private string _uploadID;
            private int _rowIndex;
            private Uploader _uploader;

            public RequestStartedContext(string uploadID, int rowIndex, Uploader uploader)
            {
                this._uploadID = uploadID;
                this._rowIndex = rowIndex;
                this._uploader = uploader;
            }

            public string UploadID
            {
                get { return this._uploadID; }
            }

            public int RowIndex
            {
                get { return this._rowIndex; }
            }

            public Uploader Uploader
            {
                get { return this._uploader; }
            }
        }
    }
}
