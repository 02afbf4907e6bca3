using System;

namespace DRARIZO.UI
{
	#region Enumeration (Type) Declarations

	/// <summary>
	///     Specifies the reported battery level.
	/// </summary>
	public enum BatteryLevel
	{
		/// <summary>
		/// There are no explicit values, so Undef=0, Empty=1, Full=2, Medium=3. Full ranks below
		/// Medium, so numeric order does not follow charge level.
		/// </summary>
		Undef,
		Empty,
		Full,
		Medium
	}

	/// <summary>
	///     Specifies the different destinations of a downloaded firmware, which is streamed over the network to the master
	///     TRX.
	/// </summary>
	public enum FirmwareDestination
	{
		/// <summary>
		///     Indicates that the firmware is to be flashed to the Audio-DSP card.
		/// </summary>
		DSP,

		/// <summary>
		///     Indicates that the firmware is to be flashed to the SCU of the master TRX.
		/// </summary>
		SCU,

		/// <summary>
		///     Indicates that the firmware is to be flashed to the WLAN card.
		/// </summary>
		WLAN
	}

	/// <summary>
	///     Specifies the progress of a firmware download.
	/// </summary>
	public enum FirmwareDownloadState
	{
		/// <summary>
		/// Numeric values rise in the order of the download steps, Downloading=0 to Finished=2.
		/// </summary>
		Downloading,
		Flashing,
		Finished
	}

	/// <summary>
	///     IDs of all supported messages (commands/requests/indications) on the network.
	/// </summary>
	// ReSharper disable InconsistentNaming
	public enum MessageID : byte
	{
		ReadyIndication = 0x00,
		ReadyConfirmation = 0x01,
		GetBatteryLevel = 0x02,
		BatteryLevelIndication = 0x03, // see BatteryLevel
		GetClippingInfo = 0x04,
		ClippingIndication = 0x05,

		GetMeteringValue = 0x06,
		MeteringIndication = 0x07, // see metering

		GetTransmissionQuality = 0x08,
		TransmissionQualityIndication = 0x09, // see TransmissionQuality

		GetAllowedWirelessChannels = 0x0A,
		SetAllowedWirelessChannels = 0x0B,
		AllowedWirelessChannelsIndication = 0x0C,

		GetAntennaSelection = 0x0D,
		SetAntennaSelection = 0x0E,
		AntennaSelectionIndication = 0x0F,

		GetAntennaSwitchThreshold = 0x10,
		SetAntennaSwitchThreshold = 0x11,
		AntennaSwitchThresholdIndication = 0x12,

		GetGainStatus = 0x13,
		SetGain = 0x14,
		GainStatusIndication = 0x15, // see GainMode

		GetHeadphoneChannel = 0x16, // commented as RFU in the usermanual...!
		SetHeadphoneChannel = 0x17,
		HeadphoneChannelIndication = 0x18,

		GetMuteStatus = 0x19, // FROM MASTER only! returns an indication, wrapped in a response ...
		MuteRequest = 0x1A, // the same as Go-To-Standy on the stack (on all TRX)
		UnmuteRequest = 0x1B, // unmutes all TRX synchonized by master
		MuteStatusIndication = 0x1C, // see MuteStatus

		GetProfileStatus = 0x1D,
		SetProfile = 0x1E,
		ProfileStatusIndication = 0x1F,

		GetSlotType = 0x20,
		SetSlotType = 0x21, // RFU!
		SlotTypeIndication = 0x22,

		GetSyncStatus = 0x23,
		SetSyncStatus = 0x24,
		SyncStatusIndication = 0x25,

		SetReceivedTransmitPower = 0x26,
		ReceivedTransmitPowerIndication = 0x27, // RFU!

		GetVolume = 0x28,
		SetVolume = 0x29,
		VolumeIndication = 0x2A,

		GetWirelessChannel = 0x2B,
		SetWirelessChannel = 0x2C,
		WirelessChannelIndication = 0x2D,

		GetZone = 0x2E,
		SetZone = 0x2F,
		ZoneIndication = 0x30,

		ChangeTransmitPowerRequest = 0x31,

		ConfigurationSaveRequest = 0x32,
		ConfigurationSaveConfirmation = 0x33,

		SyncRequest = 0x34,
		AssociationRequest = 0x35,
		AssociationConfirmation = 0x36,

		DeassociationRequest = 0x37,

		ChannelSwitchAnnouncement = 0x38,

		RadioCalibrationIndication = 0x39,
		ControlDataTransmissionRequest = 0x3A,

		GetStationName = 0x3B,
		SetStationName = 0x3C,
		StationNameIndication = 0x3D,

		GetVersion = 0x3E,
		VersionIndication = 0x3F,
		SetOutofRangeThreshold = 0x40,
		GetOutofRangeThreshold = 0x41,
		OutofRangeThresholdIndication = 0x42,

		GetTxPower = 0x43,

		RestoreDefaults = 0x44,

		AverageRSSIIndication = 0x45,
		AverageFCSErrorIndication = 0x46,
		AverageTxPowerIndication = 0x47,
		PacketErrorRateIndication = 0x48,

