/*
 * Plain data contract reporting capture progress, exchanged through data contract serialization
 * with no behaviour of its own.
 */
using System.Runtime.Serialization;

namespace Selvera.Destiny.ServiceModel
{
	/// <summary>
	/// Only members marked DataMember are serialized, so new properties need the attribute to
	/// travel.
	/// </summary>
	[DataContract]
	public class CaptureProgressUpdate
	{
		[DataMember]
		public bool IsSpecularIncluded { get; set; }

		[DataMember]
		public int UVSetting { get; set; }

		[DataMember]
		public string Band { get; set; }

		[DataMember]
		public string Message { get; set; }
	}
}
