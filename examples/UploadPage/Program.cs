/*
 * Plays the hosting page from the console: it starts App through PluginHost, fetches the
 * registered uploader, sets the file filter, lets the user pick files and lists them, then sends
 * them and keeps the UI queue running until UploadComplete reports the reply.
 */
using System;
using System.Windows;
using Telerik.Web.UI.Upload.SilverlightHelper;

namespace UploadPage
{
    /// <summary>
    /// Plays the hosting page: starts the plug-in, then does what page script does with
    /// "Uploader". Arguments: uploadID rowIndex url [filter].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            PluginHost host = new PluginHost(new App());
            Uploader uploader = (Uploader)host.GetScriptableObject("Uploader");

            uploader.SetFilter(args.Length > 3 ? args[3] : "All files|*.*");
            if (!uploader.OpenDialog())
            {
                Console.WriteLine("The dialog was cancelled; nothing to send.");
                return;
            }

            Console.WriteLine("{0} file(s):", uploader.SelectedFiles.Count);
            foreach (RadUploadSelectedFile file in uploader.SelectedFiles)
            {
                Console.WriteLine("{0}\t{1} bytes", file.Name, file.Size);
            }

            bool complete = false;
            uploader.UploadComplete += (sender, e) =>
            {
                Console.WriteLine(uploader.FinalResponse);
                complete = true;
            };

            try
            {
                // Too few arguments or a row index that is not a number also lands in the catch
                // below.
                uploader.SendRequest(args[0], int.Parse(args[1]), args[2]);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
                return;
            }

            // UploadComplete runs from this queue, so the program waits here up to five minutes
            // for it.
            host.RunUIQueue(() => complete, TimeSpan.FromMinutes(5));
        }
    }
}
