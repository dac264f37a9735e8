// Stand-in for Silverlight's System.Windows: the application that the plug-in starts and the
// element that it shows.
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class StartupEventArgs : EventArgs
    {
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class Application
    {
        public event StartupEventHandler Startup;

        public UIElement RootVisual { get; set; }

        internal void OnStartup()
        {
            if (this.Startup != null)
            {
                this.Startup(this, new StartupEventArgs());
            }
        }
    }

    public class UIElement
    {
        /// <summary>
        /// Each element gets its own Dispatcher here, unlike Silverlight, where all objects on the
        /// UI thread share one.
        /// </summary>
        private readonly Dispatcher dispatcher = new Dispatcher();

        public event RoutedEventHandler Loaded;

        public Dispatcher Dispatcher
        {
            get
            {
                return this.dispatcher;
            }
        }

        internal void OnLoaded()
        {
            if (this.Loaded != null)
            {
                this.Loaded(this, new RoutedEventArgs());
            }
        }
    }
}
