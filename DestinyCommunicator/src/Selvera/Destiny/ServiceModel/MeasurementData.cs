/*
 * Data contract for one measurement result: a success flag, an identifier, hyperspectral data as a
 * three-level jagged array, a flat solid-color spectrum and dimensions.
 */
using System;
using System.Runtime.Serialization;

namespace Selvera.Destiny.ServiceModel
{
	[DataContract]
	public class MeasurementData
	{
		[DataMember]
		public Boolean Result { get; set; }
		[DataMember]
		public String NameIdentifier { get; set; }
		[DataMember]
		public float[][][] HyperSpectralData { get; set; }
		[DataMember]
		public Single[] SolidColorSpectralData { get; set; }
		[DataMember]
		public Int32[] Dimensions { get; set; }
	}
}
