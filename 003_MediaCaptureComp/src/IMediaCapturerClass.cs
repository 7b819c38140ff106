namespace MediaCaptureComp
{
    /// <summary>
    /// Receives the message of an error met by the capture control.
    /// </summary>
    public delegate void delegateOnError(string message);

    /// <summary>
    /// What a host page uses to drive the capture control.
    /// </summary>
    public interface IMediaCapturerClass
    {
        bool isRecording { get; }

        void CapturePhoto();

        void CaptureVideo();

        void ShutDown();
    }
}
