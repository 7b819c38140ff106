/*
 * Checks what RZDCXDICOMFormat makes of DICOM files built byte by byte with DicomFile. These cover
 * acceptance, leads, demographics, filters, statements, global measurements, rescaling, padding
 * trims, medians and the public parse helpers. Waveform adds a default 12-lead, 500 Hz group of
 * four samples when given none. Samples fills the data so that each value shows its lead and
 * sample index. GetMeasurements always adds that default group, so sample positions turn into
 * milliseconds at 500 Hz.
 */
using System;
using System.Linq;
using ECGConversion.DICOM;
using ECGConversion.ECGDemographics;
using ECGConversion.ECGDiagnostic;
using ECGConversion.ECGGlobalMeasurements;
using ECGConversion.ECGSignals;
using Xunit;
using static Tests.DicomFile;
using T = rzdcxLib.DICOM_TAGS_ENUM;

namespace Tests
{
    public class ECGConversionDICOMTests
    {
        /// <summary>
        /// The expected lead types put these SCPECG codes in the order I, II, III, aVR, aVL, aVF
        /// and V1 to V6.
        /// </summary>
        static readonly int[] LeadCodes = { 1, 2, 61, 62, 63, 64, 3, 4, 5, 6, 7, 8 };

        static byte[][] Channels(params byte[][] more)
        {
            return LeadCodes.Select(code => Channel("5.6.3-9-" + code, more: more)).ToArray();
        }

        /// <summary>Sample x of lead c is c * 100 + x.</summary>
        static short[] Samples(int leads, int samples)
        {
            short[] data = new short[leads * samples];
            // Samples are interleaved, so index i is lead i % leads and sample i / leads. With 12
            // leads, index 38 is lead 2, sample 3, which gets the value 203.
            for (int i = 0; i < data.Length; i++) data[i] = (short)(i % leads * 100 + i / leads);
            return data;
        }

        static byte[] Waveform(params byte[][] groups)
        {
            // With no groups given, one original group of 12 leads, 500 Hz and 4 samples is used.
            return Seq(T.WaveformSequence, groups.Length > 0 ? groups : new[] { Group("ORIGINAL", "500", 4, Channels(), Samples(12, 4)) });
        }

        static byte[] Annotations(params byte[][] items)
        {
            return Seq(T.AnnotationSequence, items);
        }

        static Signals GetSignals(RZDCXDICOMFormat format)
        {
            Signals signals;
            Assert.Equal(0, format.Signals.getSignals(out signals));
            return signals;
        }

        static GlobalMeasurements GetMeasurements(params byte[][] items)
        {
            GlobalMeasurements mes;
            // Fails the test unless the format returns 0.
            Assert.Equal(0, Open(Waveform(), Annotations(items)).GlobalMeasurements.getGlobalMeasurements(out mes));
            return mes;
        }

        [Fact]
        public void AcceptsOnlyA12LeadEcgOfModalityEcg()
        {
            Assert.True(Open(Waveform()).Works());
            // This SOP class UID differs from the 12-lead one, so Works is false even with
            // modality ECG.
            Assert.False(Open("1.2.840.10008.5.1.4.1.1.9.1.2", "ECG", Waveform()).Works());
            Assert.False(Open(Ecg12Lead, "OT", Waveform()).Works());

            // Without a Waveform Sequence the object is still judged, and a point measurement keeps its position.
            Assert.False(Open("1.2.840.10008.5.1.4.1.1.9.1.2", "ECG").Works());
            GlobalMeasurements mes;
            // No waveform means no sampling rate, so position 50 stays 50 rather than becoming
            // milliseconds.
            Assert.Equal(0, Open(Annotations(Measurement("5.10.2.1-3", 0, "857"), Measurement("5.10.3-1", 0, point: 50))).GlobalMeasurements.getGlobalMeasurements(out mes));
            Assert.Equal(50, mes.measurment[0].Ponset);
        }

        [Fact]
        public void ReadsTheLeadsOfTheRhythmGroup()
        {
            short[] data = Samples(12, 4);
            // Index 12 * 3 + 2 is lead 2, sample 3, so lead 2 reads 200, 201, 202, -1.
            data[12 * 3 + 2] = -1;
            Signals signals = GetSignals(Open(Waveform(Group("ORIGINAL", "500", 4, Channels(), data))));

            Assert.Equal(12, signals.NrLeads);
            Assert.Equal(new[] { LeadType.I, LeadType.II, LeadType.III, LeadType.aVR, LeadType.aVL, LeadType.aVF,
                LeadType.V1, LeadType.V2, LeadType.V3, LeadType.V4, LeadType.V5, LeadType.V6 }, Enumerable.Range(0, 12).Select(i => signals[i].Type).ToArray());
            Assert.Equal(500, signals.RhythmSamplesPerSecond);
            // RhythmAVM is the channel sensitivity of 5 uV.
            Assert.Equal(5, signals.RhythmAVM);
            Assert.Equal(new short[] { 200, 201, 202, -1 }, signals[2].Rhythm);
            Assert.Equal(0, signals[2].RhythmStart);
            // RhythmEnd is the last index (3 for four samples), not a count.
            Assert.Equal(3, signals[2].RhythmEnd);
            // A single group carries no median.
            Assert.Null(signals[2].Median);
        }

