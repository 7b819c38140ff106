// Stand-in for Dynamsoft's Dynamic .NET TWAIN SDK (no registry here serves it, and this machine
// has no TWAIN devices). The attached devices come from the environment variable TWAIN_SOURCES,
// e.g. "Flatbed;USB Camera=1280x720,640x480": a name alone is a scanner, a name with resolutions a
// camera whose current resolution is the first. It can't validate a licence key, so it refuses
// every transfer, as the SDK does without a valid licence.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Dynamsoft.DotNet.TWAIN.WebCamera;

namespace Dynamsoft.DotNet.TWAIN.Enums
{
    public enum EnumSupportedDeviceType { TWAINSCANNER }
}

namespace Dynamsoft.DotNet.TWAIN.Delegate
{
    public delegate void OnPostTransferHandler();
}

namespace Dynamsoft.DotNet.TWAIN.WebCamera
{
    public class CamResolution
    {
        public CamResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public override bool Equals(object obj)
        {
            CamResolution other = obj as CamResolution;
            return other != null && other.Width == Width && other.Height == Height;
        }

        public override int GetHashCode()
        {
            return Width * 65536 + Height;
        }
    }
}

namespace Dynamsoft.DotNet.TWAIN
{
    public class DynamicDotNetTwain
    {
        class Source
        {
            public string Name;
            public List<CamResolution> Resolutions;
            public CamResolution Current;
        }

        readonly List<Source> _Sources = new List<Source>();
        Source _Current;

        public DynamicDotNetTwain(string licenseKey)
        {
            string sources = Environment.GetEnvironmentVariable("TWAIN_SOURCES") ?? "";
            foreach (string entry in sources.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('=');
                Source source = new Source { Name = parts[0] };
                if (parts.Length > 1)
                {
                    source.Resolutions = new List<CamResolution>();
                    foreach (string size in parts[1].Split(','))
                    {
                        string[] wh = size.Split('x');
                        source.Resolutions.Add(new CamResolution(int.Parse(wh[0]), int.Parse(wh[1])));
                    }
                    source.Current = source.Resolutions[0];
                }
                _Sources.Add(source);
            }
        }

        public bool IfThrowException { get; set; }
        public short LogLevel { get; set; }
        public string Name { get; set; }
        public short MaxImagesInBuffer { get; set; }
        public bool IfShowUI { get; set; }
        public bool IfDisableSourceAfterAcquire { get; set; }
        public Enums.EnumSupportedDeviceType SupportedDeviceType { get; set; }

#pragma warning disable CS0067 // never raised: every transfer is refused
        public event Delegate.OnPostTransferHandler OnPostTransfer;
#pragma warning restore CS0067

        public short SourceCount
        {
            get { return (short)_Sources.Count; }
        }

        public string SourceNameItems(short index)
        {
            return index >= 0 && index < _Sources.Count ? _Sources[index].Name : "";
        }

        public bool SelectSourceByIndex(int index)
        {
            if (index < 0 || index >= _Sources.Count) return Fail("There is no source at index " + index + ".");
            _Current = _Sources[index];
            return true;
        }

        /// <summary>null until a source is selected.</summary>
        public string CurrentSourceName
        {
            get { return _Current == null ? null : _Current.Name; }
        }

        public bool OpenSource()
        {
            return _Current != null || Fail("No source is selected.");
        }

        public bool CloseSource()
        {
            return true;
        }

        Source Camera
        {
            get
            {
                if (_Current == null || _Current.Resolutions == null) throw new InvalidOperationException("The current source is not a camera.");
                return _Current;
            }
        }

        /// <summary>The current camera's resolutions; throws when the source is not a camera.</summary>
        public List<CamResolution> ResolutionForCamList
        {
            get { return Camera.Resolutions; }
        }

        public CamResolution ResolutionForCam
        {
            get { return Camera.Current; }
            set { if (Camera.Resolutions.Contains(value)) Camera.Current = value; else Fail("The camera does not offer that resolution."); }
        }

        /// <summary>No camera is attached here, so no video is shown in the container.</summary>
        public void SetVideoContainer(Control container)
        {
        }

        public void ResizeVideoWindow(int left, int top, int width, int height)
        {
        }

        /// <summary>
        /// Refused: no licence key can be validated here, so no image is transferred and
        /// OnPostTransfer is never raised.
        /// </summary>
        public bool AcquireImage()
        {
            return Fail("The licence key is invalid or has expired: no image was transferred.");
        }

        /// <summary>The image buffer only holds transferred images, so it is empty.</summary>
        public short CurrentImageIndexInBuffer
        {
            get { return -1; }
        }

        public bool SaveAsJPEG(string fileName, short index)
        {
            return Fail("There is no image at index " + index + " in the buffer.");
        }

        public bool RemoveImage(short index)
        {
            return Fail("There is no image at index " + index + " in the buffer.");
        }

        public bool RemoveAllImages()
        {
            return true;
        }

        bool Fail(string message)
        {
            if (IfThrowException) throw new InvalidOperationException(message);
            return false;
        }
    }
}
