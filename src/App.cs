using System.Windows;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    /// <summary>
    /// The application that the plug-in creates: it shows the Page and hands the UI thread's
    /// Dispatcher to UIThread.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            this.Startup += new StartupEventHandler(this.Application_Startup);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new Page();
            UIThread.Dispatcher = this.RootVisual.Dispatcher;
        }
    }
}
