// Stand-in for the diagnostic and measurement parts of the ECGConversion toolkit (the open-source
// ECG conversion library), which no registry here serves: only the members that the DICOM format
// and its example use.
using System;

namespace ECGConversion.ECGDiagnostic
{
    public class Statements
    {
        public bool confirmed;
        public DateTime time;
        public string[] statement;
    }

    public interface IDiagnostic
    {
        int getDiagnosticStatements(out Statements stat);
        int setDiagnosticStatements(Statements stat);
    }
}

namespace ECGConversion.ECGGlobalMeasurements
{
    /// <summary>
    /// The fiducial points (ms) and axes (degrees) of one beat, or of all beats when global.
    /// </summary>
    public class GlobalMeasurement
    {
        public const ushort NoValue = ushort.MaxValue;

        public ushort Ponset = NoValue;
        public ushort Poffset = NoValue;
        public ushort QRSonset = NoValue;
        public ushort QRSoffset = NoValue;
        public ushort Toffset = NoValue;
        public short Paxis;
        public short QRSaxis;
        public short Taxis;
    }

    public class GlobalMeasurements
    {
        public ushort AvgRR = GlobalMeasurement.NoValue;
        public ushort AvgPP = GlobalMeasurement.NoValue;
        public ushort QTc = GlobalMeasurement.NoValue;
        public ushort VentRate = GlobalMeasurement.NoValue;
        public ushort PRint = GlobalMeasurement.NoValue;
        public ushort QRSdur = GlobalMeasurement.NoValue;
        public ushort QTdur = GlobalMeasurement.NoValue;
        public GlobalMeasurement[] measurment;
    }

    public interface IGlobalMeasurement
    {
        int getGlobalMeasurements(out GlobalMeasurements mes);
        int setGlobalMeasurements(GlobalMeasurements mes);
    }
}
