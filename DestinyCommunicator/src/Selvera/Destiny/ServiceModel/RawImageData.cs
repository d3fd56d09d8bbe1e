/*
 * Serializable data contract carrying one raw image as bytes, with its name, band, success flag
 * and an integer lookup table.
 */
namespace Selvera.Destiny.ServiceModel
{
    using System.Runtime.Serialization;

    [DataContract]
    public class RawImageData
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string NameIdentifier { get; set; }

        [DataMember]
        public byte[] RawImage { get; set; }

        [DataMember]
        public int[] LUT { get; set; }

        [DataMember]
        public int Band { get; set; }
    }
}
