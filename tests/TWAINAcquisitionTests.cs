/*
 * Runs the TWAIN plug-in as a host would, reading its device list from the TWAIN_SOURCES
 * environment variable. Create sets that variable before building each instance, gives it the temp
 * folder and a Panel, and can record every handler call as a short string. The tests then check
 * the start report, source selection and camera resolutions, error reporting from AcquireFile and
 * out-of-range indexes. They also check that ending without a start does not throw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TWAINAcquisition;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the plug-in as its host does; the devices come from TWAIN_SOURCES.
    /// </summary>
    public class TWAINAcquisitionTests
    {
        static TWAINImagesAcquisition Create(string sources, List<string> events = null)
        {
            // This sets the variable for the whole process, and null removes it. The list uses ';'
            // between sources, and "Name=WxH,WxH" entries are cameras with their resolutions.
            Environment.SetEnvironmentVariable("TWAIN_SOURCES", sources);
            TWAINImagesAcquisition acquisition = new TWAINImagesAcquisition();
            acquisition.OutputFolder = System.IO.Path.GetTempPath();
            acquisition.VideoStreamOutput = new Panel();
            // Without a list, no handlers are set, so a test can run the plug-in with none of
            // them.
            if (events != null)
            {
                acquisition.OnAcquisitionProcessStartHandler = (available, message) => events.Add("start " + available);
                acquisition.OnFileAcquisitionStartHandler = () => events.Add("file start");
                acquisition.OnFileAcquisitionEndHandler = fileName => events.Add("file " + fileName);
                acquisition.OnFileAcquisitionErrorHandler = message => events.Add("error " + message);
            }
            return acquisition;
        }

        [Fact]
        public void StartTellsTheHostWhetherADeviceExists()
        {
            List<string> events = new List<string>();
            Create(null, events).StartAcquisitionProcess();
            Create("Flatbed", events).StartAcquisitionProcess();
            // The first instance starts with no variable and reports False. The second starts with
            // one scanner and reports True.
            Assert.Equal(new[] { "start False", "start True" }, events);
        }

        [Fact]
        public void SelectsScannersAndCameras()
        {
            TWAINImagesAcquisition acquisition = Create("Flatbed;USB Camera=1280x720,640x480;Old Camera=320x240,160x120");
            acquisition.StartAcquisitionProcess();
            string error;

            Assert.True(acquisition.SetImageSource(0, out error));
            Assert.False(acquisition.IsCamera);
            Assert.Equal("Flatbed", acquisition.SourceName);
            Assert.Equal("USB Camera", acquisition.GetSourceName(1));

            Assert.True(acquisition.SetImageSource(2, out error));
            Assert.True(acquisition.IsCamera);
            Assert.Equal("Old Camera", acquisition.SourceName);
            // The expected resolutions are 320x240 for this camera and 640x480 for the camera
            // listed first. So the chosen resolution is not simply the first one listed.
            Assert.Equal(new[] { 320, 240 }, new[] { acquisition.CameraResolutionX, acquisition.CameraResolutionY });

            Assert.True(acquisition.SetImageSource(1, out error));
            Assert.Equal(new[] { 640, 480 }, new[] { acquisition.CameraResolutionX, acquisition.CameraResolutionY });
            // A successful selection leaves error as an empty string.
            Assert.Equal("", error);
        }

        [Fact]
        public void AcquireFileReportsTheRefusedLicenceToTheErrorHandler()
        {
            List<string> events = new List<string>();
            TWAINImagesAcquisition acquisition = Create("Flatbed", events);
            string error;
            // AcquireFile runs here without StartAcquisitionProcess.
            acquisition.SetImageSource(0, out error);
            acquisition.AcquireFile();

            // Exactly two events arrive, the start and then the error, with no file-end event.
            Assert.Equal(2, events.Count);
            Assert.Equal("file start", events[0]);
            Assert.Contains("licence", events[1]);
        }

        [Fact]
        public void AnIndexWithNoDeviceGivesFalseAndAMessage()
        {
            string error;
            // Only index 0 exists, so index 3 fails. No StartAcquisitionProcess call is needed for
            // this.
            Assert.False(Create("Flatbed").SetImageSource(3, out error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void EndAcquisitionProcessNeverThrows()
        {
            // The process ends here without ever being started.
            Create(null).EndAcquisitionProcess();
        }
    }
}
