/*
 * Wraps a picked file for page script, exposing its name and size while keeping the FileInfo for
 * later reads. Both values are captured once in the constructor. The size comes from opening the
 * file, so a file that cannot be opened makes construction throw.
 */
using System.IO;
using System.Windows.Browser;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class RadUploadSelectedFile
    {
        private string name;
        private long size;
        private FileInfo file;

        public RadUploadSelectedFile(FileInfo file)
        {
            this.file = file;
            this.name = file.Name;

            using (Stream stream = file.OpenRead())
            {
                this.size = stream.Length;
            }
        }

        [ScriptableMember]
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        [ScriptableMember]
        public long Size
        {
            get
            {
                return this.size;
            }
        }

        public FileInfo File
        {
            get
            {
                return this.file;
            }
        }
    }
}
