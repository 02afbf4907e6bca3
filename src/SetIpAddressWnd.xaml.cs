/*
 * Dialog that holds an address string in the Address dependency property, which starts empty.
 * Clicking the set button gives it a true DialogResult and closes it, so a caller whose ShowDialog
 * returns true can then read Address.
 */
using System.Windows;

namespace DRARIZO.UI
{
    public partial class SetIpAddressWnd : Window
    {
        #region Dependency Properties (1)

        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register("Address", typeof(string), typeof(SetIpAddressWnd),
            new UIPropertyMetadata(""));

        #endregion Dependency Properties

        #region Constructors (1)

        public SetIpAddressWnd()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Properties (1)

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        #endregion Properties

        #region Methods (1)

        private void ButtonSet_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        #endregion Methods
    }
}
