// Stand-in for the demographic part of the ECGConversion toolkit (the open-source ECG conversion
// library), which no registry here serves: only the members that the DICOM format and its example use.
using System;

namespace ECGConversion.ECGDemographics
{
    public enum AgeDefinition { Unspecified, Years, Months, Weeks, Days }
    public enum HeightDefinition { Unspecified, Centimeters, Millimeters }
    public enum WeightDefinition { Unspecified, Kilogram, Gram }
    public enum Sex { Unspecified, Male, Female, Null }
    public enum Race { Null }

    public class Date
    {
        public ushort Year;
        public byte Month;
        public byte Day;

        public Date(ushort year, byte month, byte day)
        {
            Year = year;
            Month = month;
            Day = day;
        }
    }

    public class AcquiringDeviceID
    {
        /// <summary>0 unknown, 1 50 Hz, 2 60 Hz.</summary>
        public byte ACFrequencyEnvironment;

        public AcquiringDeviceID(bool noDevice)
        {
        }
    }

    public class Drug
    {
    }

    public interface IDemographic
    {
        string LastName { get; set; }
        string FirstName { get; set; }
        string PatientID { get; set; }
        string SecondLastName { get; set; }
        string PrefixName { get; set; }
        string SuffixName { get; set; }
        int getPatientAge(out ushort val, out AgeDefinition def);
        int setPatientAge(ushort val, AgeDefinition def);
        Date PatientBirthDate { get; set; }
        int getPatientHeight(out ushort val, out HeightDefinition def);
        int setPatientHeight(ushort val, HeightDefinition def);
        int getPatientWeight(out ushort val, out WeightDefinition def);
        int setPatientWeight(ushort val, WeightDefinition def);
        Sex Gender { get; set; }
        Race PatientRace { get; set; }
        AcquiringDeviceID AcqMachineID { get; set; }
        AcquiringDeviceID AnalyzingMachineID { get; set; }
        DateTime TimeAcquisition { get; set; }
        ushort BaselineFilter { get; set; }
        ushort LowpassFilter { get; set; }
        byte FilterBitmap { get; set; }
        string[] FreeTextFields { get; set; }
        string SequenceNr { get; set; }
        string AcqInstitution { get; set; }
        string AnalyzingInstitution { get; set; }
        string AcqDepartment { get; set; }
        string AnalyzingDepartment { get; set; }
        string ReferringPhysician { get; set; }
        string OverreadingPhysician { get; set; }
        string TechnicianDescription { get; set; }
        ushort SystolicBloodPressure { get; set; }
        ushort DiastolicBloodPressure { get; set; }
        Drug[] Drugs { get; set; }
        string[] ReferralIndication { get; set; }
        string RoomDescription { get; set; }
        byte StatCode { get; set; }
    }
}
