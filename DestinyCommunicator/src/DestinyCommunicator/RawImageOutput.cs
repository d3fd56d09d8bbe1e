namespace DestinyCommunicator
{
    /// <summary>
    /// Holds one captured frame on the client side, tagged by name and band.
    /// </summary>
    public class RawImageOutput
    {
        /// <summary>
        /// keyword name like "dark_image" or "white_image"
        /// </summary>
        public string NameIdentifier { get; set; }

        /// <summary>
        /// Raw image byte data
        /// </summary>
        public byte[] RawImage { get; set; }
        /// <summary>
        /// linearity corrected image and this data may be null
        /// </summary>
        public int[,] LinearityCorrectedImage { get; set; }

        public int Band { get; set; }
    }
}
