/*
 * Exercises the uploader end to end: each test starts a fresh App through PluginHost, takes the
 * registered Uploader, answers the console file dialog through redirected standard input, and
 * posts to an HttpListener on a free loopback port. Send serves the request on a worker task while
 * the test thread runs the UI queue until UploadComplete has run, so completions and
 * completionThread show how often the event ran and on which thread. Expected bodies are built by
 * Part and compared as Latin-1 text, one character a byte, so binary content round-trips exactly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Browser;
using Telerik.Web.UI.Upload.SilverlightHelper;
using Xunit;

// HtmlPage, UIThread and the console are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SilverlightHelper.Tests
{
    /// <summary>
    /// Each test starts App as the plug-in does and uses the Uploader it registers, as page script
    /// would, against an HttpListener on 127.0.0.1.
    /// </summary>
    public class UploaderTests : IDisposable
    {
        /// <summary>
        /// The uploader appends this to the status text when the reply's status is not 200 OK, as
        /// SendRequestErrorPaths checks for 202 and 500.
        /// </summary>
        private const string Hint = "\r\nProbably the length of the upload request exceeded maximum length allowed for destination site";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder of picked
        /// files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Starting the host raises Startup and Loaded, after which HtmlPage holds the "Uploader"
        /// that the constructor reads.
        /// </summary>
        private readonly PluginHost host = new PluginHost(new App());
        private readonly Uploader uploader;
        /// <summary>
        /// Replaced on each Pick, so it holds only what the latest dialog printed.
        /// </summary>
        private StringWriter prompt;
        /// <summary>
        /// Set on the listener's task in Send; read only after received.Result has waited for that
        /// task.
        /// </summary>
        private string requestContentType;
        /// <summary>
        /// Send resets this to zero, so a count of 1 afterwards means the event ran exactly once
        /// for that send.
        /// </summary>
        private int completions;
        /// <summary>
        /// Compared with the test thread to show the handler ran on the thread that ran RunUIQueue.
        /// </summary>
        private int completionThread;

        public UploaderTests()
        {
            this.uploader = (Uploader)this.host.GetScriptableObject("Uploader");
            this.uploader.UploadComplete += (sender, e) =>
            {
                this.completions++;
                this.completionThread = Environment.CurrentManagedThreadId;
            };
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void StartRegistersUploaderAndSetsTheUIDispatcher()
        {
            // Clears the entry the fixture's host registered, so the next assertion can only pass
            // if the new App registers again.
            HtmlPage.RegisterScriptableObject("Uploader", null);
            App app = new App();

            PluginHost started = new PluginHost(app);

            Assert.IsType<Page>(app.RootVisual);
            Assert.IsType<Uploader>(started.GetScriptableObject("Uploader"));
            // UIThread.Dispatcher is static, so the newest App replaces the one set by the
            // fixture's host.
            Assert.Same(app.RootVisual.Dispatcher, UIThread.Dispatcher);
        }

        [Fact]
        public void OpenDialogPicksFilesForScript()
        {
            this.uploader.SetFilter("Text files|*.txt");

            // b.txt is empty; its Size of 0 below shows that empty files are still picked.
            Assert.True(this.Pick(this.NewFile("a.txt", "hello"), this.NewFile("b.txt", "")));

            Assert.Contains("Text files|*.txt", this.prompt.ToString());
            Assert.Equal(2, this.uploader.SelectedFiles.Count);
            Assert.Equal("a.txt", this.uploader.SelectedFiles[0].Name);
            Assert.Equal(5, this.uploader.SelectedFiles[0].Size);
            Assert.Equal("b.txt", this.uploader.SelectedFiles[1].Name);
            Assert.Equal(0, this.uploader.SelectedFiles[1].Size);
            this.uploader.ClearFiles();
            Assert.Equal(0, this.uploader.SelectedFiles.Count);
        }

        [Fact]
        public void DialogWithoutFilesAnswersFalseAndDropsEarlierPicks()
        {
            string file = this.NewFile("a.txt", "hello");

            // A dialog given no paths answers false, and SelectedFiles is emptied rather than
            // keeping the earlier pick.
            Assert.True(this.Pick(file));
            Assert.False(this.Pick());
            Assert.Equal(0, this.uploader.SelectedFiles.Count);

            Assert.True(this.Pick(file));
            // The dialog refuses a path that names no file, so nothing is picked and the answer is
            // false as well.
            Assert.False(this.Pick(Path.Combine(this.folder, "missing.txt")));
            Assert.Equal(0, this.uploader.SelectedFiles.Count);
        }

        [Fact]
        public void SendRequestPostsOnePartPerFile()
        {
            // Bytes 0, 1 and 255 and a trailing zero check that file data is copied byte for byte.
            this.Pick(this.NewFile("a.bin", "\0\u0001\u00ff"), this.NewFile("b.bin", "xyz\0"));

            string body = this.Send(200, "received");

            Assert.Equal("multipart/form-data; boundary=" + this.uploader.Boundary, this.requestContentType);
            Assert.Equal(
                this.Part(0, "a.bin", "application/octet-stream", "\0\u0001\u00ff")
                + this.Part(1, "b.bin", "application/octet-stream", "xyz\0")
                + "--" + this.uploader.Boundary + "--\r\n",
                body);
            Assert.Equal("received", this.uploader.FinalResponse);
            Assert.Equal(1, this.completions);
            Assert.Equal(Environment.CurrentManagedThreadId, this.completionThread);
        }

        [Fact]
        public void SendRequestErrorPaths()
        {
            // No files: nothing is sent, so not even a bad URL is noticed, and no event is raised.
            this.uploader.FinalResponse = "earlier";
            // SendRequest returns without throwing; RunUIQueue with a zero timeout then answers
            // false at once because nothing is queued.
            this.uploader.SendRequest("up1", 2, "not a url");
            Assert.False(this.host.RunUIQueue(() => this.completions > 0, TimeSpan.Zero));
            Assert.Equal("earlier", this.uploader.FinalResponse);

            // A bad URL: the error is in FinalResponse and thrown.
            this.Pick(this.NewFile("a.bin", "\0"));
            // The thrown message equals FinalResponse, so script reads the same text the caller
            // catches.
            Exception thrown = Assert.ThrowsAny<Exception>(() => this.uploader.SendRequest("up1", 2, "not a url"));
            Assert.NotEmpty(this.uploader.FinalResponse);
            Assert.Equal(this.uploader.FinalResponse, thrown.Message);

            // A success status other than OK: the status text and the hint, not the reply.
            this.Send(202, "ignored");
            Assert.Equal("Accepted" + Hint, this.uploader.FinalResponse);

            // An error status: the same, and UploadComplete is still raised.
            this.Send(500, "ignored");
            Assert.Equal("Internal Server Error" + Hint, this.uploader.FinalResponse);

            // No reply at all: the error is in FinalResponse, and UploadComplete is still raised.
            this.completions = 0;
            // The port from FreeUrl has no listener, so the connection fails, and the failure
            // still reaches UploadComplete once the UI queue runs.
            this.uploader.SendRequest("up1", 2, this.FreeUrl());
            Assert.True(this.host.RunUIQueue(() => this.completions > 0, TimeSpan.FromSeconds(30)));
            Assert.StartsWith("Web Interface Error: ", this.uploader.FinalResponse);
        }

        [Fact]
        public void HandlersWriteTheirPartsInPlace()
        {
            this.Pick(this.NewFile("one.bin", "\0one"), this.NewFile("skip.bin", "\0skip"), this.NewFile("two.bin", "\0two"));
            // StreamOut accepts bytes before the first part, as the expected body's preamble
            // shows.
            this.uploader.UploadStarted += (sender, e) => Write(((UploadStartedEventArgs)e).StreamOut, "preamble\r\n");
            // skip.bin is marked processed with nothing written, so its whole part, headers
            // included, is left out, while two.bin keeps index 2 from its place among the picks.
            this.uploader.FileStarted += (sender, e) => Process(e, "skip.bin", null);
            // Each handler replaces one piece of one.bin's part, the file name, content type and
            // data, and marks it processed so the default is not written.
            this.uploader.StreamFileName += (sender, e) => Process(e, "one.bin", "renamed.bin");
            this.uploader.StreamContentType += (sender, e) => Process(e, "one.bin", "x/custom");
            this.uploader.StreamFileContent += (sender, e) => Process(e, "one.bin", "own data");

            string body = this.Send(200, "received");

            Assert.Equal(
                "preamble\r\n"
                + this.Part(0, "renamed.bin", "x/custom", "own data")
                + this.Part(2, "two.bin", "application/octet-stream", "\0two")
                + "--" + this.uploader.Boundary + "--\r\n",
                body);
        }

        [Fact]
        public void ContentTypeFollowsNameAndFirstBytes()
        {
            // Columns are the file name, its content one byte a character, and the expected type:
            // short GIF or JPEG headers (d, e), an escape byte (g) or an empty file (h) give
            // application/octet-stream even for a .txt name, while tab, CR, LF and form feed still
            // count as text (f).
            string[,] cases =
            {
                { "a.gif", "GIF89a\u0001\0", "image/gif" },
                { "b.gif", "GIF87a", "image/gif" },
                { "c.jpg", "\u00ff\u00d8\u00ff\u00e0\0", "image/jpeg" },
                { "d.gif", "GIF8", "application/octet-stream" },
                { "e.jpg", "\u00ff\u00d8", "application/octet-stream" },
                { "f.txt", "one\r\n\ttwo\f", "text/plain" },
                { "g.bin", "text\u001b[0m", "application/octet-stream" },
                { "h.txt", "", "application/octet-stream" },
            };
            string[] paths = new string[cases.GetLength(0)];
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i] = this.NewFile(cases[i, 0], cases[i, 1]);
            }

            this.Pick(paths);
            string body = this.Send(200, "received");

            for (int i = 0; i < paths.Length; i++)
            {
                // Each part is checked on its own, with i as the file's index in the part's field
                // name.
                Assert.Contains(this.Part(i, cases[i, 0], cases[i, 2], cases[i, 1]), body);
            }
        }

        /// <summary>
        /// For the named file only: writes the text, when there is any, and sets IsProcessed.
        /// </summary>
        private static void Process(EventArgs e, string fileName, string text)
        {
            // Every handler that calls this passes FileStartedEventArgs, so the cast holds for
            // FileStarted and each Stream* event used above.
            FileStartedEventArgs args = (FileStartedEventArgs)e;
            if (args.File.Name == fileName)
            {
                if (text != null)
                {
                    Write(args.StreamOut, text);
                }

                // With text null nothing is written, so the file's part is dropped, as skip.bin
                // shows.
                args.IsProcessed = true;
            }
        }

        private static void Write(Stream stream, string text)
        {
            // Latin-1 maps each character from 0 to 255 to one byte, so test strings stand for raw
            // bytes.
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The part that the uploader writes for a file; data is one byte a character.
        /// </summary>
        private string Part(int index, string fileName, string contentType, string data)
        {
            // The field name joins uploadID, "_row", the row index, "_file" and the file's index;
            // Send uses up1 and row 2, giving up1_row2_file0 for the first file.
            return "--" + this.uploader.Boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"up1_row2_file" + index + "\"; filename=\"" + fileName + "\"\r\n"
                + "Content-Type: " + contentType + "\r\n\r\n"
                + data + "\r\n";
        }

        private string NewFile(string name, string data)
        {
            string path = Path.Combine(this.folder, name);
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(data));
            return path;
        }

        /// <summary>
        /// Answers the dialog on standard input, one path a line.
        /// </summary>
        private bool Pick(params string[] paths)
        {
            // With no paths the input is a single empty line, which ends the dialog at once with
            // nothing picked.
            Console.SetIn(new StringReader(string.Join("\n", paths) + "\n"));
            // Captures the dialog's prompt and any "No such file" line for the assertions.
            Console.SetOut(this.prompt = new StringWriter());
            return this.uploader.OpenDialog();
        }

        /// <summary>
        /// A URL on 127.0.0.1 whose port nothing listens on.
        /// </summary>
        private string FreeUrl()
        {
            // Port 0 lets the system choose a free port; stopping the probe releases it before the
            // URL is used.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            return url;
        }

        /// <summary>
        /// Sends the picked files as "up1", row 2, to a listener that answers with the status and
        /// reply, runs the UI queue until UploadComplete has run, and returns the body received,
        /// one character a byte.
        /// </summary>
        private string Send(int status, string reply)
        {
            string url = this.FreeUrl();
            this.completions = 0;

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // GetContext blocks until a request arrives, so the listener serves on a worker
                // task while this thread sends and then runs the UI queue.
                Task<string> received = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    this.requestContentType = context.Request.ContentType;
                    // Read as Latin-1 so each byte becomes one character, matching how Part and
                    // NewFile encode the expected data.
                    string body = new StreamReader(context.Request.InputStream, Encoding.Latin1).ReadToEnd();
                    context.Response.StatusCode = status;
                    Write(context.Response.OutputStream, reply);
                    // Closing the response ends it, so the uploader can read the status and reply
                    // and finish.
                    context.Response.Close();
                    return body;
                });

                // The prefix matches every path below it, so the added "upload" still reaches this
                // listener.
                this.uploader.SendRequest("up1", 2, url + "upload");

                // If UploadComplete has not run within thirty seconds the assertion fails here,
                // before the wait on received.
                Assert.True(this.host.RunUIQueue(() => this.completions > 0, TimeSpan.FromSeconds(30)));
                // Result blocks until the listener's task returns the body and rethrows its
                // failure wrapped in an AggregateException.
                return received.Result;
            }
        }
    }
}
