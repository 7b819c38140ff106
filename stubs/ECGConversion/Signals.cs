// Stand-in for the signal part of the ECGConversion toolkit (the open-source ECG conversion
// library), which no registry here serves: only the members that the DICOM format and its example use.
using System;

namespace ECGConversion.ECGSignals
{
    public interface ISignal
    {
        int getSignals(out Signals signals);
        int getSignalsToObj(Signals signals);
        int setSignals(Signals signals);
    }

    /// <summary>
    /// Lead types numbered as in SCP-ECG.
    /// </summary>
    public enum LeadType
    {
        Unknown = 0, I = 1, II = 2, V1 = 3, V2 = 4, V3 = 5, V4 = 6, V5 = 7, V6 = 8,
        III = 61, aVR = 62, aVL = 63, aVF = 64
    }

    /// <summary>
    /// The MDC names of the leads, numbered as LeadType so that one converts to the other.
    /// </summary>
    public enum LeadTypeVitalRefId
    {
        MDC_ECG_LEAD_I = 1, MDC_ECG_LEAD_II = 2,
        MDC_ECG_LEAD_V1 = 3, MDC_ECG_LEAD_V2 = 4, MDC_ECG_LEAD_V3 = 5, MDC_ECG_LEAD_V4 = 6, MDC_ECG_LEAD_V5 = 7, MDC_ECG_LEAD_V6 = 8,
        MDC_ECG_LEAD_III = 61, MDC_ECG_LEAD_AVR = 62, MDC_ECG_LEAD_AVL = 63, MDC_ECG_LEAD_AVF = 64
    }

    /// <summary>
    /// One lead: its rhythm samples from RhythmStart to RhythmEnd, and its median beat.
    /// </summary>
    public class Signal
    {
        public LeadType Type = LeadType.Unknown;
        public short[] Rhythm;
        public short[] Median;
        public int RhythmStart;
        public int RhythmEnd;
    }

    /// <summary>
    /// The leads of an ECG with their sample rates and multipliers (AVM, in microvolts per unit).
    /// </summary>
    public class Signals
    {
        Signal[] _Leads = new Signal[0];

        public int RhythmSamplesPerSecond;
        public double RhythmAVM;
        public int MedianSamplesPerSecond;
        public double MedianAVM;
        /// <summary>Length of the median beat in milliseconds.</summary>
        public ushort MedianLength;

        public byte NrLeads
        {
            get { return (byte)_Leads.Length; }
            set { Array.Resize(ref _Leads, value); }
        }

        public Signal this[int lead]
        {
            get { return _Leads[lead]; }
            set { _Leads[lead] = value; }
        }

        /// <summary>
        /// Cuts from every rhythm the leading and trailing samples at which all leads hold the
        /// padding value.
        /// </summary>
        public void TrimSignals(short padding)
        {
            int length = int.MaxValue;
            foreach (Signal lead in _Leads) if (lead != null && lead.Rhythm != null) length = Math.Min(length, lead.Rhythm.Length);
            if (length == int.MaxValue) return;

            int start = 0, end = length;
            while (start < end && IsPadding(start, padding)) start++;
            while (end > start && IsPadding(end - 1, padding)) end--;

            foreach (Signal lead in _Leads)
            {
                if (lead == null || lead.Rhythm == null) continue;
                short[] rhythm = new short[end - start];
                Array.Copy(lead.Rhythm, start, rhythm, 0, rhythm.Length);
                lead.Rhythm = rhythm;
                lead.RhythmEnd = lead.RhythmStart + rhythm.Length - 1;
            }
        }

        bool IsPadding(int sample, short padding)
        {
            foreach (Signal lead in _Leads) if (lead != null && lead.Rhythm != null && lead.Rhythm[sample] != padding) return false;
            return true;
        }
    }
}