        [Fact]
        public void NamesMdcLeadsAndLeavesUnknownCodesUnknown()
        {
            Signals signals = GetSignals(Open(Waveform(Group("ORIGINAL", "500", 2,
                new[] { Channel("MDC_ECG_LEAD_AVF", scheme: "MDC"), Channel("MDC_ECG_LEAD_X", scheme: "MDC") }, Samples(2, 2)))));

            Assert.Equal(LeadType.aVF, signals[0].Type);
            // An MDC code the format doesn't know gives Unknown rather than failing.
            Assert.Equal(LeadType.Unknown, signals[1].Type);
        }

        [Fact]
        public void ReadsTheDemographics()
        {
            IDemographic demo = Open(Waveform(), Text(T.AcquisitionDate, "DA", "20240105"), Text(T.InstitutionName, "LO", "General Hospital"),
                Text(T.ReferringPhysiciansName, "PN", "Smith^Ann"), Text(T.NameOfPhysiciansReadingStudy, "PN", "Jones^Bob"),
                Text(T.PatientsName, "PN", "Doe^John^^Dr"), Text(T.patientID, "LO", "P-17"), Text(T.PatientsBirthDate, "DA", "19800215"),
                Text(T.PatientsSex, "CS", "F"), Text(T.PatientsAge, "AS", "043Y"), Text(T.PatientsWeight, "DS", "72.4"),
                Text(T.studyInstanceUID, "UI", "1.2.3.42"), Text(T.VisitComments, "LT", "fasting")).Demographics;

            Assert.Equal("Doe", demo.LastName);
            Assert.Equal("John", demo.FirstName);
            // The empty middle component of "Doe^John^^Dr" gives an empty SecondLastName, and the
            // fourth component gives the prefix.
            Assert.Equal("", demo.SecondLastName);
            Assert.Equal("Dr", demo.PrefixName);
            Assert.Equal("P-17", demo.PatientID);
            Assert.Equal(Sex.Female, demo.Gender);
            Assert.Equal(new[] { 1980, 2, 15 }, new int[] { demo.PatientBirthDate.Year, demo.PatientBirthDate.Month, demo.PatientBirthDate.Day });
            ushort val;
            WeightDefinition weight;
            Assert.Equal(0, demo.getPatientWeight(out val, out weight));
            // The weight "72.4" is cut to 72 kg.
            Assert.Equal(72, val);
            Assert.Equal(WeightDefinition.Kilogram, weight);
            Assert.Equal(new DateTime(2024, 1, 5), demo.TimeAcquisition);
            Assert.Equal("General Hospital", demo.AcqInstitution);
            Assert.Equal("Smith^Ann", demo.ReferringPhysician);
            Assert.Equal("Jones^Bob", demo.OverreadingPhysician);
            Assert.Equal("42", demo.SequenceNr);
            Assert.Equal(new[] { "fasting" }, demo.FreeTextFields);
        }

        [Theory]
        [InlineData("045Y", 45, AgeDefinition.Years)]
        [InlineData("006M", 6, AgeDefinition.Months)]
        [InlineData("003W", 3, AgeDefinition.Weeks)]
        [InlineData("010D", 10, AgeDefinition.Days)]
        [InlineData("12", 12, AgeDefinition.Years)]
        public void ReadsTheAgeInItsUnit(string age, int expected, AgeDefinition unit)
        {
            ushort val;
            AgeDefinition def;
            Assert.Equal(0, Open(Waveform(), Text(T.PatientsAge, "AS", age)).Demographics.getPatientAge(out val, out def));
            Assert.Equal(expected, val);
            Assert.Equal(unit, def);
        }

        [Theory]
        [InlineData("50", 0x0A, 1)]
        [InlineData("60", 0x09, 2)]
        [InlineData("0", 0x08, 0)]
        public void ReadsFiltersAndTheNotchAsAcFrequency(string notch, byte bitmap, byte ac)
        {
            IDemographic demo = Open(Waveform(Group("ORIGINAL", "500", 4, Channels(Text(T.FilterLowFrequency, "DS", "0.05"),
                Text(T.FilterHighFrequency, "DS", "150"), Text(T.NotchFilterFrequency, "DS", notch)), Samples(12, 4)))).Demographics;

            // A low filter of 0.05 Hz becomes 5 in hundredths of a hertz.
            Assert.Equal(5, demo.BaselineFilter);
            Assert.Equal(150, demo.LowpassFilter);
            Assert.Equal(bitmap, demo.FilterBitmap);
            Assert.Equal(ac, demo.AcqMachineID.ACFrequencyEnvironment);
        }

