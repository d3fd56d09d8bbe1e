using System;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// The bytes that Serialize methods write: every number in big-endian order, and a bool as one
    /// byte.
    /// </summary>
    public static class BigEndianExtensions {
        public static byte[] ToBigEndian(this ushort value) => Order(BitConverter.GetBytes(value));
        public static byte[] ToBigEndian(this uint value) => Order(BitConverter.GetBytes(value));
        public static byte[] ToBigEndian(this int value) => Order(BitConverter.GetBytes(value));
        public static byte[] ToBigEndian(this float value) => Order(BitConverter.GetBytes(value));

        /// <summary>
        /// The values one after another, with no count before them.
        /// </summary>
        public static byte[] ToBigEndian(this float[] values) {
            var result = new byte[values.Length * 4];
            for(int i = 0; i < values.Length; i++) {
                values[i].ToBigEndian().CopyTo(result, i * 4);
            }
            return result;
        }

        public static byte ToByte(this bool value) => value ? (byte)1 : (byte)0;

        private static byte[] Order(byte[] bytes) {
            if(BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}
