/*
 * Lets the user choose WLAN channels for the master TRX (TRX[0]) and slave TRX (TRX[1]) of the
 * TRXStack set as DataContext. When the DataContext becomes a TRXStack or ServiceCode changes,
 * UpdateChannels refills the combo boxes, offering the longer service list when ServiceCode
 * matches a fixed code. Each Set button checks the chosen channel against the other TRX's current
 * channel and rejects it if equal or fewer than 8 channel numbers away; otherwise it calls
 * SetWlanChannel on its own TRX.
 */
namespace DRARIZO.UI
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	///     Interaction logic for SetWLanChannelWnd.xaml
	/// </summary>
	public partial class SetWLanChannelWnd
	{
		/// <summary>
		/// The empty default never matches the service code, so the short channel lists are shown
		/// until ServiceCode is set.
		/// </summary>
		public static readonly DependencyProperty ServiceCodeProperty = DependencyProperty.Register("ServiceCode", typeof(string), typeof(SetWLanChannelWnd), new UIPropertyMetadata(""));

		private readonly DeviceRegion _MasterRegion = DeviceRegion.Europe;
		private readonly DeviceRegion _SlaveRegion = DeviceRegion.Europe;
		private TRXStack _Stack;

		public SetWLanChannelWnd()
		{
			this.InitializeComponent();
			this.DataContextChanged += this.SetWLanChannelWnd_DataContextChanged;
		}

		private IEnumerable<int> _EuropeChannels
		{
			get
			{
				yield return 36;
				yield return 40;
				yield return 44;
				yield return 48;
			}
		}

		private IEnumerable<int> _USChannels
		{
			get
			{
				yield return 149;
				yield return 153;
				yield return 157;
				yield return 161;
			}
		}

		private IEnumerable<int> _EuropeServiceChannels
		{
			get
			{
				yield return 36;
				yield return 40;
				yield return 44;
				yield return 48;
				yield return 52;
				yield return 56;
				yield return 60;
				yield return 64;
				// Adds the 11 channels 100, 104, … 140 after the 36–64 entries.
				for (int i = 100; i <= 140; i += 4)
				{
					yield return i;
				}
			}
		}

		private IEnumerable<int> _USServiceChannels
		{
			get
			{
				yield return 149;
				yield return 153;
				yield return 157;
				yield return 161;
				yield return 165;
			}
		}

		public string ServiceCode
		{
			get { return (string)this.GetValue(SetWLanChannelWnd.ServiceCodeProperty); }
			set { this.SetValue(SetWLanChannelWnd.ServiceCodeProperty, value); }
		}

		/// <summary>
		/// The override catches every dependency property change, so a new ServiceCode rebuilds the
		/// lists at once.
		/// </summary>
		protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
		{
			if (e.Property == ServiceCodeProperty)
			{
				this.UpdateChannels();
			}

			base.OnPropertyChanged(e);
		}

		private void SetWLanChannelWnd_DataContextChanged(Object sender, DependencyPropertyChangedEventArgs e)
		{
			this._Stack = this.DataContext as TRXStack;
			if (this._Stack != null)
			{
				this.UpdateChannels();
				// Lists are filled first so the current channels can be selected from them; the
				// stack must hold at least two TRX.
				this.cbMaster.SelectedItem = this._Stack.TRX[0].WLanChannel;
				this.cbSlave.SelectedItem = this._Stack.TRX[1].WLanChannel;
			}
		}

		private void UpdateChannels()
		{
			if (this._Stack == null)
			{
				return;
			}

			try
			{
				// Only an exact, case-sensitive match selects the service lists.
				Boolean isRestrictedService = this.ServiceCode == "SERVICE_CODE_PLACEHOLDER";
				this.cbMaster.ItemsSource = isRestrictedService ? this._EuropeServiceChannels : this._EuropeChannels;
				// The slave list is refilled only while its panel is enabled; otherwise the
				// previous items stay.
				if (this.spSlave.IsEnabled)
				{
					this.cbSlave.ItemsSource = isRestrictedService ? this._EuropeServiceChannels : this._EuropeChannels;
				}
			}
			catch
			{
			}
		}

		#region Event & Delegates (Event Handlers)

		private void ButtonSetSlave_Click(Object sender, RoutedEventArgs e)
		{
			if (this.cbSlave.SelectedItem == null)
			{
				return;
			}

			Int32 newValue = (Int32) this.cbSlave.SelectedItem;
			// With the master on 36: choosing 36 is refused as equal, 40 gives |36−40| = 4 < 8 and
			// is refused, and 44 gives 8 and is accepted.
			if (this._Stack.TRX[0].WLanChannel == newValue)
			{
				MessageBox.Show("Channel is already in use by the master TRX", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			else if (Math.Abs(this._Stack.TRX[0].WLanChannel - newValue) < 8)
			{
				MessageBox.Show("Channel is already too near the channel, used by the master TRX", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			this._Stack.TRX[1].SetWlanChannel(newValue);
		}

		private void ButtonSetMaster_Click(Object sender, RoutedEventArgs e)
		{
			if (this.cbMaster.SelectedItem == null)
			{
				return;
			}

			Int32 newValue = (Int32)this.cbMaster.SelectedItem;
			// The master is checked against the slave only when the slave is connected, whereas
			// the slave is always checked against the master.
			if (this._Stack.TRX[1].IsConnected)
			{
				if (this._Stack.TRX[1].WLanChannel == newValue)
				{
					MessageBox.Show("Channel is already in use by the slave TRX", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				else if (Math.Abs(this._Stack.TRX[1].WLanChannel - newValue) < 8)
				{
					MessageBox.Show("Channel is already too near the channel, used by the slave TRX", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}

			this._Stack.TRX[0].SetWlanChannel(newValue);
		}

		private void ChannelMasterChanged(Object sender, SelectionChangedEventArgs e)
		{
			// Keeps the button disabled while nothing is selected, which the click handler also
			// checks.
			this.btnSetMaster.IsEnabled = this.cbMaster.SelectedItem != null;
		}

		private void ChannelSlaveChanged(Object sender, SelectionChangedEventArgs e)
		{
			this.btnSetSlave.IsEnabled = this.cbSlave.SelectedItem != null;
		}

		#endregion

		private enum DeviceRegion
		{
			Europe,
			US
		}
	}
}