        [Fact]
        public void KeepsTheStatementsOfTheHighestGroupWithText()
        {
            Statements stat;
            // Group 1 is the highest group and holds text. Its item with no text is skipped, and
            // the expected lines leave out "CONFIRMED REPORT" while confirmed is true.
            RZDCXDICOMFormat format = Open(Waveform(), Text(T.VerificationDateTime, "DT", "20240106"), Annotations(
                Statement("Old reading", 0), Statement("Sinus rhythm", 1), Statement("Normal ECG", 1),
                Item(US(T.AnnotationGroupNumber, 1)), Statement("CONFIRMED REPORT", 1)));

            Assert.Equal(0, format.Diagnostics.getDiagnosticStatements(out stat));
            Assert.Equal(new[] { "Sinus rhythm", "Normal ECG" }, stat.statement);
            Assert.True(stat.confirmed);
            Assert.Equal(new DateTime(2024, 1, 6), stat.time);

            // With no annotations, the result is 1 and a null Statements.
            Assert.Equal(1, Open(Waveform()).Diagnostics.getDiagnosticStatements(out stat));
            Assert.Null(stat);
        }

        [Fact]
        public void ReadsTheGlobalMeasurements()
        {
            GlobalMeasurements mes = GetMeasurements(Measurement("5.10.2.1-3", 0, "857"), Measurement("5.10.2.5-5", 0, "420"),
                Measurement("5.10.2.5-1", 0, "70", "/min"), Measurement("5.13.5-7", 0, "160"), Measurement("5.13.5-9", 0, "92"),
                Measurement("5.13.5-11", 0, "380"), Measurement("5.10.3-1", 0, "100"), Measurement("5.10.3-3", 0, "240"),
                Measurement("5.10.3-13", 0, "-30", "deg"));

            // No PP value is given, so AvgPP holds NoValue. NoValue is compared as an int, like
            // the others.
            Assert.Equal(new[] { 857, GlobalMeasurement.NoValue, 420, 70, 160, 92, 380 },
                new[] { mes.AvgRR, mes.AvgPP, mes.QTc, mes.VentRate, mes.PRint, mes.QRSdur, mes.QTdur }.Select(v => (int)v));
            GlobalMeasurement beat = Assert.Single(mes.measurment);
            Assert.Equal(100, beat.Ponset);
            Assert.Equal(240, beat.QRSonset);
            Assert.Equal(GlobalMeasurement.NoValue, beat.Toffset);
            // The QRS axis keeps its sign, -30 degrees.
            Assert.Equal(-30, beat.QRSaxis);
        }

        [Fact]
        public void GivesEachPerBeatGroupItsOwnRowAndMergesDisjointGlobalRows()
        {
            // Group 0 gives the first row (Ponset 100), and groups 100 and 101 each add their own.
            GlobalMeasurements mes = GetMeasurements(Measurement("5.10.2.1-3", 0, "857"), Measurement("5.10.3-1", 0, "100"),
                Measurement("5.10.3-1", 100, "102"), Measurement("5.10.3-1", 101, "98"));
            Assert.Equal(new ushort[] { 100, 102, 98 }, mes.measurment.Select(m => m.Ponset));

            // When group 0 has only global values, it gives no row.
            mes = GetMeasurements(Measurement("5.10.2.1-3", 0, "857"), Measurement("5.10.3-1", 100, "102"), Measurement("5.10.3-1", 101, "98"));
            Assert.Equal(new ushort[] { 102, 98 }, mes.measurment.Select(m => m.Ponset));

            // Groups 0 and 1 set different fields, so they fold into a single row.
            mes = GetMeasurements(Measurement("5.10.2.1-3", 0, "857"), Measurement("5.10.3-11", 0, "45", "deg"), Measurement("5.10.3-1", 1, "100"));
            GlobalMeasurement beat = Assert.Single(mes.measurment);
            Assert.Equal(45, beat.Paxis);
            Assert.Equal(100, beat.Ponset);
        }

        [Fact]
        public void TurnsSamplePositionsIntoMilliseconds()
        {
            // At 500 Hz one sample is 2 ms, so positions 50, 120 and 300 become 100, 240 and 600
            // ms. Offsets that aren't given stay NoValue.
            GlobalMeasurements mes = GetMeasurements(Measurement("5.10.2.1-3", 0, "857"),
                Measurement("5.10.3-1", 0, point: 50), Measurement("5.10.3-3", 0, point: 120), Measurement("5.10.3-5", 0, point: 300));

            GlobalMeasurement beat = Assert.Single(mes.measurment);
            Assert.Equal(new ushort[] { 100, GlobalMeasurement.NoValue, 240, GlobalMeasurement.NoValue, 600 },
                new[] { beat.Ponset, beat.Poffset, beat.QRSonset, beat.QRSoffset, beat.Toffset });
        }

