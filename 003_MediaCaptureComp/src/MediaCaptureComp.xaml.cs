using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.Media.Capture;
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.Devices.Enumeration;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Media;
using Windows.UI.Popups;
using Windows.Storage.FileProperties;

namespace MediaCaptureComp
{
    public sealed partial class MediaCapturePage : UserControl, IMediaCapturerClass
    {
        MediaCapture _mediaCap = null;
        StorageFolder _outFolder = null;
        Task _outFolderLookup = null;
        StorageFile _currentVideo = null;
        bool _externalControl = false;

        /// <summary>
        /// Recording state is derived only from _currentVideo: it is set when a recording file is
        /// created and cleared after stopping or when starting fails, so it must stay null whenever
        /// no recording is active.
        /// </summary>
        public bool isRecording => _currentVideo != null;

        delegateOnError OnError = null;

        bool muteModeShown = false;

        Grid CaptureGrid;
        CaptureElement CaptureElmnt;
        ComboBox lstDevices;
        GridView grdPreview;
        StackPanel stkCollapseExpand;
        Button btnCollapse;
        Button btnExpand;
        Image imgPreviewExpand;
        Image imgPreviewCollapse;
        Button btnPhotoCap;
        Button btnVideoCap;
        Button btnVideoCap_stop;
        Image imgVideoStop;
        Image imgVideoStart;
        Image imgPhoto;