		SetStatisticsSlot = 0x49, // RFU!
		GetStatisticsSlot = 0x4A, // RFU!
		StatisticsSlotIndication = 0x4B, // RFU!

		TotalExpectedDataIndication = 0x50,

		GetTPCRSSIThreshold = 0x51,
		SetTPCRSSIThreshold = 0x52,
		TPCRSSIThresholdIndication = 0x53,

		ChannelSelectionButtonPressed = 0x54,
		TxPowerIndication = 0x55,

		ShowChannelAssociation = 0x56,

		GetPhantomPowerStatus = 0x57,
		PhantomPowerStatusIndication = 0x58,

		SetPowerLED = 0x59,

		SetRelativeGain = 0x5A,

		GetMuteStatusIndication = 0x63,
		StopIndication = 0x6A,

		GetHMIVersion = 0x79, // OBSOLETE!
		HMIVersionIndication = 0x7A, // OBSOELTE!

		// DWNL_DATA
		DownloadFirmware = 0x5B,
		DownloadFirmwareResponse = 0x5C,
		// FLSH_DATA
		DSPFirmwareWritetoFlash = 0x5D,
		DSPFirmwareWriteComplete = 0x5E,

		GetTypeofDevice = 0x5F,
		TypeofDeviceIndication = 0x60,

		StartPacketTrace = 0x65,
		StopPacketTrace = 0x66,
		PacketTraceIndication = 0x67,
		PacketTraceStatistics = 0x68,
		GetPacketTraceStatus = 0x69,

		SetRxAttenuatorMode = 0x6B,
		RxAttenuatorIndication = 0x6C,
		RxAttenuatorDisplay = 0x6D,

		GetMeteringEnableStatus = 0x70,
		SetMeteringEnableStatus = 0x71,
		MeteringEnableStatusIndication = 0x72,
		GetAntennaSwitchingEnableStatus = 0x73,
		SetAntennaSwitchingEnableStatus = 0x74,
		AntennaSwitchingEnableStatusIndication = 0x75,
		GetLinkQualityEnableStatus = 0x76,
		SetLinkQualityEnableStatus = 0x77,
		LinkQualityEnableStatusIndication = 0x78,

		// RF Features
		SetTemperatureOffset = 0x88,
		GetIPAddress = 0x89,
		SetIPAddress = 0x8A,
		IPAddressIndication = 0x8B,
		GetActualTxQuality = 0x8C,
		ActualTxQualityIndication = 0x8D,
		GetMuteButtonGuardStatus = 0x8E,
		SetMuteButtonGuard = 0x8F,
		ReleaseMuteButtonGuard = 0x94,
		MuteButtonGuardIndication = 0x90,
		GetActualBatteryLevel = 0x91,
		ActualBatteryLevelIndication = 0x92,
		GetAudioMuxStatus = 0x97, // RFU!
		AudioMuxStatusIndication = 0x98, // RFU!
		MuxAudioSlots = 0x99, // RFU!
		DemuxAudioSlot = 0x9A // RFU!
	}

	/// <summary>
	///     Specifies different metering values.
	/// </summary>
	public enum MeteringStatus
	{
		/// <summary>
		/// The values are explicit and rise with level, so comparisons by number follow the
		/// metering level.
		/// </summary>
		Off = 0,
		Good = 1,
		Medium = 2,
		Full = 3
	}

	/// <summary>
	///     Specifies different mute-status values.
	/// </summary>
	public enum MuteStatus
	{
		/// <summary>
		/// Numeric values follow declaration order (Unmuted=0, Muted=1, MuteInProgress=2), so
		/// adding an entry anywhere but the end renumbers the later ones.
		/// </summary>
		Unmuted,
		Muted,
		MuteInProgress,
	}

	/// <summary>
	///     Specifies the available slot types.
	/// </summary>
	public enum SlotType
	{
		Undef,
		RX,
		TX
	}

	/// <summary>
	///     Specifies the different TRX sync status.
	/// </summary>
	public enum SyncStatus
	{
		/// <summary>
		/// Associated is 0, so it is also the default value of an unset SyncStatus field.
		/// </summary>
		Associated,
		OutOfRange,
		Deassociated,
		NotAssociated,

		/// <summary>
		///     Is set when the sync process is (still) in progress!
		///     It is updated on changes of this status etc.
		/// </summary>
		SyncInProgress,
	}

	/// <summary>
	///     Specifies the reported TX quality.
	/// </summary>
	public enum TransmissionQuality
	{
		/// <summary>
		/// Undef=0, OutOfRange=1, Good=2, Bad=3. The order is declaration order, not a ranking of
		/// quality.
		/// </summary>
		Undef,
		OutOfRange,

		/// <summary>
		///     The audio data packet was received correctly.
		/// </summary>
		Good,

		/// <summary>
		///     The audio data packet could not be received.
		/// </summary>
		Bad,
	}

	// ReSharper restore InconsistentNaming

	#endregion
}
