// Stand-in for the ECGConversion toolkit (the open-source ECG conversion library), which no
// registry here serves: only the members that the DICOM format and its example use.
using System;
using System.IO;
using ECGConversion.ECGDemographics;
using ECGConversion.ECGDiagnostic;
using ECGConversion.ECGGlobalMeasurements;
using ECGConversion.ECGSignals;

namespace ECGConversion
{
    /// <summary>
    /// An ECG file format: reads, writes and checks files, and hands out its parts.
    /// </summary>
    public abstract class IECGFormat : IDisposable
    {
        public abstract int Read(Stream input, int offset);
        public abstract int Read(string file, int offset);
        public abstract int Read(byte[] buffer, int offset);
        public abstract int Write(Stream output);
        public abstract int Write(string file);
        public abstract int Write(byte[] buffer, int offset);
        public abstract bool CheckFormat(Stream input, int offset);
        public abstract bool CheckFormat(string file, int offset);
        public abstract bool CheckFormat(byte[] buffer, int offset);
        public abstract IDemographic Demographics { get; }
        public abstract IDiagnostic Diagnostics { get; }
        public abstract IGlobalMeasurement GlobalMeasurements { get; }
        public abstract ISignal Signals { get; }
        public abstract void Anonymous(byte type);
        public abstract int getFileSize();
        public abstract bool Works();
        public abstract void Empty();

        public virtual void Dispose()
        {
            Empty();
        }
    }

    public static class ECGConverter
    {
        /// <summary>
        /// The member of enumType named or numbered by value; the enum's zero value when the text
        /// names none.
        /// </summary>
        public static object EnumParse(Type enumType, string value, bool ignoreCase)
        {
            try
            {
                object ret = Enum.Parse(enumType, value, ignoreCase);
                if (Enum.IsDefined(enumType, ret)) return ret;
            }
            catch (ArgumentException) { }
            catch (OverflowException) { }
            return Enum.ToObject(enumType, 0);
        }
    }

    public static class ECGTool
    {
        /// <summary>
        /// Rescales a lead from multiplier from to multiplier to; returns 1 and changes nothing
        /// when either is not positive.
        /// </summary>
        public static int ChangeMultiplier(short[] lead, double from, double to)
        {
            if (lead == null || from <= 0 || to <= 0) return 1;
            if (from == to) return 0;
            for (int i = 0; i < lead.Length; i++) lead[i] = (short)Math.Round(lead[i] * from / to);
            return 0;
        }

        /// <summary>
        /// Replaces the names and patient ID by type repeated to their length, the birth date by
        /// 1 January of its year and the sequence number by "1".
        /// </summary>
        public static void Anonymous(IDemographic demo, char type)
        {
            demo.LastName = Mask(demo.LastName, type);
            demo.FirstName = Mask(demo.FirstName, type);
            demo.SecondLastName = Mask(demo.SecondLastName, type);
            demo.PatientID = Mask(demo.PatientID, type);
            Date birth = demo.PatientBirthDate;
            if (birth != null) demo.PatientBirthDate = new Date(birth.Year, 1, 1);
            if (demo.SequenceNr != null) demo.SequenceNr = "1";
        }

        static string Mask(string text, char type)
        {
            return text == null ? null : new string(type, text.Length);
        }
    }
}
