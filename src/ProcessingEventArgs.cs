/*
 * Event data with a flag that a handler sets when it has handled the step itself.
 */
using System;
using System.Windows.Browser;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class ProcessingEventArgs : EventArgs
    {
        public bool IsProcessed { get; set; }
    }
}
