/*
 * Adapts an ECG waveform object held by a DICOM toolkit to the converter's signal, demographic,
 * diagnostic and global-measurement interfaces. One instance implements all four, and the Signals,
 * Demographics, Diagnostics and GlobalMeasurements properties return it. The constructor finds the
 * waveform and annotation sequences once. It then fills cached fields in a fixed order: filter
 * settings, global measurements, raw channel data, diagnostic statements, and last a format check
 * that clears the held object when the SOP class or modality does not match. Demographic getters
 * read tags from the held object on every call, and signals are assembled on request from the
 * cached sample arrays. Every property setter discards its value, and the set methods store
 * nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;

using ECGConversion;
using ECGConversion.ECGSignals;
using ECGConversion.ECGDemographics;
using ECGConversion.ECGGlobalMeasurements;
using ECGConversion.ECGDiagnostic;
using rzdcxLib;

namespace ECGConversion.DICOM
{
    public sealed class RZDCXDICOMFormat : IECGFormat, ISignal, IDemographic, IDiagnostic, IGlobalMeasurement
    {
        #region static helper methods
        /// <summary>
        /// Indexes into the caret-separated components of Patient's Name as read by getName:
        /// family, given, middle, prefix and suffix, in that order.
        /// </summary>
        public const int FAMILY = 0;
        public const int GIVEN  = 1;
        public const int MIDDLE = 2;
        public const int PREFIX = 3;
        public const int SUFFIX = 4;
        private enum GenerateSequenceNr : int { 
                                  False=0, True=1, Always=2, 
                                  No =0, Yes =1,
                                  Error=255 }

        /// <summary>
        /// Parses an integer in invariant culture and accepts a decimal point by truncating toward
        /// zero: "12.7" gives 12, "-12.7" gives -12, and "5." is completed to "5.0" and gives 5. A
        /// null string yields int.MinValue. Values outside the int range throw, and text that is
        /// not a number throws from double.Parse or int.Parse.
        /// </summary>
        public static int ParseInt( string str )
        {
            int ret = int.MinValue;
            if ( str != null )
            {
                if ( str.Contains( "." ) )
                {
                    if ( str.EndsWith( "." ) ) str += "0";
                    double val = double.Parse( str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
                    if ( val > int.MaxValue || val < int.MinValue ) { throw new Exception( "Value outside the allowed range (int)!" ); }
                    if ( val >= 0 ) { ret = (int) Math.Floor( val ); } else { ret = (int) Math.Ceiling( val ); }
                }
                else
                {
                    ret = int.Parse( str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
                }
            }
            return ret;
        }

        /// <summary>
        /// Works like ParseInt but for ushort: null yields 0 and "3.9" gives 3. Any value below 0
        /// or above 65535 throws, including a negative decimal such as "-0.5", which fails the
        /// range test before flooring.
        /// </summary>
        public static ushort ParseUShort( string str )
        {
            ushort ret = 0;
            if ( str != null )
            {
                if ( str.Contains( "." ) )
                {
                    if ( str.EndsWith( "." ) ) str += "0";
                    double val = double.Parse( str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
                    if ( val > ushort.MaxValue || val < ushort.MinValue ) { throw new Exception( "Value outside the allowed range (ushort)!" ); }
                    ret = (ushort) Math.Floor( val );
                }
                else
                {
                    ret = ushort.Parse( str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
                }
            }
            return ret;
        }

        /// <summary>
        /// Appends "0" to a trailing point so that "7." parses as 7.0. Null yields NaN, but an
        /// empty string throws from double.Parse. The weight and height getters catch that
        /// exception and return 1.
        /// </summary>
        public static double ParseDouble( string str )
        {
            double ret = double.NaN;
            if ( str != null )
            {
                if ( str.EndsWith( "." ) ) str += "0";
                ret = double.Parse( str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
            }
            return ret;
        }

        /// <summary>
        /// Follows the same rules as ParseDouble for float: null gives NaN, a trailing point is
        /// completed, and an empty or non-numeric string throws.
        /// </summary>
        public static float ParseFloat( string str )
        {
            float ret = float.NaN;
            if ( str != null )
            {
                if ( str.EndsWith( "." ) ) str += "0";
                ret = float.Parse( str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
            }
            return ret;
        }

        /// <summary>
        /// Annotation group numbers at or above this value mark per-beat measurements.
        /// ReadGlobalMeasurements treats lower groups as global averages and intervals.
        /// </summary>
        private int _StartPerBeatMeasurement { get { return 100; } }
        #endregion

        #region object definition
        /// <summary>
        /// The toolkit object that every tag read uses. Empty sets it to null, after which
        /// CheckFormat returns false.
        /// </summary>
        private rzdcxLib.DCXOBJ _DICOMData;
        /// <summary>
        /// Both filter values come from the Channel Definition Sequence and are kept only when
        /// positive and no larger than 65535. The high-pass value is multiplied by 100 first, so
        /// 0.05 is stored as 5; the low-pass value is stored as read.
        /// </summary>
        private ushort _HighpassFilter = 0;
        private ushort _LowpassFilter = 0;
        /// <summary>
        /// Bit 0x1 marks a 60 Hz notch, bit 0x2 a 50 Hz notch, and bit 0x8 a low-pass value that
        /// still fits a ushort after multiplying by 100. AcqMachineID turns the notch bits into an
        /// AC frequency environment.
        /// </summary>
        private byte _FilterMap = 0;
        /// <summary>
        /// The top-level Waveform Sequence. Each of its items is one multiplex group: item 0 feeds
        /// the rhythm data and item 1 may feed median data.
        /// </summary>
        private rzdcxLib.DCXELM _WaveformSequence = null;
        /// <summary>
        /// The top-level Annotation Sequence, the source of both diagnostic statements and
        /// measurements.
        /// </summary>
        private rzdcxLib.DCXELM _AnnotationsSequence = null;
        private ECGGlobalMeasurements.GlobalMeasurements _GlobalMeasurements;
        private Statements _Statements;
        /// <summary>
        /// Overwritten by the Waveform Originality of every waveform item, so the last item
        /// decides. It is true only for "DERIVED", which getSignalsToObj requires before it reads
        /// the second group as medians.
        /// </summary>
        private bool IsDerived = false;
        /// <summary>
        /// Set when the first waveform item's originality is anything other than "ORIGINAL".
        /// getSignalsToObj then returns 2 without building signals.
        /// </summary>
        private bool NotOriginal = false;
        /// <summary>
        /// Stays -1 until read. The First fields are filled from waveform item 0 and the Second
        /// fields from item 1; later items do not change them.
        /// </summary>
        private int nrSamplesFirst = -1;
        private int nrSamplesSecond = -1;
        private string SamplingFrequencyFirst = "";
        private string SamplingFrequencySecond = "";
        /// <summary>
        /// Samples are widened from unsigned 16-bit words without sign, so they range from 0 to
        /// 65535. GetWaveform casts them back to short, which turns 65535 into -1.
        /// </summary>
        private int[] WaveFormDataFirst = null;
        private int[] WaveFormDataSecond = null;
        /// <summary>
        /// -1 means no padding value was read, and getSignalsToObj then skips TrimSignals.
        /// </summary>
        private short WaveformPaddingValue = -1;

        private byte NumberOfWaveformChannelsFirst = 0;
        private byte NumberOfWaveformChannelsSecond = 0;

        /// <summary>
        /// The lead count, taken from the first item's Number of Waveform Channels and copied into
        /// Signals.NrLeads.
        /// </summary>
        private byte NrLeads = 0;

        /// <summary>
        /// Returns the held toolkit object, which is null after Empty or after a failed format
        /// check.
        /// </summary>
        public DCXOBJ DICOMDate
        {
            get { return _DICOMData; }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Calls Empty, so a new instance holds no object until the other constructor assigns one.
        /// </summary>
        public RZDCXDICOMFormat() => Empty();

        /// <summary>
        /// Scans only top-level elements. If the Waveform or Annotation Sequence tag occurs more
        /// than once, the last occurrence is kept, and an element that throws while being read is
        /// skipped.
        /// </summary>
        public RZDCXDICOMFormat(rzdcxLib.DCXOBJ pdicomObject) : this()
        {
            _DICOMData = pdicomObject;
            rzdcxLib.DCXELMIterator eIt = _DICOMData.iterator();
            rzdcxLib.DCXELM currentElement = null;
            while (!eIt.AtEnd())
            {
                try
                {
                    currentElement = eIt.Get();
                    if (currentElement.Tag == (int)DICOM_TAGS_ENUM.WaveformSequence)
                    {
                        _WaveformSequence = currentElement;
                    }
                    if (currentElement.Tag == (int) DICOM_TAGS_ENUM.AnnotationSequence)
                    {
                        _AnnotationsSequence = currentElement;
                    }
                }
                catch { }
                eIt.Next();
            }

            // The Read* steps use the sequences found above. ReadDiagnosticStatements also reads
            // tags through TimeAcquisition, so Read must run last: a failed format check clears
            // _DICOMData.
            ReadValuesFromWaveformSequence();
            ReadGlobalMeasurements();
            ReadSignalsValues();
            ReadDiagnosticStatements();
            Read();
            if (eIt != null) ReleaseComObject(eIt);
        }

        /// <summary>
        /// Releases a COM object of the DICOM toolkit; Marshal.ReleaseComObject throws for any other object.
        /// </summary>
        private static void ReleaseComObject(object obj)
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(obj)) System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
        }

        /// <summary>
        /// Takes filter settings from the first Channel Definition Sequence of the first waveform
        /// item. Example: a high-pass of 0.05, a low-pass of 150 and a notch of 60 give
        /// _HighpassFilter 5, _LowpassFilter 150 and _FilterMap 0x9. That map is 0x1 for the notch
        /// plus 0x8, because 150 × 100 = 15000 fits a ushort.
        /// </summary>
        private void ReadValuesFromWaveformSequence()
        {
            DCXOBJIterator chIt = _WaveformSequence?.Value as DCXOBJIterator;
            if (null == chIt) return;

            DCXOBJ chOb = null;
            DICOM_TAGS_ENUM tag;
            DCXELMIterator cIt;
            DCXELM cElement = null;
            DCXELM cdsElement = null;
            while (!chIt.AtEnd())
            {
                chOb = chIt.Get();
                cIt = chOb.iterator();
                if (cIt == null) { chIt.Next(); continue; }
                while (!cIt.AtEnd())
                {
                    try
                    {
                        cElement = cIt.Get();
                        tag = (DICOM_TAGS_ENUM)cElement.Tag;
                        if (tag == DICOM_TAGS_ENUM.ChannelDefinitionSequence)
                        {
                                cdsElement = cElement;
                                float[] fil = GetFilters(cdsElement, new DICOM_TAGS_ENUM[] { DICOM_TAGS_ENUM.FilterLowFrequency, DICOM_TAGS_ENUM.FilterHighFrequency, DICOM_TAGS_ENUM.NotchFilterFrequency });
                                // A NaN value leaves the field unchanged. After scaling, 0.05
                                // becomes 5, while zero or negative values leave the field at 0.
                                if (!float.IsNaN(fil[0])) { fil[0] = fil[0] * 100; if (fil[0] > 0 && fil[0] <= ushort.MaxValue) _HighpassFilter = (ushort)fil[0];  }
                                if (!float.IsNaN(fil[1]) && fil[1] > 0 && fil[1] <= ushort.MaxValue) _LowpassFilter = (ushort)fil[1];
                                byte bitmap = 0;
                                // Only a notch of exactly 60 or 50 sets a bit; any other
                                // frequency, or NaN when the tag is absent, sets neither.
                                if (fil[2] == 60) bitmap |= 0x1; else if (fil[2] == 50) bitmap |= 0x2;
                                float tmp;
                                tmp = fil[1] * 100;
                                // A NaN low-pass fails both comparisons, so bit 0x8 stays clear
                                // when no low-pass value was found.
                                if (tmp >= 0 && tmp <= ushort.MaxValue) bitmap |= 0x8;
                                _FilterMap = bitmap;
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                    cIt.Next();
                }
                if (cIt != null)
                {
                    ReleaseComObject(chIt);
                }
                return;
            }
        }
        /// <summary>
        /// Returns 0 when the held object passes CheckFormat and 2 otherwise. By then CheckFormat
        /// has already cleared the object.
        /// </summary>
        private int Read()
        {            
            if (CheckFormat()) return 0;
            return 2;
        }
        //--> ECGBase ---
        public override int Read(Stream input, int offset)
        {
            if (CheckFormat()) return 0;
            return 1;
        }
        /// <summary>
        /// Returns the element's value as text. It returns "" when the element or its value is
        /// missing or the toolkit raises a COMException; other exception types propagate to the
        /// caller.
        /// </summary>
        private string TryGetTag( rzdcxLib.DCXOBJ obj, DICOM_TAGS_ENUM tag )
        {
            try {
                rzdcxLib.DCXELM el = obj.getElementByTag((int) tag);
                return el != null && el.Value != null ? el.Value.ToString () : "";
            } catch (System.Runtime.InteropServices.COMException) { return "";}
        }
        /// <summary>
        /// Accepts the object only when its SOP Class UID equals the fixed UID below and its
        /// Modality is "ECG". A missing tag reads as "" and fails. Any failure clears _DICOMData
        /// through Empty.
        /// </summary>
        private bool CheckFormat()
        {
            if (_DICOMData == null) return false;
            bool ret = false;            
            string sopClass = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.sopClassUid);
            if (sopClass == "1.2.840.10008.5.1.4.1.1.9.1.1") ret = true;
            ret = ret && TryGetTag(_DICOMData, DICOM_TAGS_ENUM.Modality) == "ECG";
           
            if (!ret) Empty();
            return ret;
        }
        /// <summary>
        /// Opens the file only to pass the stream on to Read(Stream, int). Any exception, such as a
        /// missing file, is swallowed and gives 1, and the stream is closed either way.
        /// </summary>
        public override int Read( string file, int offset )
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(file, FileMode.Open);
                return Read(fs, offset);
            }
            catch { }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
            return 1;
        }
        /// <summary>
        /// Wraps the bytes from offset onward in a read-only stream. Any exception, such as an
        /// offset past the end of the buffer, gives 2.
        /// </summary>
        public override int Read( Byte[] buffer, int offset )
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream( buffer, offset, buffer.Length - offset, false );
                return Read( ms, 0 );
            }
            catch { }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }
            }
            return 2;
        }
        /// <summary>
        /// Writes nothing and returns 1. The file and buffer overloads below pass this result on.
        /// </summary>
        public override int Write(Stream output)
        {
            return 1;
        }
        /// <summary>
        /// FileMode.Create creates the file, or truncates an existing one, before Write(Stream) is
        /// called. Exceptions give 1, and the stream is closed in every case.
        /// </summary>
        public override int Write(String file)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(file, FileMode.Create);
                return Write(fs);
            }
            catch { }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
            return 1;
        }
        /// <summary>
        /// Wraps the writable part of the buffer from offset onward. Exceptions give 2.
        /// </summary>
        public override int Write(Byte[] buffer, int offset)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(buffer, offset, buffer.Length - offset, true);
                return Write(ms);
            }
            catch { }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }
            }
            return 2;
        }
        /// <summary>
        /// Returns false for every stream. The file and buffer overloads below delegate here, so
        /// they return false too.
        /// </summary>
        public override bool CheckFormat(Stream input, int offset)
        {
            return false;
        }

        /// <summary>
        /// A failure to open the file is swallowed and also gives false.
        /// </summary>
        public override bool CheckFormat(String file, int offset)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(file, FileMode.Open);
                return CheckFormat(fs, offset);
            }
            catch { }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
            return false;
        }

        public override bool CheckFormat(Byte[] buffer, int offset)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(buffer, offset, buffer.Length - offset, false);
                return CheckFormat(ms, 0);
            }
            catch { }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }
            }
            return false;
        }

        /// <summary>
        /// All four views return this same instance, so they share the state cached by the
        /// constructor.
        /// </summary>
        public override ECGConversion.ECGDemographics.IDemographic Demographics
        {
            get { return this; }
        }

        public override ECGConversion.ECGDiagnostic.IDiagnostic Diagnostics
        {
            get { return this; }
        }

        public override IGlobalMeasurement GlobalMeasurements
        {
            get { return this; }
        }

        public override ISignal Signals
        {
            get { return this; }
        }

        /// <summary>
        /// The byte is passed on to ECGTool.Anonymous as a char.
        /// </summary>
        public override void Anonymous(byte type) => ECGTool.Anonymous((IDemographic)this, (char)type);

        /// <summary>
        /// Returns -1, since no byte size is worked out for the held object.
        /// </summary>
        public override int getFileSize()
        {
            return -1;
        }

        /// <summary>
        /// Delegates to CheckFormat, so a false result also clears the held object.
        /// </summary>
        public override bool Works() => CheckFormat();

        /// <summary>
        /// Only the held object is cleared. Cached signals, filters, measurements and statements
        /// keep their values.
        /// </summary>
        public override void Empty() => _DICOMData = null;

        public override void Dispose() => base.Dispose();
        //<-- ECGBase ---

        //--> ISignal ---
        public int getSignals(out Signals signals)
        {
            // Any non-zero code from getSignalsToObj replaces signals with null, so a caller
            // receives the object only together with return code 0.
            signals = new Signals();
            int ret = getSignalsToObj(signals);
            if (ret != 0)
            {
                signals = null;
            }
            return ret;
        }       
        /// <summary>
        /// Walks every waveform item and counts items in chCounter, caching values from items 0 and
        /// 1 for getSignalsToObj. An element that fails to read or convert is skipped without
        /// stopping the scan.
        /// </summary>
        private void ReadSignalsValues()
        {
            DCXOBJIterator chIt = _WaveformSequence?.Value as DCXOBJIterator;
            if (null == chIt) return;
            DCXOBJ chOb = null;
            DCXELMIterator cIt;
            DCXELM cElement = null;
            DCXELM cdsElement = null;
            int chCounter = 0;
            while (!chIt.AtEnd())
            {
                chOb = chIt.Get();
                cIt = chOb.iterator();
                if (cIt == null) { chIt.Next(); continue; }
                while (!cIt.AtEnd())
                {
                    try
                    {
                        cElement = cIt.Get();
                        switch ((DICOM_TAGS_ENUM)cElement.Tag)
                        {
                            case DICOM_TAGS_ENUM.WaveformOriginality:
                                // Waveform Originality is read in each item, so IsDerived reflects
                                // the last item, while NotOriginal looks only at item 0.
                                IsDerived = cElement.Value.ToString() == "DERIVED";
                                if (chCounter == 0 && cElement.Value.ToString() != "ORIGINAL") NotOriginal = true;
                                break;
                            case DICOM_TAGS_ENUM.NumberOfWaveformChannels:
                                if (chCounter == 0) 
                                { 
                                    NumberOfWaveformChannelsFirst = Convert.ToByte(cElement.Value);
                                    NrLeads = NumberOfWaveformChannelsFirst;
                                }
                                if (chCounter == 1)
                                    NumberOfWaveformChannelsSecond = Convert.ToByte(cElement.Value); 
                                break;
                            case DICOM_TAGS_ENUM.NumberOfWaveformSamples:
                                if (chCounter == 0) this.nrSamplesFirst = Convert.ToInt32(cElement.Value);
                                if (chCounter == 1) this.nrSamplesSecond = Convert.ToInt32(cElement.Value);
                                break;
                            case DICOM_TAGS_ENUM.SamplingFrequency:
                                if (chCounter == 0) this.SamplingFrequencyFirst = cElement.Value.ToString();
                                if (chCounter == 1) this.SamplingFrequencySecond = cElement.Value.ToString();
                                break;
                            case DICOM_TAGS_ENUM.WaveformPaddingValue:
                                try
                                {
                                    // The padding value is read as unsigned 16-bit before it is
                                    // converted to short. A failure during conversion is caught
                                    // and leaves the field at -1.
                                    cElement.ValueRepresentation = VR_CODE.VR_CODE_US;
                                    this.WaveformPaddingValue = Convert.ToInt16( cElement.Value );
                                }
                                catch { }
                                break;
                            case DICOM_TAGS_ENUM.ChannelDefinitionSequence:
                                cdsElement = cElement;
                                break;
                            case DICOM_TAGS_ENUM.WaveformData:                                
                                // Requesting OW makes the toolkit deliver unsigned 16-bit words. A
                                // value that does not come back as a non-empty ushort array is
                                // ignored.
                                cElement.ValueRepresentation = VR_CODE.VR_CODE_OW;
                                ushort[] datu = cElement.ValueArray as ushort[];
                                if (datu != null && datu.Length > 0)
                                {
                                    if (chCounter == 0)
                                    {
                                        WaveFormDataFirst = new int[datu.Length];
                                        for (int i = 0; i < datu.Length; i++)
                                        {
                                            WaveFormDataFirst[i] = datu[i];
                                        }
                                    }
                                    if (chCounter == 1)
                                    {
                                        WaveFormDataSecond = new int[datu.Length];
                                        for (int i = 0; i < datu.Length; i++)
                                        {
                                            WaveFormDataSecond[i] = datu[i];
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    cIt.Next();
                }
                chCounter++;
                chIt.Next();
            }
            if (chIt != null)
            {
                ReleaseComObject(chIt);
            }            
        }
        /// <summary>
        /// Builds rhythm and, when present, median signals from the cached arrays. It returns 2 for
        /// a first group that is not ORIGINAL and 1 when the waveform sequence is missing or not
        /// iterable. A positive GetWaveform code r becomes 2 + r, so r = 1 gives 3 and r = 5 gives
        /// 7.
        /// </summary>
        public int getSignalsToObj(Signals signals)
        {
            if (NotOriginal) return 2;
            if (null == _WaveformSequence) return 1;
            int ret = 0;
            DCXOBJIterator chIt = _WaveformSequence.Value as DCXOBJIterator;
            if (null == chIt) return 1;
            // Set before GetWaveform runs, because GetWaveform uses NrLeads as the interleave
            // stride.
            signals.NrLeads = NrLeads;
            // The rhythm rate is the first group's Sampling Frequency truncated by ParseInt, so
            // "500.0" gives 500.
            signals.RhythmSamplesPerSecond = ParseInt( SamplingFrequencyFirst );
            rzdcxLib.DCXOBJ chOb = null;
            rzdcxLib.DCXELM cElement;
            DICOM_TAGS_ENUM tag;
            DCXELMIterator cIt;
            DCXELM cdsElement = null;
            bool cdsFound = false;
            // Stops at the first Channel Definition Sequence found in any item. That one
            // definition also describes the median channels.
            while (!chIt.AtEnd())
            {
                chOb = chIt.Get();
                cIt = chOb.iterator();
                if (cIt == null) { chIt.Next(); continue; }
                while (!cIt.AtEnd())
                {
                    try
                    {
                        cElement = cIt.Get();
                        tag = (DICOM_TAGS_ENUM)cElement.Tag;
                        if (tag == DICOM_TAGS_ENUM.ChannelDefinitionSequence)
                        {
                            cdsElement = cElement;
                            cdsFound = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    cIt.Next();
                }
                if (cdsFound)
                {
                    break;
                }
                chIt.Next();
            }
            ret = GetWaveform( signals, cdsElement, WaveFormDataFirst, nrSamplesFirst, false);
            if (ret != 0) return ret > 0 ? 2 + ret : ret;            
            // Medians are read only when the originality flag is DERIVED and the second group has
            // the same channel count as the first.
            if (IsDerived && signals.NrLeads == NumberOfWaveformChannelsSecond)
            {
                signals.MedianSamplesPerSecond = ParseInt(SamplingFrequencySecond);
                // The median length in milliseconds: 600 samples at 500 per second give 1000 × 600
                // / 500 = 1200.
                signals.MedianLength = (ushort)(1000 * nrSamplesSecond / signals.MedianSamplesPerSecond);
                ret = GetWaveform(signals, cdsElement, WaveFormDataSecond, nrSamplesSecond, true);
                if (ret != 0) return ret > 0 ? 2 + ret : ret;
            }            
            // Trimming runs after both rhythm and median data are in place.
            if (WaveformPaddingValue != -1) signals.TrimSignals( WaveformPaddingValue );
            if (chIt != null)
            {
                ReleaseComObject(chIt);
            }
            return 0;
        }
        /// <summary>
        /// Stores nothing and returns 0.
        /// </summary>
        public int setSignals(Signals signals)
        {
            return 0;
        }
        /// <summary>
        /// Clears the held object, just as Empty does.
        /// </summary>
        public void Init()=> Empty();        
        //<-- ISignal ---

        //--> IDemographic ---
        private string getName(int pos)
        {
            // A name with no carets gives all its text as the family name and "" for every other
            // position. A missing tag gives "" everywhere.
            string name = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.PatientsName);
            // Empty name components keep their place, so "A^^C" gives "" at index 1 and "C" at
            // index 2.
            string[] names = name.Split(new string[] { "^" }, StringSplitOptions.None);
            if (pos < names.Length) return names[pos];
            return "";
        }
        public string LastName
        {
            get { return getName(FAMILY); }
            set { }
        }
        public string FirstName
        {
            get { return getName(GIVEN); }
            set { }
        }
        public string PatientID
        {
            get { return TryGetTag(_DICOMData, DICOM_TAGS_ENUM.patientID); }
            set { }
        }
        public string SecondLastName
        {
            get { return getName(MIDDLE); }
            set { }
        }
        public string PrefixName
        {
            get { return getName(PREFIX); }
            set { }
        }
        public string SuffixName
        {
            get { return getName(SUFFIX); }
            set { }
        }
        /// <summary>
        /// Parses an age written as digits followed by a unit letter: "045Y" gives 45 years and
        /// "003W" gives 3 weeks. When the last character is not a known letter, the whole text is
        /// parsed as years, so "45" gives 45. Text that fails to parse leaves def unspecified, and
        /// the method returns 1.
        /// </summary>
        public int getPatientAge(out ushort val, out AgeDefinition def)
        {
            val = 0;
            def = AgeDefinition.Unspecified;
            string age = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.PatientsAge);
            if (age != "")
            {
                try
                {
                    val = ParseUShort(age.Substring(0, age.Length - 1));
                    switch (age[age.Length - 1])
                    {
                        case 'D': case 'd': def = AgeDefinition.Days; break;
                        case 'W': case 'w': def = AgeDefinition.Weeks; break;
                        case 'M': case 'm': def = AgeDefinition.Months; break;
                        case 'Y': case 'y': def = AgeDefinition.Years; break;
                        default: val = ParseUShort(age); def = AgeDefinition.Years; break;
                    }
                }
                catch { }
            }
            return def != AgeDefinition.Unspecified ? 0 : 1;
        }
        public int setPatientAge(ushort val, AgeDefinition def)
        {
            return 1;
        }
        public Date PatientBirthDate
        {
            //Patient's Birth Date(0010, 0030)
            get
            {
                // Only an exact eight-digit yyyyMMdd value parses. Text that fails to parse and
                // years of 1000 or less give null.
                string dat = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.PatientsBirthDate);
                try
                {
                    DateTime x = DateTime.ParseExact(dat, "yyyyMMdd", CultureInfo.InvariantCulture);
                    if (x.Year > 1000) return new Date((ushort)x.Year, (byte)x.Month, (byte)x.Day);
                }
                catch (Exception) { }
                return null;
            }
            set
            {
            }
        }
        public int getPatientHeight(out ushort val, out HeightDefinition def)
        {
            val = 0;
            def = HeightDefinition.Unspecified;
            double cnt;
            try
            {
                // An empty or non-numeric Patient's Size makes ParseDouble throw, and the method
                // then returns 1.
                cnt = ParseDouble(TryGetTag(_DICOMData, DICOM_TAGS_ENUM.PatientsSize));
                if (val >= 0.1) { val = (ushort)(cnt * 100); def = HeightDefinition.Centimeters; }
                else { val = (ushort)(cnt * 1000); def = HeightDefinition.Millimeters; }
                return 0;
            }
            catch { }
            return 1;
        }
        public int setPatientHeight(ushort val, HeightDefinition def)
        {
            return 1;
        }
        /// <summary>
        /// Weights of 1 or more are kept as whole kilograms, so "72.6" gives 72 kg. Smaller values
        /// become grams, so "0.8" gives 800 g. A missing or non-numeric tag throws inside
        /// ParseDouble and returns 1.
        /// </summary>
        public int getPatientWeight(out ushort val, out WeightDefinition def)
        {
            val = 0;
            def = WeightDefinition.Unspecified;
            double cnt;
            try
            {
                cnt = ParseDouble(TryGetTag(_DICOMData, DICOM_TAGS_ENUM.PatientsWeight));
                if (cnt >= 1) { val = (ushort)cnt; def = WeightDefinition.Kilogram; }
                else { val = (ushort)(cnt * 1000); def = WeightDefinition.Gram; }
                return 0;
            }
            catch { }
            return 1;
        }
        public int setPatientWeight(ushort val, WeightDefinition def)
        {
            return 1;
        }
        public Sex Gender
        {
            get
            {
                // "M" maps to male and "F" to female. Any other text, including "" for a missing
                // tag, gives Unspecified.
                string gen = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.PatientsSex);
                if (gen != null)
                {
                    switch (gen)
                    {
                        case "M": return Sex.Male;
                        case "F": return Sex.Female;
                        default: return Sex.Unspecified;
                    }
                }
                return Sex.Null;
            }
            set
            {
            }
        }
        public Race PatientRace
        {
            get
            {
                return Race.Null;
            }
            set
            {
            }
        }
        public AcquiringDeviceID AcqMachineID
        {
            get
            {
                // Bit 0x1 (60 Hz notch) gives environment 2 and bit 0x2 (50 Hz notch) gives 1; if
                // both are set, 0x1 wins. Any other non-zero map, such as 0x8 alone, gives 0. A
                // zero map leaves whatever the constructor set.
                AcquiringDeviceID ret = new AcquiringDeviceID(true);
                byte bmp = this.FilterBitmap;
                if (bmp != 0x00)
                {
                    if ((bmp & 0x01) == 0x01) ret.ACFrequencyEnvironment = 2;
                    else if ((bmp & 0x02) == 0x02) ret.ACFrequencyEnvironment = 1;
                    else ret.ACFrequencyEnvironment = 0;
                }
                return ret;
            }
            set { }
        }
        public AcquiringDeviceID AnalyzingMachineID
        {
            get { return null; }
            set { }
        }
        public DateTime TimeAcquisition
        {
            // Acquisition DateTime(0008, 002A)
            get {
                //Acquisition Date(0008, 0022) Date the acquisition of data started
                string dat = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.AcquisitionDatetime);
                // Tries Acquisition DateTime first and then Acquisition Date. Each is accepted
                // only in exact yyyyMMdd form with a year above 1000; otherwise default(DateTime)
                // is returned.
                DateTime ss;
                try
                {
                    ss = DateTime.ParseExact(dat, "yyyyMMdd", CultureInfo.InvariantCulture);
                    if (ss.Year > 1000) return ss;
                }
                catch (Exception) { }
                dat = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.AcquisitionDate);
                try
                {
                    ss = DateTime.ParseExact(dat, "yyyyMMdd", CultureInfo.InvariantCulture);
                    if (ss.Year > 1000) return ss;
                }
                catch (Exception) { }
                return new DateTime();
            }
            set { }
        }
        public ushort BaselineFilter
        {
            get
            {
                // Returns the value cached by ReadValuesFromWaveformSequence rather than reading a
                // tag.
                return _HighpassFilter;
            }
            set { }
        }
        public ushort LowpassFilter
        {
            get
            {
                return _LowpassFilter;
            }
            set { }
        }
        public byte FilterBitmap
        {
            get
            {
                return _FilterMap;
            }
            set { }
        }
        public string[] FreeTextFields
        {
            // Always a one-element array holding Visit Comments, which is "" when the tag is
            // missing.
            get { 
                //Visit Comments (0038, 4000)
                return new string[] { 
                TryGetTag(_DICOMData, DICOM_TAGS_ENUM.VisitComments)
                };
            }
            set { }
        }
        public string SequenceNr
        {
            get {
                string ret = TryGetTag(_DICOMData, DICOM_TAGS_ENUM.studyInstanceUID);
                if (ret != "")
                {
                    string[] tmp = ret.Split(new char[] { '.' });
                    return tmp[tmp.Length - 1];
                }
                return null;
            }
            set { }
        }
        /// <summary>
        /// The acquiring institution and department and the physician and operator names are read
        /// from tags on each call and give "" when missing. The analyzing counterparts always give
        /// null.
        /// </summary>
        public string AcqInstitution { get { return TryGetTag(_DICOMData, DICOM_TAGS_ENUM.InstitutionName); } set { } }
        public string AnalyzingInstitution { get { return null; } set { } }
        public string AcqDepartment { get { return TryGetTag(_DICOMData, DICOM_TAGS_ENUM.InstitutionalDepartmentName); } set { } }
        public string AnalyzingDepartment { get { return null; } set { } }
        public string ReferringPhysician { get { return TryGetTag(_DICOMData, DICOM_TAGS_ENUM.ReferringPhysiciansName); } set { } }
        public string OverreadingPhysician { get { return TryGetTag(_DICOMData, DICOM_TAGS_ENUM.NameOfPhysiciansReadingStudy); } set { } }
        public string TechnicianDescription { get { return TryGetTag(_DICOMData, DICOM_TAGS_ENUM.OperatorsName); } set { } }
        public ushort SystolicBloodPressure
        {
            get
            {
                // Blood pressures are not read from the object and always return 0.
                return 0;
            }
            set
            {
            }
        }
        public ushort DiastolicBloodPressure
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        public Drug[] Drugs
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string[] ReferralIndication
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string RoomDescription
        {
            get { return null; }
            set { }
        }
        public byte StatCode
        {
            // Always returns 0xff; no tag is read.
            get { return 0xff; }
            set { }
        }
        //--> IDemographic ---

        //--> IDiagnostic ---
        void ReadDiagnosticStatements()
        {
            // Collects text statements from annotation items, keeping only those with the highest
            // Annotation Group Number seen. Texts A (group 1), B (group 2) and C (group 2) leave
            // [B, C]. Items without Unformatted Text Value are ignored.
            _Statements = null;
            if (_AnnotationsSequence == null) return;

            int maxGroup = -1;
            System.Collections.ArrayList stats = new System.Collections.ArrayList();
            DCXOBJIterator chIt = _AnnotationsSequence.Value as DCXOBJIterator;
            if (null == chIt) return;
            DCXOBJ chOb = null;
            DCXELMIterator cIt;
            DCXELM cElement = null;
            while (!chIt.AtEnd())
            {
                chOb = chIt.Get();
                cIt = chOb.iterator();
                if (cIt == null) { chIt.Next(); continue; }
                string txt = "";
                int group = 0;
                while (!cIt.AtEnd())
                {
                    try
                    {
                        cElement = cIt.Get();
                        switch ((DICOM_TAGS_ENUM)cElement.Tag)
                        {
                            case DICOM_TAGS_ENUM.UnformattedTextValue:
                                txt = cElement.Value.ToString();
                                break;
                            case DICOM_TAGS_ENUM.AnnotationGroupNumber:
                                group = Convert.ToInt32(cElement.Value);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    cIt.Next();
                }
                // A higher group discards everything gathered so far. Equal groups append in
                // sequence order, and lower groups are dropped.
                if (txt != "" && maxGroup < group)
                {
                    maxGroup = group;
                    stats.Clear();
                }
                if (txt != "" && maxGroup == group) { stats.Add(txt); }
                chIt.Next();
            }
            if (chIt != null)
            {
                ReleaseComObject(chIt);
            }
            if (stats.Count > 0)
            {
                _Statements = new Statements();
                // The pattern matches "CONFIRMED REPORT" anywhere in the text, so "UNCONFIRMED
                // REPORT" matches too. confirmed is true only when the text starts with "CONF",
                // and either way the matching last statement is removed from the list.
                if (Regex.IsMatch((string)stats[stats.Count - 1], @"(UN)?(CONFIRMED REPORT)"))
                {
                    string tmp = (string)stats[stats.Count - 1];
                    _Statements.confirmed = tmp.StartsWith("CONF");
                    stats.RemoveAt(stats.Count - 1);
                }
                // Confirmed statements take their date from Verification DateTime and the others
                // from Observation DateTime. Only an exact yyyyMMdd value is accepted.
                string time_str = TryGetTag( _DICOMData, _Statements.confirmed ? DICOM_TAGS_ENUM.VerificationDateTime : DICOM_TAGS_ENUM.ObservationDateTime);
                try
                {
                    DateTime x = DateTime.ParseExact(time_str, "yyyyMMdd", CultureInfo.InvariantCulture);
                    if (x.Year > 1000) _Statements.time = new System.DateTime(x.Year, x.Month, x.Day);
                }
                catch (Exception) { }
                // Falls back to TimeAcquisition when the parsed date was not set to a year above
                // 1000.
                if ((null == OverreadingPhysician) || ( _Statements.time.Year <= 1000 ) ) _Statements.time = TimeAcquisition;

                _Statements.statement = new string[stats.Count];
                for (int i = 0; i < _Statements.statement.Length; i++) _Statements.statement[i] = (string)stats[i];
            }
        }
        /// <summary>
        /// Returns the cached statements. Both the result and the code signal absence: null and 1
        /// when no annotation sequence exists or no text item was found.
        /// </summary>
        public int getDiagnosticStatements(out Statements stat)
        {
            stat = _Statements;
            if (_Statements == null) return 1;
            return 0;
        }
        /// <summary>
        /// Stores nothing and returns 1.
        /// </summary>
        public int setDiagnosticStatements(Statements stat)
        {
            return 1;
        }
        //<-- IDiagnostic ---

        #endregion

        //--> IGlobalMeasurement ---

        // AVG RR PP QTc Vent PR QRS QT
        private static int[] s_MeasurementRWC = new int[] { 1, 0 };
        /// <summary>
        /// Row 0 holds the SCP-ECG concept codes that GetValues matches and row 1 holds readable
        /// labels. Column j of a GetValues result corresponds to column j here, so column 7 holds
        /// the group number. Only the length of s_MeasurementRWC is used: two referenced channels.
        /// </summary>
        private static string[,] s_AvgRRPPItems = new string[,] { { "5.10.2.1-3", "5.10.2.1-5", "5.10.2.5-5", "5.10.2.5-1", "5.13.5-7", "5.13.5-9", "5.13.5-11" }, { "RR Interval", "PP Interval", "QTc Interval", "Vent Rate", "PR Interval", "QRS Duration", "QT Interval" } };
        /// <summary>
        /// A non-null entry in row 1 marks an item as numeric, so GetValues takes its value from
        /// Numeric Value.
        /// </summary>
        private static string[,] s_AvgRRPPUnits = new string[,] { { "ms", "ms", "ms", "/min", "ms", "ms", "ms" }, { "milliseconds", "milliseconds", "milliseconds", "heartbeat per minute", "milliseconds", "milliseconds", "milliseconds" } };
        // pons p_off QRS_o QRS_off T_off P_Axis QRS_Axis T_Axis
        private static string[,] s_MeasurementItems = new string[,] { { "5.10.3-1", "5.10.3-2", "5.10.3-3", "5.10.3-4", "5.10.3-5", "5.10.3-11", "5.10.3-13", "5.10.3-15" }, { "P onset", "P offset", "QRS onset", "QRS offset", "T offset", "P Axis", "QRS Axis", "T Axis" } };
        private static string[,] s_MeasurementUnits = new string[,] { { "ms", "ms", "ms", "ms", "ms", "deg", "deg", "deg" }, { "milliseconds", "milliseconds", "milliseconds", "milliseconds", "milliseconds", "degrees", "degrees", "degrees" } };
        /// <summary>
        /// The same items, but the first five are marked "POINT" with null in row 1. For those
        /// items GetValues reads Referenced Sample Positions when Temporal Range Type equals
        /// "POINT".
        /// </summary>
        private static string[,] s_MeasurementUnitsPoints = new string[,] { { "POINT", "POINT", "POINT", "POINT", "POINT", "deg", "deg", "deg" }, { null, null, null, null, null, "degrees", "degrees", "degrees" } };
        /// <summary>
        /// Builds _GlobalMeasurements from the annotation items. Global intervals come from rows
        /// below _StartPerBeatMeasurement, and onsets, offsets and axes go into the measurment
        /// array. Any exception while filling leaves _GlobalMeasurements null, and it also stays
        /// null when either table is missing.
        /// </summary>
        private void ReadGlobalMeasurements()
        {
            _GlobalMeasurements = null;

            // AVG RR PP QTc Vent PR QRS QT
            string[,] vals = GetValues(_AnnotationsSequence, s_AvgRRPPItems, s_AvgRRPPUnits, s_MeasurementRWC);
            // pons p_off QRS_o QRS_off T_off P_Axis QRS_Axis T_Axis
            string[,] per = GetValues(_AnnotationsSequence, s_MeasurementItems, s_MeasurementUnits, s_MeasurementRWC, true);
            
            float msPerSample = 1;
            if (vals != null)
            {
                string[,] perPoints = GetValues(_AnnotationsSequence, s_MeasurementItems, s_MeasurementUnitsPoints, s_MeasurementRWC, true);

                // Switches to point-based rows when the millisecond rows are missing, narrower or
                // hold fewer non-null values. Sample positions are then scaled by msPerSample from
                // the first waveform item's Sampling Frequency: 500 per second gives 1000 / 500 =
                // 2 ms, so position 150 becomes 300.
                if (perPoints != null && (per == null || per.Length < perPoints.Length || calcNrOfValues(per) < calcNrOfValues(perPoints)))
                {                
                                DCXOBJIterator chIt = _WaveformSequence?.Value as DCXOBJIterator;
                                DCXOBJ chOb = null;
                                DCXELMIterator cIt;
                                DCXELM cElement = null;
                                while (chIt != null && !chIt.AtEnd())
                                {
                                    chOb = chIt.Get();
                                    cIt = chOb.iterator();
                                    if (cIt == null) { chIt.Next(); continue; }
                                    while (!cIt.AtEnd())
                                    {
                                        try
                                        {
                                            cElement = cIt.Get();
                                            DICOM_TAGS_ENUM tag = (DICOM_TAGS_ENUM)cElement.Tag;
                                            // msPerSample stays 1 when the frequency is absent
                                            // from the first item or fails to parse.
                                            if (tag == DICOM_TAGS_ENUM.SamplingFrequency)
                                            {
                                                try
                                                { msPerSample = 1000f / ParseInt(cElement.Value.ToString()); }
                                                catch { }
                                                break;
                                            }
                                        }
                                        catch { }
                                        cIt.Next();
                                    }
                                    if (cIt != null) ReleaseComObject(cIt);
                                    break;
                                }
                    per = perPoints;
                }
            }
            if (vals != null && per != null)
            {
                try
                {
                    int start = _StartPerBeatMeasurement;
                    _GlobalMeasurements = new GlobalMeasurements();
                    for (int i = 0; i < vals.GetLength(0); i++)
                    {
                        // Only rows below start feed the averages. Rows arrive in ascending group
                        // order and later rows overwrite earlier ones, so the highest qualifying
                        // group wins.
                        if (vals[i, 7] == null || int.Parse(vals[i, 7]) < start)
                        {
                            if (vals[i, 0] != null) _GlobalMeasurements.AvgRR = ParseUShort(vals[i, 0]);
                            if (vals[i, 1] != null) _GlobalMeasurements.AvgPP = ParseUShort(vals[i, 1]);
                            if (vals[i, 2] != null) _GlobalMeasurements.QTc = ParseUShort(vals[i, 2]);
                            if (vals[i, 3] != null)
                            {
                                ushort t = ParseUShort(vals[i, 3]);
                                // VentRate is replaced only by a value that differs from the
                                // current one and is not NoValue.
                                if (t != _GlobalMeasurements.VentRate && t != GlobalMeasurement.NoValue)
                                {
                                    _GlobalMeasurements.VentRate = t;                                   
                                }
                            }
                        }
                    }

                    // cnt is the number of group rows. val is both the number of measurement
                    // columns and the index of the group-number column.
                    int cnt = per.GetLength(0);
                    int val = per.GetLength(1) - 1;
                    // Columns map to fields by position: column y is written to the y-th public
                    // instance field that GetFields returns. The block runs only when the field
                    // count equals the number of measurement columns.
                    System.Reflection.FieldInfo[] fields = typeof(GlobalMeasurement).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (cnt > 0 && val == fields.Length)
                    {
                        // If measurment already holds exactly one entry, that entry stays at index
                        // 0 and receives the rows below start.
                        GlobalMeasurement e = (_GlobalMeasurements.measurment != null && _GlobalMeasurements.measurment.Length == 1) ? _GlobalMeasurements.measurment[0]:null;
                        int p = 0;
                        _GlobalMeasurements.measurment = new GlobalMeasurement[cnt + 1];
                        if(e != null) _GlobalMeasurements.measurment[0] = e;
                        for (int x = 0; x < cnt; x++)
                        {
                            // Each row with a group number of 100 or more starts a new entry,
                            // while rows below that keep filling entry 0, so cnt rows need up to
                            // cnt + 1 entries. Rows arrive in ascending group order because
                            // GetValues builds them from a SortedList.
                            if (per[x, val] != null && int.Parse(per[x, val]) >= start) p++;
                            if (_GlobalMeasurements.measurment[p] == null) _GlobalMeasurements.measurment[p] = new GlobalMeasurement();
                            for (int y = 0; y < val; y++)
                            {
                                if (per[x, y] != null)
                                {
                                    int tmp = ParseInt(per[x, y]);
                                    if (fields[y].FieldType == typeof(ushort))
                                    {
                                        // Only ushort fields are scaled by msPerSample; short fields
                                        // are copied unscaled. The range test is made on the value
                                        // before scaling.
                                        if (tmp >= 0 && tmp <= ushort.MaxValue) fields[y].SetValue(_GlobalMeasurements.measurment[p], (ushort)(tmp * msPerSample));
                                    }
                                    else if (fields[y].FieldType == typeof(short))
                                    {
                                        if (tmp >= short.MinValue && tmp <= short.MaxValue) fields[y].SetValue(_GlobalMeasurements.measurment[p], (short)tmp);
                                    }
                                    else { throw new Exception("Error by developer!"); }
                                }
                            }
                        }
                        // Slot 0 stays null when every row is at or above start and no earlier
                        // entry existed.
                        GlobalMeasurement[] ms = _GlobalMeasurements.measurment;
                        // Drops empty slots and trims the array. Example: rows with groups 0 and 5
                        // both fill entry 0 and leave slots 1 and 2 null, so the array is rebuilt
                        // with length 1.
                        if (ms != null && (ms.Length != p + 1 || ms[0] == null))
                        {
                            // Example: rows 100 and 101 leave p = 2 with slot 0 null. Slot 2 is
                            // filled, so p becomes 3, and the empty slot 0 brings it back to 2.
                            // The two entries then move to indices 0 and 1.
                            if (ms[p] != null) p++;
                            if (ms[0] == null) p--;
                            _GlobalMeasurements.measurment = new GlobalMeasurement[p];
                            for (int i = 0, j = 0; i < ms.Length && j < p; i++)
                            {
                                if (ms[i] != null)
                                {
                                    _GlobalMeasurements.measurment[j++] = ms[i];
                                }
                            }
                        }
                    }

                    // Runs from the highest group downward, and a field is set only while it still
                    // equals NoValue. The first qualifying row met, which has the highest group
                    // below start, supplies PR, QRS and QT.
                    for (int x = vals.GetLength(0) - 1; x >= 0; x--)
                    {
                        if (vals[x, 7] == null || int.Parse(vals[x, 7]) < start)
                        {
                            if (vals[x, 4] != null && _GlobalMeasurements.PRint == GlobalMeasurement.NoValue) _GlobalMeasurements.PRint = ParseUShort(vals[x, 4]);
                            if (vals[x, 5] != null && _GlobalMeasurements.QRSdur == GlobalMeasurement.NoValue) _GlobalMeasurements.QRSdur = ParseUShort(vals[x, 5]);
                            if (vals[x, 6] != null && _GlobalMeasurements.QTdur == GlobalMeasurement.NoValue) _GlobalMeasurements.QTdur = ParseUShort(vals[x, 6]);
                        }
                    }
                }
                catch 
                { 
                    _GlobalMeasurements = null; 
                }
            }
        }
        public int getGlobalMeasurements(out GlobalMeasurements mes)
        {
            // The out value is null together with code 1 when no measurements were built.
            mes = _GlobalMeasurements;
            if (_GlobalMeasurements == null) return 1;
            return 0;
        }
        public int setGlobalMeasurements(GlobalMeasurements mes)
        {
            return 1;
        }

        /// <summary>
        /// Counts non-null cells, so a null table counts 0. ReadGlobalMeasurements uses this count
        /// to choose between millisecond and point-based rows.
        /// </summary>
        public static int calcNrOfValues(string[,] vals)
        {
            int ret = 0;
            if (null != vals)
            {
                for (int x = vals.GetLength(0), y = vals.GetLength(1), i = 0; i < x; i++) for (int j = 0; j < y; j++) if (vals[i, j] != null) ret++;
            }
            return ret;
        }

        public static string[,] GetValues(rzdcxLib.DCXELM element, string[,] items, string[,] units, int[] rwc)
        {
            // Calls the full overload with special set to false, so the first two groups are never
            // merged.
            return GetValues(element, items, units, rwc, false);
        }

        /// <summary>
        /// Reads Coding Scheme Designator, Coding Scheme Version and Code Value from every item of
        /// the code sequence, with later items overwriting earlier ones. codeValue is set only when
        /// the designator matches and either codingSchemeVersion is null or the version matches. It
        /// stays null, and the method returns false, when no Code Value was read.
        /// </summary>
        public static bool IsCodeSequence( rzdcxLib.DCXELM element, out string codeValue, string codingSchemeDesignator, string codingSchemeVersion )
        {
            codeValue = null;
            string designator = "";
            string codeVersion = "";
            string coVal = null;
            DCXOBJIterator tmpIt = element.Value as DCXOBJIterator;
            DCXOBJ ob = null;
            while (!tmpIt.AtEnd())
            {
                ob = tmpIt.Get();
                DCXELMIterator tmpIt2 = ob.iterator();
                if (tmpIt2 == null) { tmpIt.Next(); continue; }
                DCXELM el = null;
                while (!tmpIt2.AtEnd())
                {
                    try
                    {
                        el = tmpIt2.Get();
                        switch ( (DICOM_TAGS_ENUM)el.Tag )
                        {
                            case DICOM_TAGS_ENUM.CodingSchemeDesignator:   designator = el.Value.ToString(); break;
                            case DICOM_TAGS_ENUM.CodingSchemeVersion:      codeVersion = el.Value.ToString(); break;
                            case DICOM_TAGS_ENUM.CodeValue:                coVal = el.Value.ToString(); break;
                        }
                    }
                    catch { }
                    tmpIt2.Next();
                }
                tmpIt.Next();
            }

            if (designator == codingSchemeDesignator && (codingSchemeVersion == null || codeVersion == codingSchemeVersion)) codeValue = coVal;

            return codeValue != null;
        }

        /// <summary>
        /// Groups annotation values by Annotation Group Number into a table with one row per group
        /// in ascending order. It has one column per entry in items plus a final column holding the
        /// group number as text. Returns null when element, items or units is null, when the two
        /// tables differ in size, or when no value matched.
        /// </summary>
        public static string[,] GetValues(rzdcxLib.DCXELM element, string[,] items, string[,] units, int[] rwc, bool special)
        {
            if (element != null && items != null && units != null && items.Length == units.Length)
            {                
                SortedList cds = new SortedList();

                DCXOBJIterator tmpIt = element.Value as DCXOBJIterator;
                DCXOBJ ob = null;
                while (!tmpIt.AtEnd())
                {
                    // Each annotation item is judged on its own: its code, value, group number and
                    // channels.
                    string code = "";
                    List<string> conceptCodes = new List<string>();
                    bool hasCode = false;
                    string unitCode = "";
                    List<string> unitCodes = new List<string>();
                    List<string> numericValues = new List<string>();
                    int group = 0;
                    string temporalRangeType = "";
                    List<string> point = new List<string>();
                    int[] rw = null;
                    ob = tmpIt.Get();
                    DCXELMIterator tmpIt2 = ob.iterator();
                    if (tmpIt2 == null) { tmpIt.Next(); continue; }
                    DCXELM el = null;
                    while (!tmpIt2.AtEnd())
                    {
                        try
                        {
                            el = tmpIt2.Get();
                            switch ((DICOM_TAGS_ENUM)el.Tag)
                            {
                                case DICOM_TAGS_ENUM.ConceptNameCodeSequence:
                                    // Only codes from SCPECG version 1.3 count. A concept coded in
                                    // another scheme adds nothing.
                                    if(IsCodeSequence( el, out code, "SCPECG", "1.3" ))
                                        conceptCodes.Add(code);
                                    break;
                                case DICOM_TAGS_ENUM.MeasurementUnitsCodeSequence:
                                    if ( IsCodeSequence( el, out unitCode, "UCUM", "1.4" ) )
                                    {
                                        // hasCode records that a UCUM 1.4 unit was present. The
                                        // unit code itself is never compared with the units table.
                                        unitCodes.Add(unitCode); hasCode = true;
                                    }
                                    break;
                                case DICOM_TAGS_ENUM.NumericValue:
                                    numericValues.Add(el.Value.ToString());
                                    break;
                                case DICOM_TAGS_ENUM.AnnotationGroupNumber:
                                    group = Convert.ToInt32(el.Value);
                                    break;
                                case DICOM_TAGS_ENUM.TemporalRangeType:
                                    temporalRangeType = el.Value.ToString();
                                    break;
                                case DICOM_TAGS_ENUM.ReferencedSamplePositions:
                                    point.Add(el.Value.ToString());
                                    break;
                                case DICOM_TAGS_ENUM.ReferencedWaveformChannels:
                                    ushort[] bs = el.ValueArray as ushort[];
                                    if (bs != null && bs.Length > 0)
                                    {
                                        rw = new int[bs.Length];
                                        for (int i = 0; i < bs.Length; i++) rw[i] = bs[i];
                                    }
                                    break;
                            }
                        }
                        catch { }
                        tmpIt2.Next();
                    }

                    // The i-th matched concept code is paired with the i-th numeric value. Codes
                    // [RR, PP] with values ["800", "790"] give RR 800 and PP 790. A code missing
                    // from items is skipped but still uses up its index.
                    for (int i = 0; i < conceptCodes.Count; i++)
                    {
                        int j;
                        for (j = 0; j < items.GetLength(1); j++) if (string.Compare(items[0, j], conceptCodes[i]) == 0) break;
                        if (j == items.GetLength(1)) continue;
                        string val = null;
                        if (units[1, j] == null)
                        {
                            // For point-based items the sample position is paired with the concept
                            // code by order of appearance, as numeric values are below.
                            if( units[0,j] == temporalRangeType ) if (i < point.Count) val = point[i];
                        }
                        else
                        {
                            // Numeric items need a UCUM unit somewhere in the same annotation
                            // item, or their values are dropped.
                            if (hasCode)
                            {
                                if (i < numericValues.Count) val = numericValues[i];
                            }
                        }
                        // Values are kept only for non-negative groups whose Referenced Waveform
                        // Channels list has as many entries as rwc.
                        if (val == null || group < 0 || rw.Length != rwc.Length) continue;
                        string[] arr;

                        // Within a group, a later value for the same item overwrites an earlier
                        // one.
                        if (cds.Contains(group)) arr = (string[])cds[group];
                        else { arr = new string[items.GetLength(1)]; cds.Add(group, arr); }

                        arr[j] = val;
                    }
                    tmpIt.Next();
                }

                if (cds.Count > 0)
                {
                    // Merges the two lowest groups when they fill disjoint columns, such as global
                    // onsets in one group and axes in another. At most 63 columns are allowed so
                    // that each column fits one bit of the mask.
                    if (special && cds.Count > 1 && items.GetLength(1) < 64)
                    {
                        int rows = items.GetLength(1);
                        ulong chk1 = 0, chk2 = 0;
                        string[] arr;

                        arr = (string[])cds.GetByIndex(0);
                        for (int i = 0; i < rows; i++) if (arr[i] != null) chk1 |= 1ul << i;
                        arr = (string[])cds.GetByIndex(1);
                        for (int i = 0; i < rows; i++) if (arr[i] != null) chk2 |= 1ul << i;
                        // XOR equals the sum only when the masks share no bit. With 0b00011 and
                        // 0b11100, XOR is 31 and the sum is 3 + 28 = 31, so they merge. With 0b011
                        // and 0b010, XOR is 1 and the sum is 5, so they do not merge.
                        if ((chk1 ^ chk2) == chk1 + chk2)
                        {
                            arr = (string[])cds.GetByIndex(0);
                            string[] arr2 = (string[])cds.GetByIndex(1);
                            for (int i = 0; i < rows; i++) if (arr[i] != null) arr2[i] = arr[i];
                            cds.RemoveAt(0);
                        }
                    }
                    // Each row holds the item values followed by the group key, so callers find
                    // the group number at column items.GetLength(1).
                    string[,] ret = new string[cds.Count, items.GetLength(1) + 1];
                    for (int i = 0; i < cds.Count; i++)
                    {
                        string[] arr = (string[])cds.GetByIndex(i);
                        int j;
                        for (j = 0; j < arr.Length; j++) ret[i, j] = arr[j];
                        ret[i, j] = cds.GetKey(i).ToString();
                    }
                    return ret;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns one float per requested tag, in the order given, with NaN when a tag is never
        /// found. Across all channel items the last value found for a tag wins. A value that fails
        /// to parse keeps the previous result.
        /// </summary>
        public float[] GetFilters(rzdcxLib.DCXELM ds, DICOM_TAGS_ENUM[] tags)
        {
            float[] ret = new float[tags.Length];
            for (int i = 0; i < tags.Length; i++)
            {
                ret[i] = float.NaN;
            }
            if (ds != null)
            {
                DCXOBJIterator tmpIt = ds.Value as DCXOBJIterator;
                if (null == tmpIt)
                {
                    for (int i = 0; i < tags.Length; i++)
                    {
                        ret[i] = 1;
                    }
                }
                DCXOBJ ob = null;
                while (!tmpIt.AtEnd())
                {
                    ob = tmpIt.Get();
                    DCXELMIterator tmpIt2 = ob.iterator();
                    if (tmpIt2 == null) { tmpIt.Next(); continue; }
                    DCXELM el = null;
                    while (!tmpIt2.AtEnd())
                    {
                        try
                        {
                            el = tmpIt2.Get();
                            DICOM_TAGS_ENUM tag = (DICOM_TAGS_ENUM)el.Tag;
                            int pos = -1;
                            for (int i = 0; i < tags.Length; i++)
                            {
                                if (tag == tags[i])
                                {
                                    pos = i;
                                    break;
                                }
                            }
                            if (pos >= 0)
                            {
                                ret[pos] = ParseFloat( el.Value.ToString() );
                            }
                        }
                        catch (Exception)
                        {
                        }
                        tmpIt2.Next();
                    }
                    tmpIt.Next();
                }
            }
            return ret;
        }

        /// <summary>
        /// Splits interleaved samples into one lead per channel item and fills either the rhythm or
        /// the median arrays. It returns 0 on success and also when nrSamples is 0 or less, without
        /// changing anything. It returns 1 for a missing input or more channel items than leads, 2
        /// when data is shorter than leads × samples, 3 for an exception, 4 for a zero AVM with a
        /// non-zero skew, and 5 for a lead type that differs from an existing signal.
        /// </summary>
        public int GetWaveform( Signals sigs, DCXELM chDef, int[] data, int nrSamples, bool median )
        {
            if ( sigs == null || chDef == null || data == null ) return 1;
            if ( nrSamples <= 0 ) return 0;
            byte nrLeads = sigs.NrLeads;
            if ( nrLeads * nrSamples > data.Length ) return 2;
            try
            {
                DCXOBJIterator chIt = chDef.Value as DCXOBJIterator;
                if (null == chIt)
                {
                    return 1;
                }
                DCXOBJ ch = null;
                DCXELMIterator cIt;
                int actChan = 0;
                while (!chIt.AtEnd())
                {
                    // A channel item beyond NrLeads stops the read with 1, after the earlier leads
                    // have been filled.
                    if (actChan == nrLeads) return 1;
                    ch = chIt.Get();
                    cIt = ch.iterator();
                    if (cIt == null) { chIt.Next(); continue; }
                    double avm;
                    double baseLine;
                    double skew;
                    LeadType type;
                    GetChannelInfo(cIt, out type, out avm, out baseLine, out skew);
                    if (avm == 0 && skew != 0) return 4;
                    // The first channel's AVM becomes the common AVM that every later channel is
                    // rescaled to.
                    if ( actChan == 0 ) 
                    {
                        if ( median ) sigs.MedianAVM = avm;
                        else sigs.RhythmAVM = avm;
                    }
                    // During the median pass the signal normally exists already, created by the
                    // rhythm pass. Its lead type must then match, or the method returns 5.
                    if (sigs[actChan] == null)
                    {
                        sigs[actChan] = new Signal();
                        sigs[actChan].Type = type;
                    }
                    else if (sigs[actChan].Type != type) return 5;
                    short[] lead = new short[nrSamples];
                    // Sample x of channel c sits at x × nrLeads + c. With 3 leads, channel 1 reads
                    // indices 1, 4, 7 and so on.
                    for (int x = 0, i = actChan; x < nrSamples; x++, i += nrLeads) lead[x] = (short)data[i];
                    // Rescales this channel from its own AVM to the common one, so every lead of
                    // one pass shares a single multiplier.
                    ECGTool.ChangeMultiplier(lead, avm, median ? sigs.MedianAVM : sigs.RhythmAVM);
                    if (median)
                    {
                        sigs[actChan].Median = lead;
                    }
                    else
                    {
                        sigs[actChan].Rhythm = lead;
                        sigs[actChan].RhythmStart = 0;
                        // The rhythm covers every sample, from index 0 to nrSamples - 1.
                        sigs[actChan].RhythmEnd = nrSamples - 1;
                    }
                    actChan++;
                    chIt.Next();
                }
            }
            catch { return 3; }
            return 0;
        }

        /// <summary>
        /// Produces the channel's lead type and its AVM. The AVM is the unit multiplier times the
        /// Channel Sensitivity: "mV" with "0.5" gives 1000 × 0.5 = 500. A missing or non-numeric
        /// sensitivity makes the AVM 0. Baseline and skew default to 0.
        /// </summary>
        public void GetChannelInfo(rzdcxLib.DCXELMIterator ds, out LeadType type, out double val, out double baseline, out double skew)
        {
            val = 1;
            type = LeadType.Unknown;
            baseline = 0;
            skew = 0;
            string txt = "";
            string code = "";
            string crv = "";
            rzdcxLib.DCXELM el = null;
            while (!ds.AtEnd())
            {                
                try
                {
                    el = ds.Get();
                    switch ((DICOM_TAGS_ENUM)el.Tag)
                    {
                        case DICOM_TAGS_ENUM.ChannelSensitivity:
                            txt = el.Value.ToString();
                            break;
                        case DICOM_TAGS_ENUM.ChannelBaseline:
                            try
                            {
                                baseline = ParseDouble(el.Value.ToString());
                            }
                            catch { }
                            break;
                        case DICOM_TAGS_ENUM.ChannelSampleSkew:
                            try
                            {
                                skew = ParseDouble(el.Value.ToString());
                            }
                            catch { }
                            break;
                        case DICOM_TAGS_ENUM.ChannelSensitivityCorrectionFactor:
                            try
                            {
                                // A correction factor other than 1, or one that fails to parse,
                                // returns at once. The type is then left Unknown, val keeps any
                                // unit multiplier without the sensitivity, and later elements are
                                // not read.
                                if (ParseFloat(el.Value.ToString()) != 1) return;
                            }
                            catch
                            {
                                return;
                            }
                            break;
                        case DICOM_TAGS_ENUM.ChannelSensitivityUnitsSequence:
                            DCXOBJIterator chIt = el.Value as DCXOBJIterator;
                            for (; !chIt.AtEnd(); chIt.Next())
                            {
                                DCXOBJ ob = chIt.Get();
                                for (DCXELMIterator tmpIt = ob.iterator(); !tmpIt.AtEnd(); tmpIt.Next())
                                {
                                    el = tmpIt.Get();
                                    if (el.Tag == (int)DICOM_TAGS_ENUM.CodeValue)
                                    {
                                        switch (el.Value.ToString())
                                        {
                                            // Each unit is scaled to microvolts, so "mV" gives
                                            // 1000 and "uV" gives 1. An unknown unit leaves val at
                                            // 1.
                                            case "MV": val = 1e+12; break;
                                            case "kV": val = 1e+9; break;
                                            case "V": val = 1e+6; break;   // 1 mV = 1000 uV (Vital: 100, DICOM: 1000)
                                            case "dV": val = 1e+5; break;
                                            case "cV": val = 1e+4; break;
                                            case "mV": val = 1e+3; break;
                                            case "uV": val = 1e+0; break;
                                        }
                                    }
                                }
                            }
                            break;
                        case DICOM_TAGS_ENUM.ChannelSourceSequence:
                            rzdcxLib.DCXOBJIterator chIt2 = el.Value as rzdcxLib.DCXOBJIterator;
                            for (; !chIt2.AtEnd(); chIt2.Next())
                            {
                                DCXOBJ ob = chIt2.Get();
                                for (DCXELMIterator tmpIt = ob.iterator(); !tmpIt.AtEnd(); tmpIt.Next())
                                {
                                    el = tmpIt.Get();
                                    if (el.Tag == (int)DICOM_TAGS_ENUM.CodingSchemeDesignator)
                                    {
                                        crv = el.Value.ToString();
                                    }
                                    if (el.Tag == (int)DICOM_TAGS_ENUM.CodeValue)
                                    {
                                        code = el.Value.ToString();
                                    }
                                }
                            }
                            break;
                        case DICOM_TAGS_ENUM.ChannelTimeSkew:
                            break;
                    }
                }
                catch (Exception)
                {
                }
                ds.Next();
            }
            try
            {
                // An empty sensitivity makes ParseDouble throw, and the catch sets val to 0.
                val *= ParseDouble ( txt );
            }
            catch
            {
                val = 0;
            }
            switch (crv)
            {
                case "SCPECG":
                    string[] tmps = code.Split(new char[] { '-' });
                    // An SCPECG code is cut at its last hyphen and the number after it is cast to
                    // LeadType, so a code ending in "-3" gives (LeadType)3.
                    type = (LeadType)ParseInt(tmps[tmps.Length - 1]);
                    return;
                case "MDC":
                    // An MDC code is parsed by name as LeadTypeVitalRefId and cast to LeadType.
                    // Any other coding scheme leaves the type Unknown.
                    type = (LeadType)ECGConverter.EnumParse(typeof(LeadTypeVitalRefId), code, false);
                    return;
            }
        }
    }

}
