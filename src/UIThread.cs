/*
 * Queues actions onto a shared Dispatcher, which must be assigned before Run is first called.
 */
using System;
using System.Windows.Threading;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    public static class UIThread
    {
        public static Dispatcher Dispatcher { get; set; }

        public static void Run(Action a)
        {
            Dispatcher.BeginInvoke(a);
        }
    }
}
