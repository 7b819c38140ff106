/*
 * Reads the DICOM file named on the command line into an rzdcx DCXOBJ, wraps it in
 * RZDCXDICOMFormat and prints the demographics, signals, diagnostic statements and global
 * measurements to the console. Works is checked first, and a rejected file stops the program. Each
 * later section getter returns 0 on success; any other code prints "none" for that section. The
 * exit code is 2 for wrong usage, 1 for a rejected file and 0 otherwise.
 */
using System;
using ECGConversion.DICOM;
using ECGConversion.ECGDemographics;
using ECGConversion.ECGDiagnostic;
using ECGConversion.ECGGlobalMeasurements;
using ECGConversion.ECGSignals;
using rzdcxLib;

namespace ECGConversionDICOMExample
{
    /// <summary>
    /// Loads a DICOM file as the format's caller does, wraps it and prints the ECG it holds.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Wrong usage returns 2, which keeps it apart from exit code 1 for a file the format
            // rejects.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ECGConversionDICOMExample.exe file.dcm");
                return 2;
            }
            DCXOBJ obj = new DCXOBJ();
            // The format reads only from the loaded object, in the same way the tests'
            // DicomFile.Open hands one over.
            obj.openFile(args[0]);
            RZDCXDICOMFormat format = new RZDCXDICOMFormat(obj);
            // The tests show Works is false unless the SOP class is the 12-lead ECG and the
            // modality is "ECG", so nothing else is read for other objects.
            bool works = format.Works();
            Console.WriteLine("Works: " + works);
            if (!works) return 1;

            IDemographic demo = format.Demographics;
            ushort age, height, weight;
            AgeDefinition ageDef;
            HeightDefinition heightDef;
            WeightDefinition weightDef;
            // The getters' return codes are ignored; each value is printed with its unit enum, so
            // an age of "043Y" prints as "43 Years".
            demo.getPatientAge(out age, out ageDef);
            demo.getPatientHeight(out height, out heightDef);
            demo.getPatientWeight(out weight, out weightDef);
            // PatientBirthDate can be null, and it is then printed as "?".
            Date birth = demo.PatientBirthDate;
            Console.WriteLine("Patient: " + demo.LastName + ", " + demo.FirstName + " (ID " + demo.PatientID + "), " + demo.Gender
                + ", born " + (birth == null ? "?" : birth.Year + "-" + birth.Month + "-" + birth.Day)
                + ", age " + age + " " + ageDef + ", height " + height + " " + heightDef + ", weight " + weight + " " + weightDef);
            Console.WriteLine("Acquired: " + demo.TimeAcquisition.ToString("yyyy-MM-dd") + " at " + demo.AcqInstitution + " / " + demo.AcqDepartment
                + ", referred by " + demo.ReferringPhysician + ", read by " + demo.OverreadingPhysician + ", technician " + demo.TechnicianDescription);
            // BaselineFilter counts hundredths of a hertz, so 5 means 0.05 Hz. The AC value is 0
            // unknown, 1 for 50 Hz or 2 for 60 Hz.
            Console.WriteLine("Filters: baseline " + demo.BaselineFilter + " (0.01 Hz), lowpass " + demo.LowpassFilter + " Hz, bitmap 0x"
                + demo.FilterBitmap.ToString("X2") + ", AC " + demo.AcqMachineID.ACFrequencyEnvironment + ", sequence " + demo.SequenceNr
                + ", comments: " + string.Join(" | ", demo.FreeTextFields));

            Signals signals;
            // Any nonzero code leaves nothing to print; the tests get 2 when the file has only a
            // derived group.
            if (format.Signals.getSignals(out signals) == 0)
            {
                Console.WriteLine("Signals: " + signals.NrLeads + " leads at " + signals.RhythmSamplesPerSecond + " Hz, AVM " + signals.RhythmAVM
                    + " uV; median " + signals.MedianLength + " ms at " + signals.MedianSamplesPerSecond + " Hz, AVM " + signals.MedianAVM + " uV");
                // RhythmStart and RhythmEnd are inclusive indexes, 0 and 3 for four samples.
                // Median is null when no matching derived group exists.
                for (int i = 0; i < signals.NrLeads; i++)
                    Console.WriteLine("  " + signals[i].Type + ": " + signals[i].Rhythm.Length + " samples (" + signals[i].RhythmStart + " to "
                        + signals[i].RhythmEnd + ")" + (signals[i].Median == null ? "" : ", median " + signals[i].Median.Length + " samples"));
            }
            else Console.WriteLine("Signals: none");

            Statements stat;
            if (format.Diagnostics.getDiagnosticStatements(out stat) == 0)
            {
                Console.WriteLine("Statements (" + (stat.confirmed ? "confirmed" : "unconfirmed") + ", " + stat.time.ToString("yyyy-MM-dd") + "):");
                foreach (string line in stat.statement) Console.WriteLine("  " + line);
            }
            else Console.WriteLine("Statements: none");

            GlobalMeasurements mes;
            if (format.GlobalMeasurements.getGlobalMeasurements(out mes) == 0)
            {
                // Absent values hold GlobalMeasurement.NoValue, which the line prints at the end
                // so a reader can spot them.
                Console.WriteLine("Measurements: RR " + mes.AvgRR + ", PP " + mes.AvgPP + ", QTc " + mes.QTc + ", rate " + mes.VentRate
                    + ", PR " + mes.PRint + ", QRS " + mes.QRSdur + ", QT " + mes.QTdur + " (" + GlobalMeasurement.NoValue + " = none)");
                // Each row holds one beat group's points in milliseconds and its axes in degrees.
                foreach (GlobalMeasurement m in mes.measurment)
                    Console.WriteLine("  P " + m.Ponset + "-" + m.Poffset + ", QRS " + m.QRSonset + "-" + m.QRSoffset + ", T end " + m.Toffset
                        + ", axes P " + m.Paxis + " QRS " + m.QRSaxis + " T " + m.Taxis);
            }
            else Console.WriteLine("Measurements: none");
            return 0;
        }
    }
}
