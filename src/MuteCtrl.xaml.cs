/*
 * Shows a slot's mute state as a colored fill and its lock state as an indicator, updating both
 * from dependency property changes. A left click toggles mute across the associated portables of
 * the Slot in the DataContext. TRXInfo is a window that only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DRARIZO;
 
namespace DRARIZO.UI
{
    public partial class MuteCtrl : UserControl
    {
        // dependency properties
 
        public static readonly DependencyProperty MutedProperty = DependencyProperty.Register("Muted", typeof(MuteStatus?), typeof(MuteCtrl), new UIPropertyMetadata(MuteStatus.Unmuted));
        /// <summary>
        /// Nullable so that an unset or unknown status can be bound; the color switch treats null
        /// the same as Unmuted.
        /// </summary>
        public MuteStatus? Muted { get { return (MuteStatus?)GetValue(MutedProperty); } set { SetValue(MutedProperty, value); } }
 
        public static readonly DependencyProperty LockedProperty = DependencyProperty.Register("Locked", typeof(bool), typeof(MuteCtrl), new UIPropertyMetadata(false));
        public bool Locked { get { return (bool)GetValue(LockedProperty); } set { SetValue(LockedProperty, value); } }
 
        // constructor
        public MuteCtrl()
        {
            InitializeComponent();
        }
 
        // override property change handler
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == MutedProperty)
            {
                switch (Muted)
                {
                    case null:
                    case MuteStatus.Unmuted:        muted1.Fill = Brushes.White; break; // normal
                    case MuteStatus.MuteInProgress: muted1.Fill = Brushes.Yellow; break; // in progress
                    case MuteStatus.Muted:          muted1.Fill = Brushes.Red; break; // muted
                }
            }
 
            if (e.Property == LockedProperty)
            {
                // Hidden rather than Collapsed keeps the indicator's layout space reserved, so the
                // control does not reflow when the lock toggles.
                LockedIndicator.Visibility = ((bool)e.NewValue) ? Visibility.Visible : Visibility.Hidden;
            }
 
            // Calling the base last keeps normal property-change handling after the visuals are
            // updated.
            base.OnPropertyChanged(e);
        }
 
        private void MuteClick(object sender, MouseButtonEventArgs e)
        {
            var s = DataContext as Slot;
            if (s == null || e.ChangedButton != MouseButton.Left) return;
 
            // Only a fully Muted slot is unmuted. Unmuted, MuteInProgress or null all lead to
            // Mute. Portables whose SyncStatus is not Associated are left untouched either way.
            if (s.Muted == MuteStatus.Muted) { foreach (var p in s.Portables) if (p.SyncStatus == SyncStatus.Associated) p.Unmute(); } // unmute all portables of slot
            else foreach (var p in s.Portables) if(p.SyncStatus == SyncStatus.Associated) p.Mute();
        }
    }
 
    public partial class TRXInfo : Window
    {
        public TRXInfo()
        {
            InitializeComponent();
        }
    }
}
