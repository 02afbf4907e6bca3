/*
 * Turns mouse and context-menu events on a slot view into calls on Slot, Portable and TRXStack
 * objects. Most handlers read the DataContext of the clicked element rather than of the control,
 * so one handler serves both the slot row and the portable rows inside it. Actions on a slot fan
 * out to its portables, usually only those whose SyncStatus is Associated. TRX-level commands go
 * through GetConnectedStack and do nothing unless the slot's stack is connected. DebugView and
 * Metering are set once in the constructor, and AdvancedView is left for bindings to set.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace DRARIZO.UI
{
	/// <summary>
	/// Interaction logic for SlotCtrl.xaml
	/// </summary>
	public partial class SlotCtrl : UserControl
	{
		public SlotCtrl()
		{
			InitializeComponent();

			// show debug info
			DebugView = Portable.DebugView;
			// Metering is on when the lowercased process command line contains "metering"
			// anywhere, so an argument such as -Metering or /METERING enables it.
			Metering = Environment.CommandLine.ToLower().Contains("metering");
		}

		//*****************************************************************************************

		#region Context Menu

		private void Link_Click(object sender, RoutedEventArgs e)
		{
			var slot = DataContext as Slot;
			if(slot == null) return;

			slot.Link();
		}

		private void Unlink_Click(object sender, RoutedEventArgs e)
		{
			// The sender's DataContext is used so this works from a portable entry too. When it is
			// a Portable, that portable's Slot replaces the slot lookup.
			var slot = (sender as FrameworkElement).DataContext as Slot;

			var portable = (sender as FrameworkElement).DataContext as Portable;
			if(portable != null) slot = portable.Slot;

			if(slot != null) {
				var confirm = MessageBox.Show("Do you really want to unlink the slot?",
				                              "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if(confirm != MessageBoxResult.Yes) return;

				slot.Unlink();
			}
		}

		private void OnGainUp(object sender, MouseButtonEventArgs e)
		{
			var slot = DataContext as Slot;
			if(slot == null) return;
			
			int gain;
			// A null gain counts as 0, and nothing happens at 72 or above. For example, null
			// becomes 1 and then 8, 8 becomes 9, and 71 becomes 72.
			if(slot.Gain == null || slot.Gain < 72) {
				gain = (slot.Gain ?? 0) + 1;

				// skip inaudible levels
				if(gain < 8) gain = 8;

				if(gain > 72) gain = 72;
				
				slot.SetGain(gain);
			}
		}

		private void OnGainDown(object sender, MouseButtonEventArgs e)
		{
			var slot = DataContext as Slot;
			if(slot == null) return;
			
			int gain;
			// Comparisons with a null gain are false, so a null gain does nothing. Everything
			// below 8 drops to 0: 9 becomes 8, 8 becomes 7 and then 0, and 0 becomes -1 and then
			// 0, which is sent again as 0.
			if(slot.Gain > 0 || slot.Gain == 0) {
				gain = (slot.Gain ?? 0) - 1;

				// skip inaudible levels
				if(gain < 8) gain = 0;

				if(gain > 72) gain = 72;
				
				slot.SetGain(gain);
			}
		}

		private void OnSlotLink(object sender, MouseButtonEventArgs e)
		{
			var slot = DataContext as Slot;
			if(slot == null) return;

			slot.Link();
		}

		private void Mute_Click(object sender, EventArgs e)
		{
			var dc = (sender as FrameworkElement).DataContext;

			// The Portable case toggles its own mute whatever its sync status.
			if(dc is Portable) {
				var portable = (Portable)dc;
				if(portable.Muted != MuteStatus.Muted)
					portable.Mute();
				else
					portable.Unmute();
			}

			if(dc is Slot) {
				var slot = (Slot)dc;
				// The decision uses the slot's aggregate Muted value, so any state other than
				// Muted mutes every associated portable. Only a fully Muted slot unmutes them.
				if(slot.Muted != MuteStatus.Muted) {
					foreach(var portable in slot.Portables)
						if(portable.SyncStatus == SyncStatus.Associated) portable.Mute();
				} else {
					foreach(var portable in slot.Portables)
						if(portable.SyncStatus == SyncStatus.Associated) portable.Unmute();
				}
			}
		}

		/// <summary>
		/// Get the TRXStack to which the current RX may be connected.
		/// </summary>
		/// <returns>null if no.</returns>
		TRXStack GetConnectedStack()
		{
			// The command applies to this control's slot, not to the sender's DataContext.
			var slot = DataContext as Slot;
			if(slot == null) return null;

			var stack = slot.Stack;
			// slot.Stack is dereferenced without a null check.
			if(!stack.IsConnected) return null;

			return stack;
		}

		private void OnSetIPAddress(object sender, RoutedEventArgs e)
		{
			var stack = GetConnectedStack();
			if(stack == null) return;

			var wnd = new SetIpAddressWnd();
			wnd.Address = stack.Address.ToString();
			
			// ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null)
			// stops here.
			if(wnd.ShowDialog() != true) return;

			// did the user actually change anything?
			if(wnd.Address == stack.Address.ToString()) return;
			
			// set the address
			IPAddress addr;
			// Text that is not a valid IP address is dropped without any message.
			if(!IPAddress.TryParse(wnd.Address, out addr)) return;
			stack.SetIpAddress(addr);
		}

		private void OnSetWLanChannel(object sender, RoutedEventArgs e)
		{
			var stack = GetConnectedStack();
			if(stack == null) return;

			new SetWLanChannelWnd{DataContext = stack}.ShowDialog();
		}

		private void OnRefreshUI(object sender, RoutedEventArgs e)
		{
			var stack = GetConnectedStack();
			if(stack == null) return;

			// Clears the connection flags of the first two TRX entries and sets the last-packet
			// time to DateTime.MinValue. This makes the stack look as if nothing has ever been
			// received from it.
			stack.TRX[0].IsConnected = false;
			stack.TRX[1].IsConnected = false;
			stack._LastPacketReceived = DateTime.MinValue;
		}

		private void OnFactoryReset(object sender, RoutedEventArgs e)
		{
			var stack = GetConnectedStack();
			if(stack == null) return;

			var rec = MessageBox.Show("This will restore all default settings on the TRX."
			                          + "\nAre you sure?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
			// Any answer other than Yes, including closing the box, leaves the TRX untouched.
			if(rec == MessageBoxResult.Yes) stack.FactoryReset();
		}

		private void OnViewInfo(object sender, RoutedEventArgs e)
		{
			var stack = GetConnectedStack();
			if(stack == null) return;

			new TRXInfo{DataContext = stack}.ShowDialog();
		}

		#endregion

		//*****************************************************************************************

		#region Properties

		public bool DebugView
		{
			get { return (bool)GetValue(DebugViewProperty); }
			set { SetValue(DebugViewProperty, value); }
		}

		/// <summary>
		/// All three view flags are dependency properties with a default of false, so XAML can bind
		/// to them and be notified when they change.
		/// </summary>
		public static readonly DependencyProperty DebugViewProperty =
						DependencyProperty.Register("DebugView", typeof(bool), typeof(SlotCtrl), new UIPropertyMetadata(false));

		public bool Metering
		{
			get { return (bool)GetValue(MeteringProperty); }
			set { SetValue(MeteringProperty, value); }
		}

		public static readonly DependencyProperty MeteringProperty =
						DependencyProperty.Register("Metering", typeof(bool), typeof(SlotCtrl), new UIPropertyMetadata(false));

		public bool AdvancedView
		{
			get { return (bool)GetValue(AdvancedViewProperty); }
			set { SetValue(AdvancedViewProperty, value); }
		}

		public static readonly DependencyProperty AdvancedViewProperty =
			DependencyProperty.Register("AdvancedView", typeof(bool), typeof(SlotCtrl), new UIPropertyMetadata(false));

			#endregion

		//***********************************************************************************************

		#region Functions

		private void ShowChannelAssociation(object sender, RoutedEventArgs e)
		{
			var dc = (sender as FrameworkElement).DataContext;

			// The DataContext type decides whether the portable-level or the slot-level
			// association view opens.
			if(dc is Portable) ((Portable)dc).ShowChannelAssociation();
			if(dc is Slot) ((Slot)dc).ShowChannelAssociation();
		}

		private void SetTempOffset_Click(object sender, RoutedEventArgs e)
		{
			var dc = (sender as FrameworkElement).DataContext;

			if(dc is Portable) {
				var portable = (Portable)dc;
				var wnd = new TempOffsetWnd();
				wnd.Title = "Enter Temp Offset for the Portable";
				// Cancelling the dialog sends nothing.
				if(wnd.ShowDialog() != true) return;

				portable.SetTempOffset(wnd.Offset);
			}

			if(dc is Slot) {
				var wnd = new TempOffsetWnd();
				wnd.Title = "Enter Temp Offset for the TRX";
				if(wnd.ShowDialog() != true) return;

				var slot = (Slot)dc;
				// For a slot, the offset goes to the slot's TRX, not to its portables.
				slot.TRX.SetTempOffset(wnd.Offset);
			}
		}

		private void Viewbox_ToolTipOpening(object sender, ToolTipEventArgs e)
		{
			var dc = (sender as FrameworkElement).DataContext;

			// Opening the tooltip requests fresh battery and TX-quality readings so the tooltip
			// can show current values. For a slot, the requests go only to its
			// AssociatedPortables.
			if(dc is Portable) {
				var p = (Portable)dc;
				p.GetActualBatteryLevel();
				p.GetActualTXQuality();
			}

			if(dc is Slot) {
				var slot = (Slot)dc;
				foreach(var p in slot.AssociatedPortables) {
					p.GetActualBatteryLevel();
					p.GetActualTXQuality();
				}
			}
		}

		private void SetMuteGuard_Click(object sender, RoutedEventArgs e)
		{
			var dc = (sender as FrameworkElement).DataContext;
			
			if(dc is Portable) {
				var p = (Portable)dc;
				// A single portable gets the guard directly, while a slot applies it to each of
				// its associated portables.
				p.SetMuteGuard();
				
			}

			if(dc is Slot) {
				var slot = (Slot)dc;
				foreach(var p in slot.AssociatedPortables) {
					p.SetMuteGuard();
				}
			}
			
		}

		private void ReleaseMuteGuard_Click(object sender, RoutedEventArgs e)
		{
			var dc = (sender as FrameworkElement).DataContext;

			if(dc is Portable) {
				var p = (Portable)dc;
				p.ReleaseMuteGuard();

			}

			if(dc is Slot) {
				var slot = (Slot)dc;
				foreach(var p in slot.AssociatedPortables) {
					p.ReleaseMuteGuard();
				}
			}
		}

		private void MuteClick(object sender, MouseButtonEventArgs e)
		{
			// Only the left button toggles mute, leaving other buttons free for other uses such as
			// a context menu.
			if(e.ChangedButton != MouseButton.Left) return;


			var slot = (sender as FrameworkElement).DataContext as Slot;

			var portable = (sender as FrameworkElement).DataContext as Portable;			

			if(slot != null) {
				// As in Mute_Click, any slot state other than Muted mutes all associated
				// portables.
				if(slot.Muted != MuteStatus.Muted) {
					foreach(var eacP in slot.Portables) {
						if(eacP.SyncStatus == SyncStatus.Associated)
							eacP.Mute();
					}
				} else {
					foreach(var eacP in slot.Portables) {
						if(eacP.SyncStatus == SyncStatus.Associated)
							eacP.Unmute();
					}
				}
			}

				// Unlike Mute_Click, an individual portable is toggled here only when it is
				// Associated.
				if(portable != null && portable.SyncStatus == SyncStatus.Associated) {
					if(portable.Muted != MuteStatus.Muted)
						portable.Mute();
					else
						portable.Unmute();
				}			
			
		}

		private void GainTB_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			var slot = (sender as FrameworkElement).DataContext as Slot;
			if(tb != null) {
				var g = 0;
				// Non-numeric text is ignored. Only the upper limit of 72 is applied, so values
				// below 8 or below 0 are passed on unchanged.
				if(!int.TryParse(tb.Text, out g)) return;
				if(g > 72) g = 72;
				slot.SetGain(g);
				// UpdateTarget copies the bound source value back into the text box, so after
				// SetGain the box shows the slot's value rather than the typed text.
				var bindingExpression = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
				if(bindingExpression != null) bindingExpression.UpdateTarget();
			}
		}

		private void OnDemux(object sender, RoutedEventArgs e)
		{
			var slot = (sender as FrameworkElement).DataContext as Slot;

			var portable = (sender as FrameworkElement).DataContext as Portable;
			// The slot's own DataContext wins, and a Portable falls back to the slot it belongs
			// to.
			if(slot == null && portable != null) slot = portable.Slot;
			if(slot == null) return;

			slot.Demux();
			// Asks WPF to re-evaluate command CanExecute states, so commands whose availability
			// depends on the mux state are refreshed after the change.
			CommandManager.InvalidateRequerySuggested();
		}

		private void OnMux0(object sender, RoutedEventArgs e)
		{
			// Each handler's zero-based suffix maps to a one-based slot number, so OnMux0 sends 1
			// and OnMux3 sends 4.
			OnMux(sender, e, 1);
			CommandManager.InvalidateRequerySuggested();
		}

		private void OnMux1(object sender, RoutedEventArgs e)
		{
			OnMux(sender, e, 2);
			CommandManager.InvalidateRequerySuggested();
		}

		private void OnMux2(object sender, RoutedEventArgs e)
		{
			OnMux(sender, e, 3);
			CommandManager.InvalidateRequerySuggested();
		}

		private void OnMux3(object sender, RoutedEventArgs e)
		{
			OnMux(sender, e, 4);
			CommandManager.InvalidateRequerySuggested();
		}

		private void OnMux(object sender, RoutedEventArgs e, int slotNr)
		{
			var slot = (sender as FrameworkElement).DataContext as Slot;

			var portable = (sender as FrameworkElement).DataContext as Portable;
			// The slot is resolved the same way as in OnDemux, and an element with neither a Slot
			// nor a Portable context does nothing.
			if(slot == null && portable != null) slot = portable.Slot;
			if(slot == null) return;

			slot.MuxTo(slotNr);
		}

		#endregion
	}
}
