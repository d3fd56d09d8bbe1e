/*
 * Wraps a string for the LCH binary format, writing a big-endian length prefix followed by ASCII
 * bytes and a zero terminator.
 */
using System.IO;
using System.Text;

namespace Selvera.Destiny.LchConversion.Serializables {
    public class LchString {
        public uint Length { get { return Value == null ? 0 : (uint)Value.Length; } }
        public string Value { get; internal set; }

        public LchString() : base() { }
        public LchString(string val) : base() {
            Value = val;
        }

        public LchString Copy() {
            return new LchString(Value);
        }
        public void Serialize(BinaryWriter bw) {
            // A null or empty Value writes only a zero prefix; "[]" writes 3, then its two bytes
            // and a 0.
            if(Length < 1) {
                bw.Write(Length.ToBigEndian());
            }
            else {
                bw.Write((Length + 1).ToBigEndian()); // +1 accounts for the '\0'.
                bw.Write(Encoding.ASCII.GetBytes(Value));
                bw.Write((byte)0);
            }
        }
    }
}
