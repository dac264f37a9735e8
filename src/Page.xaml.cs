/*
 * Creates an Uploader once the control has loaded and registers it with the hosting page under the
 * script name "Uploader", so page script can reach its scriptable members.
 */
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;

namespace Telerik.Web.UI.Upload.SilverlightHelper
{
    public partial class Page : UserControl
    {
        private Uploader _uploader;

        public Page()
        {
            this.Loaded += new RoutedEventHandler(this.Page_Loaded);
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this._uploader = new Uploader();
            HtmlPage.RegisterScriptableObject("Uploader", _uploader);
        }
    }
}