        /// <summary>
        /// Media Capturer Class  
        /// </summary>
        /// <param name="outFolder">Default output Folder</param>
        /// <param name="ExternalControl">Enables external control</param>
        public MediaCapturePage([In] string outFolder, [In] bool ExternalControl, [In]delegateOnError onError)
        {
            if (onError != null)
            {
                this.OnError = onError;
            }
            _currentVideo = null;
            _externalControl = ExternalControl;
            if (outFolder == null || outFolder.Length == 0)
            {
                outFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            _outFolderLookup = SetOutputFolder(outFolder);
            this.InitializeComponent();

            InitUI();
        }

        /// <summary>
        /// Builds the capture layout: preview, device list, thumbnails and buttons.
        /// </summary>
        void InitializeComponent()
        {
            CaptureGrid = new Grid();
            CaptureGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7.0, GridUnitType.Star) });
            CaptureGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3.0, GridUnitType.Star) });
            CaptureGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            CaptureElmnt = new CaptureElement { Stretch = Stretch.Uniform };
            Grid.SetRow(CaptureElmnt, 0);
            CaptureGrid.Children.Add(CaptureElmnt);

            lstDevices = new ComboBox
            {
                DisplayMemberPath = "Name",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10)
            };
            lstDevices.SelectionChanged += lstDevices_SelectionChanged;
            Grid.SetRow(lstDevices, 0);
            CaptureGrid.Children.Add(lstDevices);

            grdPreview = new GridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None };
            grdPreview.ItemClick += grdPreview_ItemClick;
            Grid.SetRow(grdPreview, 1);
            CaptureGrid.Children.Add(grdPreview);

            stkCollapseExpand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5)
            };
            imgPreviewCollapse = new Image { Width = 32, Height = 32 };
            btnCollapse = CreateButton(imgPreviewCollapse, btnPreview_Click);
            stkCollapseExpand.Children.Add(btnCollapse);
            imgPreviewExpand = new Image { Width = 32, Height = 32 };
            btnExpand = CreateButton(imgPreviewExpand, btnPreview_Click);
            btnExpand.Visibility = Visibility.Collapsed;
            stkCollapseExpand.Children.Add(btnExpand);
            Grid.SetRow(stkCollapseExpand, 2);
            CaptureGrid.Children.Add(stkCollapseExpand);

            imgPhoto = new Image { Width = 40, Height = 40 };
            btnPhotoCap = CreateButton(imgPhoto, ButtonPhoto_Click);
            btnPhotoCap.HorizontalAlignment = HorizontalAlignment.Center;
            btnPhotoCap.Margin = new Thickness(0, 5, 100, 5);
            Grid.SetRow(btnPhotoCap, 2);
            CaptureGrid.Children.Add(btnPhotoCap);

            imgVideoStart = new Image { Width = 40, Height = 40 };
            btnVideoCap = CreateButton(imgVideoStart, ButtonVideo_Click);
            btnVideoCap.HorizontalAlignment = HorizontalAlignment.Center;
            btnVideoCap.Margin = new Thickness(100, 5, 0, 5);
            Grid.SetRow(btnVideoCap, 2);
            CaptureGrid.Children.Add(btnVideoCap);

            imgVideoStop = new Image { Width = 40, Height = 40 };
            btnVideoCap_stop = CreateButton(imgVideoStop, ButtonVideo_Click);
            btnVideoCap_stop.HorizontalAlignment = HorizontalAlignment.Center;
            btnVideoCap_stop.Margin = new Thickness(100, 5, 0, 5);
            Grid.SetRow(btnVideoCap_stop, 2);
            CaptureGrid.Children.Add(btnVideoCap_stop);

            this.Content = CaptureGrid;
        }

        /// <summary>
        /// Creates a button with image content and hand cursor handling
        /// </summary>
        /// <param name="content">Image shown on the button</param>
        /// <param name="onClick">Click handler</param>
        /// <returns>New button</returns>
        Button CreateButton(Image content, RoutedEventHandler onClick)
        {
            // Every button shares the pointer handlers so the hand cursor behaves the same on all
            // of them.
            var button = new Button { Content = content };
            button.Click += onClick;
            button.PointerEntered += btn_PointerEntered;
            button.PointerExited += btn_PointerExited;
            return button;
        }

        /// <summary>
        /// Init user interface buttons.
        /// </summary>
        async void InitUI()
        {
            //Initialize buttons
            btnPhotoCap.Visibility = Visibility.Visible;
            btnVideoCap.Visibility = Visibility.Visible;
            btnVideoCap_stop.Visibility = Visibility.Collapsed;

            await SetDeviceList();
        }

        /// <summary>
        /// Set device list to device combobox
        /// </summary>
        /// <returns>task</returns>
        async Task SetDeviceList()
        {
            // Selecting index 0 raises SelectionChanged, which creates the first capture session;
            // no camera starts until the list is filled.
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);

            this.lstDevices.ItemsSource = devices;

            if (lstDevices.Items.Count > 0 && lstDevices.SelectedIndex < 0)
            {
                lstDevices.SelectedIndex = 0;
            }

            // If video devices are not available, prevent capturing picture and video
            if (this.lstDevices.Items.Count <= 0)
            {
                btnPhotoCap.IsEnabled = false;
                btnVideoCap.IsEnabled = false;
                lstDevices.IsEnabled = false;
            }
        }

        /// <summary>
        /// Check if Output folder exist.
        /// </summary>
        /// <param name="outFolder">Path of output directory</param>
        async Task SetOutputFolder(string outFolder)
        {
            // The constructor does not wait for the lookup; captures await _outFolderLookup before
            // they use _outFolder, and an invalid path raises its exception there, where the
            // capture reports it.
            _outFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(outFolder);
        }

        /// <summary>
        /// Start new media capture body 
        /// </summary>
        async void NewMediaCap()
        {
            // One capturemedo exist at a time
            if (_mediaCap != null)
            {
                if (isRecording)
                {
                    await StopRecordingVideo();
                }
                _mediaCap.Dispose();
            }
            try
            {
                // open saved device and instantiate new connection to device
                _mediaCap = new();
                await _mediaCap.InitializeAsync(new MediaCaptureInitializationSettings { VideoDeviceId = ((DeviceInformation)lstDevices.SelectedItem).Id });
                //Binding the source for preview 
                CaptureElmnt.Source = _mediaCap;
                // start the preview feed
                await _mediaCap.StartPreviewAsync();
                //enable picture and video capture 

                btnPhotoCap.IsEnabled = true;
                btnVideoCap.IsEnabled = true;
                CaptureElmnt.Visibility = Visibility.Visible;
            }
            // catch errors: 
            catch (System.UnauthorizedAccessException ex)
            {
                OnError?.Invoke(ex.Message);
                // disable preview element and take picture and record video buttons
                btnPhotoCap.IsEnabled = false;
                btnVideoCap.IsEnabled = false;
                btnVideoCap_stop.IsEnabled = false;
                CaptureElmnt.Visibility = Visibility.Collapsed;

                // UnauthorizedAccessException is caught separately so that a camera access denial
                // gets its own dialog title; all other failures fall through to the generic
                // handler.
                await new Windows.UI.Popups.MessageDialog(ex.Message, "Please change privacy settings for camera access").ShowAsync();
                this.CaptureGrid.UpdateLayout();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
                // disable preview element and take picture and recrod video buttons
                btnPhotoCap.IsEnabled = false;
                btnVideoCap.IsEnabled = false;
                btnVideoCap_stop.IsEnabled = false;
                CaptureElmnt.Visibility = Visibility.Collapsed;
                await new Windows.UI.Popups.MessageDialog(ex.Message, "Error occoured").ShowAsync();
                this.CaptureGrid.UpdateLayout();
            }
            // The device list is enabled again after both success and failure so the user can
            // still switch to another camera.
            lstDevices.IsEnabled = true;
        }

        /// <summary>
        /// Message Box
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="title">Title of message box</param>
        static async void MessBox(string content, string title = "")
        {
            // An empty or whitespace-only title falls back to the dialog without a title; a null
            // title would throw on Trim.
            if (title.Trim().Length == 0)
            {
                await new Windows.UI.Popups.MessageDialog(content).ShowAsync();
                return;
            }
            await new Windows.UI.Popups.MessageDialog(content, title).ShowAsync();
        }

        // preview events method
        private async void ButtonPhoto_Click(object sender, RoutedEventArgs e)
        {
            // Both capture buttons are disabled while the photo is written so a second click
            // cannot start a capture or recording at the same time.
            btnPhotoCap.IsEnabled = false;
            btnVideoCap.IsEnabled = false;

            try
            {
                await TakeAPhoto();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
                await new MessageDialog(ex.Message, "Error occoured").ShowAsync();
            }

            btnPhotoCap.IsEnabled = true;
            btnVideoCap.IsEnabled = true;
        }

        /// <summary>
        /// Take a photo asynchronous method trigger
        /// </summary>
        /// <returns>Task</returns>
        async Task TakeAPhoto()
        {
            // create filename
            String fileName = $"{DateTime.Now.Ticks}.jpg";
            await _outFolderLookup;

            // File names come from DateTime.Now.Ticks; two captures within the same tick share a
            // name, and GenerateUniqueName adds a suffix instead of overwriting.
            var FileToCreate = await _outFolder.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);

            // save the captured image to the created file
            await _mediaCap.CapturePhotoToStorageFileAsync(Windows.Media.MediaProperties.ImageEncodingProperties.CreateJpeg(), FileToCreate);

            await AddPreview(FileToCreate);
        }

        async Task AddPreview(StorageFile mediaFile, bool isVideo = false)
        {
            Image image = new Image();
            BitmapImage bitmapImage = new BitmapImage();
            // read binary data from the file just saved
            using var thumbnail = await mediaFile.GetScaledImageAsThumbnailAsync(isVideo ? ThumbnailMode.VideosView : ThumbnailMode.PicturesView, 160, ThumbnailOptions.ResizeThumbnail);
            // streaming the image binary data to memory
            await bitmapImage.SetSourceAsync(thumbnail);
            // set the image source to what you have just streamed
            image.Source = bitmapImage;
            // Stretch.None shows the thumbnail at its scaled size rather than filling the grid
            // cell.
            image.Stretch = Stretch.None;
            // add the picture to preview grid area
            var grd = AddIcon(isVideo, image);
            grd.HorizontalAlignment = HorizontalAlignment.Left;
            grd.VerticalAlignment = VerticalAlignment.Top;
            grdPreview.Items.Add(grd);
        }

        /// <summary>
        /// Add media type icon to list overlay
        /// </summary>
        /// <param name="isVideo"></param>
        /// <param name="img"></param>
        /// <returns>Grid with added icon.</returns>
        static Grid AddIcon(bool isVideo, Image img)
        {
            var layout = new Grid();
            layout.Children.Add(img);
            var icon = new SymbolIcon(isVideo ? Symbol.Video : Symbol.Pictures);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.Height = 50;
            icon.Width = 50;
            layout.Children.Add(icon);
            return layout;
        }

        /// <summary>
        /// Trigger Start\Stop recording
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ButtonVideo_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves both the start and stop buttons; the derived isRecording flag
            // decides which action runs.
            if (!isRecording)
            {
                btnPhotoCap.IsEnabled = false;
                await StartVideoRecording();
            }
            else
            {
                await StopRecordingVideo();
                btnPhotoCap.IsEnabled = true;
            }
        }

        /// <summary>
        /// Strop video record asynchronously
        /// </summary>
        /// <returns>Task</returns>
        async Task StopRecordingVideo()
        {
            btnVideoCap_stop.Visibility = Visibility.Collapsed;
            await _mediaCap.StopRecordAsync();

            // change the 'stop' button back to 'start' so user can regin recording
            btnVideoCap.Visibility = Visibility.Visible;

            // The thumbnail is read only after StopRecordAsync has finished the file, and
            // _currentVideo is cleared last, so isRecording stays true until the preview has been
            // added.
            await AddPreview(_currentVideo, true);
            _currentVideo = null;
        }

        /// <summary>
        /// Starts video recording asynchronously
        /// </summary>
        /// <returns>Task</returns>
        async Task StartVideoRecording()
        {
            // The start button is hidden before the file is created, and the stop button appears
            // only after recording starts, so a double click cannot start two recordings.
            btnVideoCap.Visibility = Visibility.Collapsed;
            try
            {
                await _outFolderLookup;
                StorageFile file = await _outFolder.CreateFileAsync($"{DateTime.Now.Ticks}.mp4", CreationCollisionOption.GenerateUniqueName);
                // _currentVideo is assigned before recording starts so that the catch below can
                // clear it; a later failure then leaves isRecording false and the start button
                // usable again.
                _currentVideo = file;

                var encodingProfile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.Auto);

                var settings = _mediaCap.MediaCaptureSettings;
                if ((settings.AudioDeviceId == null) || (settings.AudioDeviceId.Length == 0))
                {
                    if (!this.muteModeShown)
                    {
                        await new MessageDialog("Audio device is unavailable, recording video only.", "Mute mode").ShowAsync();
                        this.muteModeShown = true;
                    }
                    // With no audio device, clearing the audio part of the profile records video
                    // only; muteModeShown limits the notice to once per control instance, not once
                    // per recording.
                    encodingProfile.Audio = null;
                }

                await _mediaCap.StartRecordToStorageFileAsync(encodingProfile, file);
                // change start button to stop so user can stop recording later
                btnVideoCap_stop.Visibility = Visibility.Visible;
                // set file to null
                file = null;
                encodingProfile = null;
            }
            catch (System.Exception ex)
            {
                OnError?.Invoke(ex.Message);
                _currentVideo = null;
                await new MessageDialog(ex.Message, "Error occoured").ShowAsync();
                btnVideoCap.Visibility = Visibility.Visible;
                btnPhotoCap.IsEnabled = true;
            }
        }

        /// <summary>
        /// External triggers are ignored unless external control was enabled in the constructor;
        /// the click handlers receive null sender and args, which they do not use.
        /// </summary>
        public void CapturePhoto()
        {
            if (_externalControl)
            {
                ButtonPhoto_Click(null, null);  
            }
        }

        public void CaptureVideo()
        {
            if (_externalControl)
            {
                ButtonVideo_Click(null, null);
            }
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public async void ShutDown()
        {
            if ( _mediaCap !=null)
            {
                if (isRecording)
                {
                    await StopRecordingVideo();
                }
                _mediaCap.Dispose();
            }
        }

        /// <summary>
        /// Trigger for device combobox selection changed event
        /// </summary>
        /// <param name="sender">event trigger object</param>
        /// <param name="e">Event arguments</param>
        private void lstDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // NewMediaCap stops a running recording and disposes the old capture before it creates
            // the new one; a ShutDown beside it would overlap with that, as neither is awaited.
            NewMediaCap();
        }

        private void grdPreview_ItemClick(object sender, ItemClickEventArgs e)
        {
        }

        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            if (this.grdPreview.Visibility == Visibility.Visible)
            {
                this.grdPreview.Visibility = Visibility.Collapsed;
                // The thumbnail row is set to zero star height when folded so the preview row
                // takes the freed space; 3 star restores the 7:3 split from InitializeComponent.
                this.CaptureGrid.RowDefinitions[1].Height = new GridLength(0.0, GridUnitType.Star);
                this.btnExpand.Visibility = Visibility.Visible;
                this.btnCollapse.Visibility =Visibility.Collapsed;
            }
            else
            {
                this.grdPreview.Visibility = Visibility.Visible;
                this.CaptureGrid.RowDefinitions[1].Height = new GridLength(3.0, GridUnitType.Star);
                this.btnExpand.Visibility = Visibility.Collapsed;
                this.btnCollapse.Visibility= Visibility.Visible;
            }
            UpdateCursor(false);
        }

        private void btn_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            UpdateCursor(true);
        }

        private void btn_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            UpdateCursor();
        }

        private void UpdateCursor(bool showHand = false)
        {
            // The cursor is set on the whole core window, so it must be reset on pointer exit and
            // after the fold button changes layout, or the hand cursor stays.
            Window.Current.CoreWindow.PointerCursor = showHand ? new Windows.UI.Core.CoreCursor(Windows.UI.Core.CoreCursorType.Hand, 0) : new Windows.UI.Core.CoreCursor(Windows.UI.Core.CoreCursorType.Arrow, 0);
        }
    }
}
