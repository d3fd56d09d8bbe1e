// Stand-in for Accord.IO's MatReader (NuGet does not serve Accord.IO): reads the numeric
// matrices of a level-5 MAT file, plain or zlib-compressed, as the LCH conversion asks for them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Accord.IO
{
    /// <summary>
    /// Reads every variable of a level-5 MAT file: the 128-byte header, then data elements.
    /// Double and single matrices are kept as float[rows, columns].
    /// </summary>
    public class MatReader : IDisposable
    {
        const int miSINGLE = 7, miDOUBLE = 9, miMATRIX = 14, miCOMPRESSED = 15;
        const int mxDOUBLE_CLASS = 6, mxSINGLE_CLASS = 7;

        readonly Dictionary<string, float[,]> _matrices = new Dictionary<string, float[,]>();

        /// <summary>
        /// Matrices are returned as float[rows, columns]; the only caller passes transpose false.
        /// The lazy flag is accepted for the caller's sake: the input is already in memory and is
        /// read at once.
        /// </summary>
        public MatReader(byte[] input, bool transpose, bool lazy)
        {
            if (input.Length < 128 || input[126] != 'I' || input[127] != 'M')
                throw new FormatException("Not a little-endian level-5 MAT file.");
            ReadElements(input, 128, input.Length);
        }

        public T Read<T>(string name)
        {
            if (typeof(T) != typeof(float[,]))
                throw new NotSupportedException("Only float[,] can be read.");
            float[,] matrix;
            if (!_matrices.TryGetValue(name, out matrix))
                throw new KeyNotFoundException("No variable named " + name + ".");
            return (T)(object)matrix;
        }

        public void Dispose()
        {
            _matrices.Clear();
        }

        void ReadElements(byte[] data, int pos, int end)
        {
            while (pos + 8 <= end)
            {
                int type, size, start;
                pos = ReadTag(data, pos, out type, out size, out start);
                if (type == miCOMPRESSED)
                {
                    byte[] inflated = Inflate(data, start, size);
                    ReadElements(inflated, 0, inflated.Length);
                }
                else if (type == miMATRIX)
                {
                    ReadMatrix(data, start);
                }
            }
        }

        /// <summary>
        /// Returns the position of the next element. A small element keeps its size in the upper
        /// half of the first word and its data in the second word.
        /// </summary>
        static int ReadTag(byte[] data, int pos, out int type, out int size, out int start)
        {
            uint first = BitConverter.ToUInt32(data, pos);
            if ((first >> 16) != 0)
            {
                type = (int)(first & 0xFFFF);
                size = (int)(first >> 16);
                start = pos + 4;
                return pos + 8;
            }
            type = (int)first;
            size = BitConverter.ToInt32(data, pos + 4);
            start = pos + 8;
            // Compressed elements are not padded; every other element is padded to 8 bytes.
            return type == miCOMPRESSED ? start + size : start + ((size + 7) & ~7);
        }

        /// <summary>
        /// The payload is a zlib stream: its two header bytes are skipped before the deflate data.
        /// </summary>
        static byte[] Inflate(byte[] data, int start, int size)
        {
            using (var source = new MemoryStream(data, start + 2, size - 2))
            using (var deflate = new DeflateStream(source, CompressionMode.Decompress))
            using (var result = new MemoryStream())
            {
                deflate.CopyTo(result);
                return result.ToArray();
            }
        }

        void ReadMatrix(byte[] data, int pos)
        {
            int type, size, start;
            pos = ReadTag(data, pos, out type, out size, out start);
            int matrixClass = data[start];
            if (matrixClass != mxDOUBLE_CLASS && matrixClass != mxSINGLE_CLASS)
                return;

            pos = ReadTag(data, pos, out type, out size, out start);
            if (size != 8)
                return;
            int rows = BitConverter.ToInt32(data, start);
            int columns = BitConverter.ToInt32(data, start + 4);

            pos = ReadTag(data, pos, out type, out size, out start);
            string name = Encoding.ASCII.GetString(data, start, size);

            pos = ReadTag(data, pos, out type, out size, out start);
            var matrix = new float[rows, columns];
            // Values are stored column by column.
            for (int i = 0; i < rows * columns; i++)
            {
                float value;
                if (type == miDOUBLE)
                    value = (float)BitConverter.ToDouble(data, start + i * 8);
                else if (type == miSINGLE)
                    value = BitConverter.ToSingle(data, start + i * 4);
                else
                    throw new NotSupportedException("Matrix data of type " + type + " is not supported.");
                matrix[i % rows, i / rows] = value;
            }
            _matrices[name] = matrix;
        }
    }
}
