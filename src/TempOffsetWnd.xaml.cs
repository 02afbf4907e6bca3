/*
 * A dialog window that exposes a short Offset dependency property, defaulting to 0, so it can be
 * bound. Its Set button ends the dialog with a true result, and the caller then reads Offset.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRARIZO.UI
{
    public partial class TempOffsetWnd : Window
    {
        #region Dependency Properties (1)

        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.Register("Offset", typeof(short), typeof(TempOffsetWnd),
            new UIPropertyMetadata((short)0)
            );

        #endregion Dependency Properties

        #region Constructors (1)

        public TempOffsetWnd()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Properties (1)

        public short Offset
        {
            get { return (short)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        #endregion Properties

        #region Methods (1)

        // Private Methods (1) 

        private void ButtonSet_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true; on a window that is not modal it throws.
            this.DialogResult = true;
            this.Close();
        }

        #endregion Methods
    }
}
