/*
 * A list of selected files whose Count is redeclared as a scriptable member, so page script can
 * read how many files are picked.
 */
using System.Collections.Generic;
using System.Windows.Browser;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class SelectedFilesList : List<RadUploadSelectedFile>
    {
        [ScriptableMember]
        public new int Count
        {
            get
            {
                return base.Count;
            }
        }
    }
}