        [Fact]
        public void RescalesEveryLeadToTheMultiplierOfChannelZero()
        {
            // Channel 1 is 0.01 mV, which is 10 uV or twice channel 0's 5 uV. Its raw samples 3
            // and -4 therefore become 6 and -8.
            Signals signals = GetSignals(Open(Waveform(Group("ORIGINAL", "500", 2,
                new[] { Channel("5.6.3-9-1", "5", "uV"), Channel("5.6.3-9-2", "0.01", "mV") }, new short[] { 1, 3, 2, -4 }))));

            Assert.Equal(5, signals.RhythmAVM);
            Assert.Equal(new short[] { 1, 2 }, signals[0].Rhythm);
            Assert.Equal(new short[] { 6, -8 }, signals[1].Rhythm);
        }

        [Fact]
        public void TrimsThePaddingThatAllLeadsShare()
        {
            short[] data = Samples(2, 6);
            // With 2 leads, these indexes pad samples 0, 1 and 5 of both leads and sample 4 of
            // lead 1 alone. Only samples padded in every lead are cut, leaving samples 2 to 4.
            foreach (int i in new[] { 0, 1, 2, 3, 10, 11, 9 }) data[i] = 32767;
            Signals signals = GetSignals(Open(Waveform(Group("ORIGINAL", "500", 6, Channels().Take(2).ToArray(), data, OW(T.WaveformPaddingValue, 32767)))));
            Assert.Equal(new short[] { 2, 3, 4 }, signals[0].Rhythm);
            Assert.Equal(new short[] { 102, 103, 32767 }, signals[1].Rhythm);
            // RhythmEnd counts within the trimmed data, so the three kept samples end at 2.
            Assert.Equal(2, signals[1].RhythmEnd);

            // Padding above 32767 can't be a short sample, so nothing is trimmed.
            signals = GetSignals(Open(Waveform(Group("ORIGINAL", "500", 6, Channels().Take(2).ToArray(), data, OW(T.WaveformPaddingValue, -32768)))));
            Assert.Equal(6, signals[0].Rhythm.Length);
        }

        [Fact]
        public void ReadsMediansFromADerivedSecondGroupOfAsManyChannels()
        {
            byte[] rhythm = Group("ORIGINAL", "500", 4, Channels(), Samples(12, 4));
            // The derived group has 50 samples at 250 Hz, which gives a MedianLength of 200 ms.
            // The rhythm keeps the first group's four samples.
            Signals signals = GetSignals(Open(Waveform(rhythm, Group("DERIVED", "250", 50, Channels(), Samples(12, 50)))));
            Assert.Equal(200, signals.MedianLength);
            Assert.Equal(250, signals.MedianSamplesPerSecond);
            Assert.Equal(5, signals.MedianAVM);
            Assert.Equal(new short[] { 300, 301 }, signals[3].Median.Take(2));
            Assert.Equal(4, signals[3].Rhythm.Length);

            // A derived group with 2 channels against 12 rhythm leads gives no medians.
            signals = GetSignals(Open(Waveform(rhythm, Group("DERIVED", "250", 50, Channels().Take(2).ToArray(), Samples(2, 50)))));
            Assert.Null(signals[0].Median);

            // A file whose only group is derived yields code 2 and null signals.
            Assert.Equal(2, Open(Waveform(Group("DERIVED", "500", 4, Channels(), Samples(12, 4)))).Signals.getSignals(out signals));
            Assert.Null(signals);
        }

        [Fact]
        public void ParseHelpersHandleFractionsNullsAndRanges()
        {
            // Fractions are cut toward zero, and a trailing dot is accepted.
            Assert.Equal(-3, RZDCXDICOMFormat.ParseInt("-3.7"));
            Assert.Equal(12, RZDCXDICOMFormat.ParseInt("12."));
            Assert.Equal(int.MinValue, RZDCXDICOMFormat.ParseInt(null));
            Assert.Equal(7, RZDCXDICOMFormat.ParseUShort("7.9"));
            Assert.Equal(0, RZDCXDICOMFormat.ParseUShort(null));
            Assert.ThrowsAny<Exception>(() => RZDCXDICOMFormat.ParseUShort("70000"));
            // "-0.5" throws even though cutting it would give 0.
            Assert.ThrowsAny<Exception>(() => RZDCXDICOMFormat.ParseUShort("-0.5"));
            Assert.True(double.IsNaN(RZDCXDICOMFormat.ParseDouble(null)));
            Assert.ThrowsAny<Exception>(() => RZDCXDICOMFormat.ParseDouble(""));
        }
    }
}
