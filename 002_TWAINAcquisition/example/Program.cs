/*
 * Plays the host's part for the TWAIN plug-in. It sets the output folder, a video target and four
 * console handlers, then starts the process, lists the sources and selects one by index. It then
 * acquires one file and ends the process. The result of AcquireFile arrives only through the
 * file-end or error handler.
 */
using System;
using System.Windows.Forms;
using TWAINAcquisition;

namespace TWAINAcquisitionExample
{
    /// <summary>
    /// Does the host program's part: loads the plug-in, picks a source and asks for one image.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: TWAINAcquisitionExample.exe <output folder> <source index>");
                return 2;
            }
            TWAINImagesAcquisition acquisition = new TWAINImagesAcquisition();
            acquisition.OutputFolder = args[0];
            // A Panel that is never shown serves as the video stream target.
            acquisition.VideoStreamOutput = new Panel();
            acquisition.OnAcquisitionProcessStartHandler = (available, message) => Console.WriteLine("Process started: source available " + available + " " + message);
            acquisition.OnFileAcquisitionStartHandler = () => Console.WriteLine("File acquisition started");
            acquisition.OnFileAcquisitionEndHandler = fileName => Console.WriteLine("File acquired: " + fileName);
            acquisition.OnFileAcquisitionErrorHandler = message => Console.WriteLine("File acquisition error: " + message);

            acquisition.StartAcquisitionProcess();
            // Source indexes run from 0 to SourcesCount - 1, which is the range the second
            // argument must name.
            for (short i = 0; i < acquisition.SourcesCount; i++) Console.WriteLine("Source " + i + ": " + acquisition.GetSourceName(i));

            string error;
            // int.Parse throws on an argument that is not a number. An index with no device gives
            // false and a message instead.
            bool selected = acquisition.SetImageSource(int.Parse(args[1]), out error);
            Console.WriteLine("SetImageSource: " + selected + " " + error);
            Console.WriteLine("SourceName: " + acquisition.SourceName + ", IsCamera: " + acquisition.IsCamera
                + ", camera resolution: " + acquisition.CameraResolutionX + "x" + acquisition.CameraResolutionY);

            // Nothing is returned here; the handlers print either the file name or the error.
            acquisition.AcquireFile();
            acquisition.EndAcquisitionProcess();
            return 0;
        }
    }
}
