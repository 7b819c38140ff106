/*
 * Encodes DICOM elements as explicit VR little-endian bytes, so each test can build a file with
 * exactly the tags it needs. Element is the base encoder. Text, US, UL and OW encode values, while
 * Seq and Item nest them. Code, Channel, Group, Measurement and Statement use these to assemble
 * the waveform, channel and annotation structures. Open puts the SOP class and modality first,
 * writes a 128-byte preamble and "DICM", loads the file through DCXOBJ and hands the object to
 * RZDCXDICOMFormat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ECGConversion.DICOM;
using rzdcxLib;
using T = rzdcxLib.DICOM_TAGS_ENUM;

namespace Tests
{
    /// <summary>
    /// Writes the tests' DICOM Part 10 files (explicit VR little endian) and opens them as the
    /// format's caller does.
    /// </summary>
    static class DicomFile
    {
        /// <summary>
        /// This is the SOP class the format accepts; tests pass other UIDs to see a file rejected.
        /// </summary>
        public const string Ecg12Lead = "1.2.840.10008.5.1.4.1.1.9.1.1";

        /// <summary>
        /// The tag's high 16 bits are the group and its low 16 bits the element, each written as a
        /// little-endian ushort. OW and SQ get two reserved zero bytes and a 4-byte length, while
        /// other VRs get a 2-byte length. The optional length replaces the real one, which lets Seq
        /// write 0xFFFFFFFF and still append the bytes.
        /// </summary>
        static byte[] Element(T tag, string vr, byte[] value, uint? length = null)
        {
            List<byte> el = new List<byte>();
            el.AddRange(BitConverter.GetBytes((ushort)((int)tag >> 16)));
            el.AddRange(BitConverter.GetBytes((ushort)((int)tag & 0xFFFF)));
            el.AddRange(Encoding.ASCII.GetBytes(vr));
            if (vr == "OW" || vr == "SQ") el.AddRange(new byte[2].Concat(BitConverter.GetBytes(length ?? (uint)value.Length)));
            else el.AddRange(BitConverter.GetBytes((ushort)value.Length));
            el.AddRange(value);
            return el.ToArray();
        }

        public static byte[] Text(T tag, string vr, string value)
        {
            // DICOM values must have even length, so UI is padded with NUL and other VRs with a
            // space: "F" becomes "F " and "P-17" is unchanged.
            if (value.Length % 2 == 1) value += vr == "UI" ? "\0" : " ";
            return Element(tag, vr, Encoding.ASCII.GetBytes(value));
        }

        public static byte[] US(T tag, params ushort[] values)
        {
            // The values are laid end to end in little-endian order, so US(tag, 1, 0) gives the
            // four bytes 01 00 00 00.
            return Element(tag, "US", values.SelectMany(BitConverter.GetBytes).ToArray());
        }

        public static byte[] UL(T tag, params uint[] values)
        {
            return Element(tag, "UL", values.SelectMany(BitConverter.GetBytes).ToArray());
        }

        public static byte[] OW(T tag, params short[] values)
        {
            return Element(tag, "OW", values.SelectMany(BitConverter.GetBytes).ToArray());
        }

        /// <summary>A sequence of undefined length whose items have a defined length.</summary>
        public static byte[] Seq(T tag, params byte[][] items)
        {
            List<byte> seq = new List<byte>();
            // Each item is the item tag (FFFE,E000), written as FE FF 00 E0, with its defined
            // length. After the last item, a zero-length sequence delimiter (FFFE,E0DD) ends the
            // undefined-length sequence.
            foreach (byte[] item in items)
                seq.AddRange(new byte[] { 0xFE, 0xFF, 0x00, 0xE0 }.Concat(BitConverter.GetBytes((uint)item.Length)).Concat(item));
            seq.AddRange(new byte[] { 0xFE, 0xFF, 0xDD, 0xE0, 0, 0, 0, 0 });
            return Element(tag, "SQ", seq.ToArray(), 0xFFFFFFFF);
        }

        public static byte[] Item(params byte[][] elements)
        {
            // An empty array passed for an optional element adds no bytes, which is how the
            // builders below leave elements out.
            return elements.SelectMany(e => e).ToArray();
        }

        public static byte[] Code(T tag, string value, string scheme, string version = null)
        {
            return Seq(tag, Item(Text(T.CodeValue, "SH", value), Text(T.CodingSchemeDesignator, "SH", scheme),
                version == null ? new byte[0] : Text(T.CodingSchemeVersion, "SH", version)));
        }

        /// <summary>A channel definition with its lead code, sensitivity and units, and filters.</summary>
        public static byte[] Channel(string lead, string sensitivity = "5", string units = "uV", string scheme = "SCPECG", params byte[][] more)
        {
            // The extra elements go after the fixed ones; the tests use them for filter
            // frequencies. Sensitivity units are coded in UCUM.
            return Item(new[] { Code(T.ChannelSourceSequence, lead, scheme), Text(T.ChannelSensitivity, "DS", sensitivity),
                Code(T.ChannelSensitivityUnitsSequence, units, "UCUM"), Text(T.ChannelSensitivityCorrectionFactor, "DS", "1"),
                Text(T.ChannelBaseline, "DS", "0"), Text(T.ChannelSampleSkew, "DS", "0") }.Concat(more).ToArray());
        }

        /// <summary>One multiplexed group; data is interleaved by channel.</summary>
        public static byte[] Group(string originality, string frequency, int samples, byte[][] channels, short[] data, byte[] padding = null)
        {
            // The channel and sample counts come from the arguments and are never checked against
            // data. The optional padding element goes between the channel definitions and the
            // waveform data.
            return Item(Text(T.WaveformOriginality, "CS", originality), US(T.NumberOfWaveformChannels, (ushort)channels.Length),
                UL(T.NumberOfWaveformSamples, (uint)samples), Text(T.SamplingFrequency, "DS", frequency),
                Seq(T.ChannelDefinitionSequence, channels), padding ?? new byte[0], OW(T.WaveformData, data));
        }

        /// <summary>A measurement annotation on all channels of group 1, valued or at a sample position.</summary>
        public static byte[] Measurement(string code, ushort group, string value = null, string units = "ms", uint? point = null)
        {
            // Referenced channels 1, 0 means group 1, channel 0. With no value, the units and
            // NumericValue are left out. A point adds TemporalRangeType POINT and the sample
            // position instead.
            return Item(Code(T.ConceptNameCodeSequence, code, "SCPECG", "1.3"),
                value == null ? new byte[0] : Code(T.MeasurementUnitsCodeSequence, units, "UCUM", "1.4"),
                point == null ? new byte[0] : Text(T.TemporalRangeType, "CS", "POINT"),
                US(T.ReferencedWaveformChannels, 1, 0),
                point == null ? new byte[0] : UL(T.ReferencedSamplePositions, point.Value),
                US(T.AnnotationGroupNumber, group), value == null ? new byte[0] : Text(T.NumericValue, "DS", value));
        }

        public static byte[] Statement(string text, ushort group)
        {
            return Item(US(T.AnnotationGroupNumber, group), Text(T.UnformattedTextValue, "ST", text));
        }

        /// <summary>Writes the file and loads it through DCXOBJ.openFile into the format.</summary>
        public static RZDCXDICOMFormat Open(params byte[][] elements)
        {
            // Defaults to the 12-lead SOP class with modality "ECG".
            return Open(Ecg12Lead, "ECG", elements);
        }

        public static RZDCXDICOMFormat Open(string sopClass, string modality, params byte[][] elements)
        {
            string path = Path.GetTempFileName();
            // The SOP class and modality come first, followed by the caller's elements in the
            // order given.
            byte[] body = Item(new[] { Text(T.sopClassUid, "UI", sopClass), Text(T.Modality, "CS", modality) }.Concat(elements).ToArray());
            // No file meta group is written; the data set follows "DICM" directly.
            File.WriteAllBytes(path, new byte[128].Concat(Encoding.ASCII.GetBytes("DICM")).Concat(body).ToArray());
            DCXOBJ obj = new DCXOBJ();
            obj.openFile(path);
            // The temporary file is deleted as soon as openFile returns, and nothing later reads
            // the path.
            File.Delete(path);
            return new RZDCXDICOMFormat(obj);
        }
    }
}
