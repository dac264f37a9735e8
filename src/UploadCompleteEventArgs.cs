/*
 * Event data for UploadComplete that carries nothing; the result is left in
 * Uploader.FinalResponse.
 */
using System;
using System.Windows.Browser;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    [ScriptableType]
    public class UploadCompleteEventArgs : EventArgs
    {
    }
}
