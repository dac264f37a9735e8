// Stand-in for the browser plug-in's side: what the hosting page and its script get to do.
using System.Windows.Browser;

namespace System.Windows
{
    public class PluginHost
    {
        private readonly Application application;

        /// <summary>
        /// Starts the application as the plug-in does: Startup, then Loaded on its RootVisual.
        /// </summary>
        public PluginHost(Application application)
        {
            this.application = application;
            application.OnStartup();
            application.RootVisual.OnLoaded();
        }

        /// <summary>
        /// What page script reaches under the name given to HtmlPage.RegisterScriptableObject.
        /// </summary>
        public object GetScriptableObject(string name)
        {
            return HtmlPage.ScriptableObjects[name];
        }

        /// <summary>
        /// Makes the calling thread the UI thread: runs the UI queue until done answers true.
        /// </summary>
        public bool RunUIQueue(Func<bool> done, TimeSpan timeout)
        {
            return this.application.RootVisual.Dispatcher.Run(done, timeout);
        }
    }
}
