/*
 * Declares sequential-layout structs that mirror the caller's native structures so they can be
 * marshaled by reference through spInitialize. One describes the spectrum layout and the other
 * carries spectrometer parameters.
 */
using System.Runtime.InteropServices;

namespace DestinyCommunicator
{
    
	[StructLayout (LayoutKind.Sequential)]

	 public struct SpecDescr
	 {
		/// array size
		public int len;

		/// wavelength start
		public int start;

		/// wavelength step size
		public int width;
	 }

      [StructLayout (LayoutKind.Sequential)]
	 public struct SpectroParams
	 {
        public short Geometry;
        /// <summary>
        /// Marshaled inline as a fixed block of 25 bytes rather than as a pointer.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 25)]
        public byte[] SerialNr;
        public short Firmware;
        public byte InstrType;
        public byte Specular;
        public byte MeasArea;
        public byte MeasSpot;
        public byte UVFilPos;
        public byte UVCutOff;
        public byte Energy;
        public byte Mode;
    }    
}
