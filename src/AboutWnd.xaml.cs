/*
 * Shows an about window whose version text is the version of the assembly that contains this
 * window.
 */
using System.Reflection;
using System.Windows;

namespace DRARIZO.UI
{
    public partial class AboutWnd : Window
    {
        public AboutWnd()
        {
            InitializeComponent();
            tbVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
