using System.Collections.Generic;
using System.IO;
using System;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// An LCH file in memory: one header followed by objects. The header's count, next ID and size
    /// are kept current only through InstallObject.
    /// </summary>
    public class LchImage {
        private bool _areOffsetsFixed;

        public static LchImage Create(string name)
            => new LchImage(name);

        public LchImageHeader Header { get; internal set; }
        public Stack<LchObject> Objects { get; internal set; }

        /// <summary>
        /// Both minimums start at the maximum so that the first installed object sets them.
        /// </summary>
        private uint
            _currentMinX = uint.MaxValue, // Some large value so that the next check will flag us.
            _currentMinY = uint.MaxValue, // Ditto.
            _currentMaxX, _currentMaxY;

        private LchImage() {
            Objects = new Stack<LchObject>();
        }

        internal LchImage(string name) {
            Header = new LchImageHeader() {
                ImageName = new LchString(name),
                ObjectCount = 0,
                NextObjectId = 1,
                ImageWidth = 0,
                ImageHeight = 0,
                StartX = 0,
                StartY = 0
            };
            Objects = new Stack<LchObject>();
        }

        /// <summary>
        /// Objects are reinstalled, so they receive fresh IDs from the copied NextObjectId and are
        /// counted once.
        /// Enumerating the stack top-first pushes them in reverse order.
        /// </summary>
        public LchImage Copy() {
            LchImage result = new LchImage();
            result.Header = Header.Copy();
            result.Header.ObjectCount = 0; // Counted again as the objects are reinstalled.
            foreach(var obj in Objects) {
                result.InstallObject(obj.Copy());
            }
            return result;
        }

        /// <summary>
        /// IDs come from NextObjectId, which starts at 1 because 0 is the invalid ID. Objects are
        /// serialized in stack order, newest first.
        /// </summary>
        public void InstallObject(LchObject obj) {
            obj.Header.ObjectId = Header.NextObjectId++;
            obj.Header.NextObject = null;
            Header.ObjectCount += 1;
            Objects.Push(obj);
            _currentMinX = Math.Min(_currentMinX, (uint)obj.Header.XOffset);
            _currentMinY = Math.Min(_currentMinY, (uint)obj.Header.YOffset);
            _currentMaxX = Math.Max(_currentMaxX, (uint)(obj.Header.XOffset + obj.Header.Width));
            _currentMaxY = Math.Max(_currentMaxY, (uint)(obj.Header.YOffset + obj.Header.Height));
            // The extent runs from the smallest offset to the farthest edge seen so far. Example:
            // an object at X 10 with width 50 gives 50. A later one at X 5 with width 20 gives
            // 60 − 5 = 55.
            Header.ImageWidth = Math.Max(Header.ImageWidth, (ushort)(_currentMaxX - _currentMinX));
            Header.ImageHeight = Math.Max(Header.ImageHeight, (ushort)(_currentMaxY - _currentMinY));
        }

        /// <summary>
        /// Disposing the BinaryWriter also closes the caller's stream.
        /// </summary>
        public void WriteToStream(Stream stream) {
            // Offsets are shifted only once, so a second write does not subtract the start again.
            if(!_areOffsetsFixed) {
                FixObjectOffsets();
            }

            using(var bw = new BinaryWriter(stream)) {
                Header.Serialize(bw);
                foreach(var obj in Objects) {
                    obj.Serialize(bw);
                }
            }
        }

        /// <summary>
        /// Each offset must be at least StartX/StartY. A smaller one wraps around in ushort
        /// arithmetic.
        /// </summary>
        private void FixObjectOffsets() {
            foreach(var obj in Objects) {
                obj.Header.XOffset -= (ushort)Header.StartX;
                obj.Header.YOffset -= (ushort)Header.StartY;
            }
            _areOffsetsFixed = true;
        }
    }
}
