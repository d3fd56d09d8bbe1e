/*
 * Data contract carrying a device's configuration across the service: serial numbers, two
 * calibration positions, whiteness correction, firmware version and a validity flag.
 */
using System;
using System.Runtime.Serialization;

namespace Selvera.Destiny.ServiceModel
{
	[DataContract]
	public class DeviceSettings
	{
		[DataMember]
		public Boolean Valid { get; set; }
		[DataMember]
		public String SerialNumber { get; set; }
		[DataMember]
		public String MasterWhiteSerialNumber { get; set; }
		[DataMember]
		public Int32 CIEUV_Cal_Position { get; set; }
		[DataMember]
		public Int32 GGUV_Cal_Position { get; set; }
		[DataMember]
		public Int32 WhitenessCorrection { get; set; }
		[DataMember]
		public Version FirmwareVersion { get; set; }
	}
}
