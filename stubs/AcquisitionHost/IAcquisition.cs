// Stand-in for the acquisition host program's contract (the host that loads acquisition plug-ins
// is not in this repository and can't be had): the delegates and the interface a plug-in implements.
namespace DICOMIZERInterfaces
{
    public delegate void OnAcquisitionProcessStart(bool sourceAvailable, string message);
    public delegate void OnAcquisitionProcessEnd();
    public delegate void OnFileAcquisitionStart();
    public delegate void OnFileAcquisitionEnd(string fileName);
    public delegate void OnFileAcquisitionError(string message);

    /// <summary>
    /// An image acquisition plug-in: the host sets its folders and handlers, starts the process,
    /// picks a source and asks for files.
    /// </summary>
    public interface IAcquisition
    {
        OnAcquisitionProcessStart OnAcquisitionProcessStartHandler { get; set; }
        OnAcquisitionProcessEnd OnAcquisitionProcessEndHandler { get; set; }
        OnFileAcquisitionEnd OnFileAcquisitionEndHandler { get; set; }
        OnFileAcquisitionError OnFileAcquisitionErrorHandler { get; set; }
        OnFileAcquisitionStart OnFileAcquisitionStartHandler { get; set; }
        int CameraResolutionX { get; }
        int CameraResolutionY { get; }
        bool IsCamera { get; }
        string SourceName { get; }
        int SourcesCount { get; }
        string OutputFolder { set; }
        object VideoStreamOutput { set; }
        object InputPatientInfo { set; }
        string InputFolder { set; }
        string PathToExternalExecutable { set; }
        bool showScannerUI { get; set; }
        bool SetImageSource(int SourceIndex, out string ErrorMessage);
        void ResizeVideoWindow(int left, int top, int width, int height);
        void RemoveImage();
        void RemoveAllImages();
        string GetSourceName(short SourceIndex);
        void StartAcquisitionProcess();
        void EndAcquisitionProcess();
        void AcquireFile();
        void ToggleScnnerUI(bool showUI);
        void SetCounter(int newValue);
    }
}
