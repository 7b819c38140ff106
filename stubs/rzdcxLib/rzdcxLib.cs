// Stand-in for the COM DICOM toolkit whose interop namespace is rzdcxLib (a Windows COM library
// that can't be had here): reads DICOM Part 10 files in explicit VR little endian, with only the
// members that the ECG format and its example use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace rzdcxLib
{
    public enum VR_CODE { VR_CODE_US, VR_CODE_OW }

    /// <summary>
    /// A DICOM object: a data set, or one item of a sequence.
    /// </summary>
    public class DCXOBJ
    {
        List<DCXELM> _Elements = new List<DCXELM>();

        /// <summary>
        /// Reads a Part 10 file: 128-byte preamble, "DICM", then the meta group and the data set,
        /// both in explicit VR little endian.
        /// </summary>
        public void openFile(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.BaseStream.Seek(128, SeekOrigin.Begin);
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM") throw new InvalidDataException("Not a DICOM Part 10 file: " + fileName);
                _Elements = ReadElements(reader, reader.BaseStream.Length);
            }
        }

        public DCXELMIterator iterator()
        {
            return new DCXELMIterator(_Elements);
        }

        /// <summary>The element with that tag, or null when there is none.</summary>
        public DCXELM getElementByTag(int tag)
        {
            return _Elements.Find(e => e.Tag == tag);
        }

        const uint UndefinedLength = 0xFFFFFFFF;
        const ushort ItemGroup = 0xFFFE, Item = 0xE000;
        static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        /// <summary>
        /// Reads elements up to end, or up to the item delimitation item when end is unknown.
        /// </summary>
        static List<DCXELM> ReadElements(BinaryReader reader, long end)
        {
            List<DCXELM> elements = new List<DCXELM>();
            while (reader.BaseStream.Position < end)
            {
                ushort group = reader.ReadUInt16(), element = reader.ReadUInt16();
                if (group == ItemGroup)
                {
                    reader.ReadUInt32();
                    break;
                }
                string vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                uint length;
                if (Array.IndexOf(LongVRs, vr) >= 0)
                {
                    reader.ReadUInt16();
                    length = reader.ReadUInt32();
                }
                else length = reader.ReadUInt16();

                DCXELM el = new DCXELM((group << 16) | element, vr);
                if (vr == "SQ") el.Items = ReadItems(reader, length);
                else el.Bytes = reader.ReadBytes((int)length);
                elements.Add(el);
            }
            return elements;
        }

        static List<DCXOBJ> ReadItems(BinaryReader reader, uint length)
        {
            List<DCXOBJ> items = new List<DCXOBJ>();
            long end = length == UndefinedLength ? long.MaxValue : reader.BaseStream.Position + length;
            while (reader.BaseStream.Position < end)
            {
                ushort group = reader.ReadUInt16(), element = reader.ReadUInt16();
                uint itemLength = reader.ReadUInt32();
                if (group != ItemGroup || element != Item) break;
                DCXOBJ item = new DCXOBJ();
                item._Elements = ReadElements(reader, itemLength == UndefinedLength ? long.MaxValue : reader.BaseStream.Position + itemLength);
                items.Add(item);
            }
            return items;
        }
    }

    /// <summary>
    /// One element: its tag, value representation and value.
    /// </summary>
    public class DCXELM
    {
        string _VR;
        internal byte[] Bytes = new byte[0];
        internal List<DCXOBJ> Items;

        internal DCXELM(int tag, string vr)
        {
            Tag = tag;
            _VR = vr;
        }

        /// <summary>(group &lt;&lt; 16) | element.</summary>
        public int Tag { get; }

        /// <summary>Reads the element's bytes in another value representation from now on.</summary>
        public VR_CODE ValueRepresentation
        {
            set { _VR = value.ToString().Substring("VR_CODE_".Length); }
        }

        /// <summary>
        /// A text without its padding, the first number of a numeric element, or for a sequence
        /// a new iterator at its first item.
        /// </summary>
        public object Value
        {
            get
            {
                if (_VR == "SQ") return new DCXOBJIterator(Items);
                Array numbers = ValueArray as Array;
                if (numbers == null) return Encoding.UTF8.GetString(Bytes).Trim(' ', '\0');
                return numbers.Length > 0 ? numbers.GetValue(0) : null;
            }
        }

        /// <summary>All the numbers of a numeric element, null for any other.</summary>
        public object ValueArray
        {
            get
            {
                Array numbers;
                switch (_VR)
                {
                    case "US": case "OW": numbers = new ushort[Bytes.Length / 2]; break;
                    case "SS": numbers = new short[Bytes.Length / 2]; break;
                    case "UL": numbers = new uint[Bytes.Length / 4]; break;
                    case "SL": numbers = new int[Bytes.Length / 4]; break;
                    case "FL": numbers = new float[Bytes.Length / 4]; break;
                    case "FD": numbers = new double[Bytes.Length / 8]; break;
                    case "OB": numbers = new byte[Bytes.Length]; break;
                    default: return null;
                }
                Buffer.BlockCopy(Bytes, 0, numbers, 0, Buffer.ByteLength(numbers));
                return numbers;
            }
        }
    }

    /// <summary>Walks a list: AtEnd, Get, Next.</summary>
    public class DCXIterator<T>
    {
        readonly List<T> _List;
        int _Position;

        internal DCXIterator(List<T> list)
        {
            _List = list;
        }

        public bool AtEnd() { return _Position >= _List.Count; }
        public T Get() { return _List[_Position]; }
        public void Next() { _Position++; }
    }

    public class DCXELMIterator : DCXIterator<DCXELM>
    {
        internal DCXELMIterator(List<DCXELM> elements) : base(elements) { }
    }

    public class DCXOBJIterator : DCXIterator<DCXOBJ>
    {
        internal DCXOBJIterator(List<DCXOBJ> items) : base(items) { }
    }
}
