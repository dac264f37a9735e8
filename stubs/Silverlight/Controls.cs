// Stand-in for Silverlight's System.Windows.Controls: the user control base and a console file
// dialog.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Controls
{
    public class UserControl : UIElement
    {
        /// <summary>
        /// Stands in for the method that Silverlight's build generates from the control's XAML.
        /// Page.xaml holds only an empty Grid that nothing reads, so there is nothing to load.
        /// </summary>
        protected void InitializeComponent()
        {
        }
    }

    /// <summary>
    /// Asks on the console: prints a prompt showing Filter, then reads paths from standard input,
    /// one a line, up to an empty line or the end of input (after the first file unless
    /// Multiselect is set).
    /// </summary>
    public class OpenFileDialog
    {
        private readonly List<FileInfo> files = new List<FileInfo>();

        public bool Multiselect { get; set; }

        public string Filter { get; set; }

        public IEnumerable<FileInfo> Files
        {
            get
            {
                return this.files;
            }
        }

        /// <summary>
        /// True when at least one file was given; a path that names no file is refused.
        /// </summary>
        public bool? ShowDialog()
        {
            this.files.Clear();
            Console.WriteLine("Choose files ({0}), one path a line, an empty line to end:", this.Filter);
            string path;
            while ((this.Multiselect || this.files.Count == 0) && !string.IsNullOrEmpty(path = Console.ReadLine()))
            {
                if (File.Exists(path))
                {
                    this.files.Add(new FileInfo(path));
                }
                else
                {
                    Console.WriteLine("No such file: {0}", path);
                }
            }

            return this.files.Count > 0;
        }
    }
}
