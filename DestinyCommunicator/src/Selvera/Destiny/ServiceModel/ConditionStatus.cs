using System;
using System.Runtime.Serialization;

namespace Selvera.Destiny.ServiceModel
{
	/// <summary>
	/// Only members marked DataMember are serialized. Renaming one changes its wire name, so both
	/// service and client must use the same contract.
	/// </summary>
	[DataContract]
	public class ConditionStatus
	{
		/// <summary>Gets or sets a value indicating whether this instance is specular included.</summary>
		/// <value>The m_ is specular included.</value>
		[DataMember]
		public Boolean IsSpecularIncluded { get; set; }
		/// <summary>Gets or sets a value indicating whether this instance is calibrated.</summary>
		/// <value>Whether the instance is calibrated.</value>
		[DataMember]
		public Boolean IsCalibrated { get; set; }
		/// <summary>Gets or sets the UV setting.</summary>
		/// <value>The UV setting.</value>
		[DataMember]
		public Int32 UVSetting { get; set; }
		/// <summary>Gets or sets the calibration time.</summary>
		/// <value>The calibration time.</value>
		[DataMember]
		public DateTime CalibratedAt { get; set; }
	}
}
