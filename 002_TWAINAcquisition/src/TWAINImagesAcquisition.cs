/*
 * Acquires images from TWAIN scanners or webcams through a Dynamsoft DynamicDotNetTwain object,
 * writes each one as a numbered JPEG into an output folder, and reports progress through the
 * IAcquisition callback delegates. The constructor builds the TWAIN object and hooks its
 * post-transfer event. SetImageSource then selects a device by index and decides whether it is a
 * camera by probing its camera-resolution list. AcquireFile starts a capture, and the
 * post-transfer handler saves the image, removes it from the buffer and raises the end callback.
 * Failures are passed to the error callback rather than thrown out of AcquireFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using DICOMIZERInterfaces;
using System.IO;
using Dynamsoft.DotNet.TWAIN;
using Dynamsoft.DotNet.TWAIN.WebCamera;

namespace TWAINAcquisition
{
    public class TWAINImagesAcquisition : IAcquisition
    {

        #region Variables
        /// <summary>
        /// Index of the selected device, stored by SetImageSource and passed to
        /// SelectSourceByIndex.
        /// </summary>
        int _SourceIndex = 0;

        Dynamsoft.DotNet.TWAIN.DynamicDotNetTwain dynamicDotNetTwain = null;

        /// <summary>
        /// Defaults to 640x480 and is replaced by the camera's actual resolution when a camera
        /// source is selected.
        /// </summary>
        int CameraResX = 640;
        int CameraResY = 480;
        /// <summary>
        /// Set by the resolution probe in SetCurrentImageSource, and used by AcquireFile to choose
        /// the camera or scanner path.
        /// </summary>
        bool _IsCamera = false;
        /// <summary>
        /// Last number used in a file name; it is incremented before each save, so starting from 0
        /// the first file is IMAGE_1.jpg.
        /// </summary>
        int _TakenImagesCounter = 0;

        OnAcquisitionProcessStart _OnAcquisitionProcessStartHandler;
        OnFileAcquisitionEnd _OnFileAcquisitionEndHandler;
        OnFileAcquisitionError _OnFileAcquisitionErrorHandler;
        OnFileAcquisitionStart _OnFileAcquisitionStartHandler;
        string _ImagesPath;
        Control _VideoOutputControl;
        #endregion

        #region Properties
        public DICOMIZERInterfaces.OnAcquisitionProcessStart OnAcquisitionProcessStartHandler
        {
            get { return _OnAcquisitionProcessStartHandler; }
            set { _OnAcquisitionProcessStartHandler = value; }
        }

        public DICOMIZERInterfaces.OnAcquisitionProcessEnd OnAcquisitionProcessEndHandler
        { get; set; }

        public DICOMIZERInterfaces.OnFileAcquisitionEnd OnFileAcquisitionEndHandler
        {
            get { return _OnFileAcquisitionEndHandler; }
            set { _OnFileAcquisitionEndHandler = value; }
        }

        public DICOMIZERInterfaces.OnFileAcquisitionError OnFileAcquisitionErrorHandler
        {
            get { return _OnFileAcquisitionErrorHandler; }
            set { _OnFileAcquisitionErrorHandler = value; }
        }

        public DICOMIZERInterfaces.OnFileAcquisitionStart OnFileAcquisitionStartHandler
        {
            get { return _OnFileAcquisitionStartHandler; }
            set { _OnFileAcquisitionStartHandler = value; }
        }

        public int CameraResolutionX
        {
            get
            {
                return CameraResX;
            }
        }

        public int CameraResolutionY
        {
            get
            {
                return CameraResY;
            }
        }

        public bool IsCamera
        {
            get
            {
                return _IsCamera;
            }
        }

        /// <summary>
        /// Returns "Unknown" when there is no TWAIN object or no current source.
        /// </summary>
        public string SourceName
        {
            get { return ((dynamicDotNetTwain != null && dynamicDotNetTwain.CurrentSourceName != null) ? dynamicDotNetTwain.CurrentSourceName : "Unknown"); }
        }

        public int SourcesCount
        {
            get { return ((dynamicDotNetTwain != null) ? dynamicDotNetTwain.SourceCount : 0); }
        }

        public string OutputFolder
        {
            set
            {
                _ImagesPath = value;
            }
        }

        /// <summary>
        /// A value that is not a Control becomes null, so no video container is attached later.
        /// </summary>
        public object VideoStreamOutput
        {
            set
            {
                _VideoOutputControl = value as Control;
            }
        }

        public object InputPatientInfo
        {
            set {  }
        }

        public string InputFolder
        {
            set { }
        }

        public string PathToExternalExecutable
        {
            set { }
        }

        /// <summary>
        /// SetCurrentImageSource overwrites IfShowUI with the camera flag, so a value set before a
        /// source is selected is replaced.
        /// </summary>
        public bool showScannerUI
        {
            get { return dynamicDotNetTwain.IfShowUI; }
            set { if (dynamicDotNetTwain != null) dynamicDotNetTwain.IfShowUI = value; }
        }
        #endregion

        public TWAINImagesAcquisition()
        {
            CreateDynamicDotNetTwain();

        }

        /// <summary>
        /// Returns false with a message on failure instead of throwing.
        /// </summary>
        public bool SetImageSource(int SourceIndex, out string ErrorMessage)
        {
            _SourceIndex = SourceIndex;
            return SetCurrentImageSource(out ErrorMessage);
        }

        public void ResizeVideoWindow(int left, int top, int width, int height)
        {
            if (dynamicDotNetTwain != null)
                dynamicDotNetTwain.ResizeVideoWindow(left, top, width, height);
        }

        public void RemoveImage()
        {
            if (dynamicDotNetTwain != null)
                dynamicDotNetTwain.RemoveImage(dynamicDotNetTwain.CurrentImageIndexInBuffer);
        }

        public void RemoveAllImages()
        {
            if (dynamicDotNetTwain != null)
                dynamicDotNetTwain.RemoveAllImages();
        }

        public string GetSourceName(short SourceIndex)
        {
            return dynamicDotNetTwain.SourceNameItems(SourceIndex);
        }

        /// <summary>
        /// Restricts the device type to TWAIN scanners, then tells the start handler whether
        /// SourceCount is above zero, with an empty message.
        /// </summary>
        public void StartAcquisitionProcess()
        {
            dynamicDotNetTwain.SupportedDeviceType = Dynamsoft.DotNet.TWAIN.Enums.EnumSupportedDeviceType.TWAINSCANNER;

            if (_OnAcquisitionProcessStartHandler != null)
                _OnAcquisitionProcessStartHandler(dynamicDotNetTwain.SourceCount > 0, "");
        }

        /// <summary>
        /// Exceptions from CloseSource are swallowed, so ending never throws.
        /// </summary>
        public void EndAcquisitionProcess()
        {
            try
            {
                if (dynamicDotNetTwain != null)
                    dynamicDotNetTwain.CloseSource();
            }
            catch { }
        }

        /// <summary>
        /// Only starts the transfer; the file is saved later in OnTakeImageEnded when
        /// OnPostTransfer fires.
        /// </summary>
        public void AcquireFile()
        {
            if (_OnFileAcquisitionStartHandler != null)
                _OnFileAcquisitionStartHandler();

            try
            {
                if (_IsCamera)
                {
                    TakeImageFromCamera();
                }
                else
                {
                    TakeImageFromScanner();
                }
            }
            catch (Exception Exc)
            {
                if (_OnFileAcquisitionErrorHandler != null)
                    _OnFileAcquisitionErrorHandler(Exc.Message);
            }
        }

        void CreateDynamicDotNetTwain()
        {
            dynamicDotNetTwain = new Dynamsoft.DotNet.TWAIN.DynamicDotNetTwain("YOUR-DYNAMIC-DOTNET-TWAIN-LICENSE-KEY");
            // IfThrowException ends up true, and the probe and try blocks below depend on SDK
            // calls throwing.
            dynamicDotNetTwain.IfThrowException = false;
            dynamicDotNetTwain.LogLevel = 0;

            dynamicDotNetTwain.Name = "dynamicDotNetTwain";
            // Each image that is saved successfully is removed from the buffer, which keeps it
            // from filling.
            dynamicDotNetTwain.MaxImagesInBuffer = 10;
            dynamicDotNetTwain.IfShowUI = true;
            dynamicDotNetTwain.IfThrowException = true;
            dynamicDotNetTwain.OnPostTransfer += new Dynamsoft.DotNet.TWAIN.Delegate.OnPostTransferHandler(OnTakeImageEnded);
        }

        void OnTakeImageEnded()
        {
            // The counter advances before saving, so a failed save still uses up a number; with a
            // counter of 3 the file is IMAGE_4.jpg.
            _TakenImagesCounter++;
            String FileName = Path.Combine(_ImagesPath, "IMAGE_" + _TakenImagesCounter.ToString() + ".jpg");
            try
            {
                dynamicDotNetTwain.SaveAsJPEG(FileName, dynamicDotNetTwain.CurrentImageIndexInBuffer); //Save as JPG

                // Removing the saved image keeps the buffer from growing with each transfer.
                dynamicDotNetTwain.RemoveImage(dynamicDotNetTwain.CurrentImageIndexInBuffer);
                if (_OnFileAcquisitionEndHandler != null)
                    _OnFileAcquisitionEndHandler(FileName);

            }
            catch (Exception Exc)
            {
                if (_OnFileAcquisitionErrorHandler != null)
                    _OnFileAcquisitionErrorHandler(Exc.Message);
            }
        }

        /// <summary>
        /// The source is not opened here because SetCurrentImageSource already opened it for
        /// cameras.
        /// </summary>
        void TakeImageFromCamera()
        {
            if (dynamicDotNetTwain != null)
                dynamicDotNetTwain.AcquireImage();
        }
        void TakeImageFromScanner()
        {
            if (dynamicDotNetTwain != null)
            {
                // Scanners are opened on each acquisition and disabled again after the transfer by
                // IfDisableSourceAfterAcquire.
                dynamicDotNetTwain.OpenSource();
                dynamicDotNetTwain.IfDisableSourceAfterAcquire = true;
                dynamicDotNetTwain.AcquireImage();
            }
        }

        /// <summary>
        /// Selects the device, detects whether it is a camera, sets the resolution, attaches the
        /// video and opens cameras; any failure gives false plus a message.
        /// </summary>
        bool SetCurrentImageSource(out string ErrMess)
        {
            ErrMess = "";
            bool Res = true;
            try
            {
                if (dynamicDotNetTwain.CurrentSourceName != null)
                {
                    // Detaches the video from a previously selected camera before switching to
                    // another source.
                    if (_IsCamera == true)
                    {
                        dynamicDotNetTwain.SetVideoContainer(null);
                        
                    }
                }

                dynamicDotNetTwain.SelectSourceByIndex(_SourceIndex);

                List<CamResolution> CameraResList = null;
                try
                {
                    // Reading the camera resolution list throws for sources that are not cameras,
                    // and that exception is what sets the flag to false.
                    CameraResList = dynamicDotNetTwain.ResolutionForCamList;
                    _IsCamera = true;
                }
                catch (Exception)
                {
                    _IsCamera = false;
                }

                // The settings dialog is shown for cameras and hidden for scanners.
                dynamicDotNetTwain.IfShowUI = _IsCamera; //show the window in which you can adjust camera settings

                if (_IsCamera == true)
                {
                    // Uses 640x480 if the camera offers it; otherwise it keeps and records the
                    // device's current resolution.
                    if (CameraResList.Contains(new CamResolution(640, 480)))
                    {
                        CameraResX = 640;
                        CameraResY = 480;
                        dynamicDotNetTwain.ResolutionForCam = new CamResolution(CameraResX, CameraResY);
                    }
                    else
                    {
                        CameraResX = dynamicDotNetTwain.ResolutionForCam.Width;
                        CameraResY = dynamicDotNetTwain.ResolutionForCam.Height;
                    }

                    if (_VideoOutputControl != null)
                    {
                        try
                        {
                            dynamicDotNetTwain.SetVideoContainer(_VideoOutputControl);
                        }
                        catch (Exception)
                        {
                            // A video failure gives false, but the camera is still opened below.
                            Res = false;
                            ErrMess = "Video can not be displayed in real-time mode";
                        }
                    }

                    dynamicDotNetTwain.OpenSource();

                }
            }
            catch (Exception Exc)
            {
                // If SelectSourceByIndex throws, the camera flag keeps its previous value.
                Res = false;
                ErrMess = Exc.Message;
            }

            return Res;
        }

        public void ToggleScnnerUI(bool showUI)
        {
            showScannerUI = showUI;
        }

        public void SetCounter(int newValue)
        {
            // Negative values are ignored; SetCounter(5) makes the next file IMAGE_6.jpg.
            if (newValue >= 0)
                _TakenImagesCounter = newValue;
        }
    }
}
