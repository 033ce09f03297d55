/*
 * Records a short video with a camera view, previews it, and returns the file path to whoever
 * opened the page. A tap on the record control starts the 15-step countdown in Ticking and calls
 * Shutter; a second tap or the countdown's end calls Shutter again. MediaCaptured copies the
 * recording into the cache directory and enables the preview and save controls. _token marks a
 * recording in progress, and _newFile holds the video that is previewed and reported through
 * CameraCompleted. SetVideo can load an existing path instead, opening the preview straight away.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using XFCurvedCornersLabelControl;
using LORRERA.Services;
using Xamarin.CommunityToolkit.Core;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements.CameraRecord
{
    //Referencia para o MediaElement
    // => https://developer.xamarin.com/guides/xamarin-forms/advanced/custom-renderer/video/
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : ContentPage
    {
        /// <summary>
        /// Raised by the save tap, after the modal page is popped, with the current video path.
        /// </summary>
        public event EventHandler<string> CameraCompleted;

        bool isSelfie;
        string _newFile;
        CancellationTokenSource _token;

        public CameraPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // Shows the raw slider value until ZoomSlider_ValueChanged replaces it with a rounded
            // one.
            zoomLabel.Text = $"Zoom: {zoomSlider.Value}";
            isSelfie = false;
        }

        public void SetVideo(string VideoPath)
        {
            // Runs on the main thread, so callers on other threads can set the video.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _newFile = VideoPath;
                // A null or empty path leaves the page unchanged.
                if (!string.IsNullOrEmpty(_newFile))
                {
                    btnVer.FormattedText = "Visualizar";
                    btnVer.TextColor = Color.White;
                    btnVer.IsEnabled = true;

                    // Recording stays disabled while a supplied video is shown; closing the
                    // preview in VisualizarVideo enables it again.
                    doCameraThings.TextColor = Color.Gray;
                    doCameraThings.IsEnabled = false;

                    // The button now reads "Visualizar", so VisualizarVideo opens the preview
                    // rather than closing it.
                    VisualizarVideo();
                }
            });
        }

        /// <summary>
        /// Milliseconds between countdown steps.
        /// </summary>
        const int INTERVAL_LIMIT = 1000;
        int tick;

        /// <summary>
        /// Counts down from 15 and stops recording when it passes zero. The label shows 15, 14 … 0
        /// a second apart, so Shutter is first called about 17 s after the start. The loop keeps
        /// running until the countdown passes zero, MediaCaptured or a second tap cancels the token.
        /// </summary>
        async Task Ticking()
        {
            // Works on a local copy, so a new source created by a later tap never changes which
            // recording this loop watches.
            var token = _token;
            tick = 15;
            Counter.Text = tick.ToString();

            await Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(INTERVAL_LIMIT);

                    // Skips posting an update when the wait ended after a cancel.
                    if (token.IsCancellationRequested)
                        continue;

                    MainThread.BeginInvokeOnMainThread(() =>
                    {

                        if (tick < 0)
                        {
                            // Checked again on the main thread because a tap or MediaCaptured may
                            // cancel between posting and running. Shutter toggles recording, so a
                            // second call here would start a new recording.
                            if (token.IsCancellationRequested)
                                return;
                            // Cancelled before Shutter so the loop ends and the next record tap
                            // sees an idle state.
                            token.Cancel();
                            cameraView.Shutter();
                            Counter.IsVisible = false;
                        }
                        else
                        {
                            Counter.IsVisible = true;
                            Counter.Text = tick.ToString();
                            --tick;
                        }
                    });
                }
            }, token.Token);
            // A null or cancelled token is how TapGestureRecognizer_Gravar tells that no recording is running.
            if (_token == token)
                _token = null;
        }

        void ZoomSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            cameraView.Zoom = (float)zoomSlider.Value;
            zoomLabel.Text = $"Zoom: {Math.Round(zoomSlider.Value)}";
        }

        void FrontCameraSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            isSelfie = e.Value;
            cameraView.CameraOptions = e.Value ? CameraOptions.Front : CameraOptions.Back;
        }

        void CameraView_OnAvailable(object sender, bool e)
        {
            if (e)
            {
                // Starts the slider at the camera's current zoom.
                zoomSlider.Value = cameraView.Zoom;
                var max = cameraView.MaxZoom;
                // The maximum becomes MaxZoom only if it lies above both the minimum and the
                // current value. Otherwise it is minimum + 1, so if MaxZoom equals the minimum,
                // the range stays one wide.
                if (max > zoomSlider.Minimum && max > zoomSlider.Value)
                    zoomSlider.Maximum = max;
                else
                    zoomSlider.Maximum = zoomSlider.Minimum + 1;
            }

            // Recording and zoom stay usable only while the camera reports it is available.
            doCameraThings.IsEnabled = zoomSlider.IsEnabled = e;
        }

        async void CameraView_MediaCaptured(object sender, MediaCapturedEventArgs e)
        {
            switch (cameraView.CaptureMode)
            {
                case CameraCaptureMode.Video:
                    Indicator.IsVisible = true;
                    doCameraThings.IsEnabled = false;
                    doCameraThings.FormattedText = "Criando vídeo...";
                    // Stops the countdown when recording ends from a tap; if the countdown ended
                    // it, the token is already cancelled.
                    _token?.Cancel();
                    Counter.IsVisible = false;

                    var srcVideo = e.Video;

                    var nameFile = Path.GetFileName(srcVideo.File);

                    // Keeps the original file name, and this path is what preview and save use.
                    _newFile = Path.Combine(FileSystem.CacheDirectory, nameFile);

                    await DependencyService.Get<IFileService>().CopyFile(srcVideo.File, _newFile, isSelfie);

                    // Viewing and saving open only after the copy has finished.
                    btnVer.TextColor = Color.White;
                    btnVer.IsEnabled = true;

                    btnSalvar.TextColor = Color.White;
                    btnSalvar.IsEnabled = true;

                    Indicator.IsVisible = false;
                    doCameraThings.IsEnabled = true;
                    doCameraThings.FormattedText = "Gravar vídeo";

                    break;

                default:
                    break;

            }

        }

        void TapGestureRecognizer_Gravar(object sender, EventArgs e)
        {
            previewVideo.IsVisible = false;
            cameraView.IsVisible = true;

            btnVer.TextColor = Color.Gray;
            btnVer.IsEnabled = false;

            btnSalvar.TextColor = Color.Gray;
            btnSalvar.IsEnabled = false;

            // This text is set on both starting and stopping; MediaCaptured restores "Gravar
            // vídeo".
            doCameraThings.FormattedText = "Parar";
            previewVideo.Source = null;

            // No token or a cancelled one means idle, so start the countdown; otherwise this tap
            // stops early. In both cases Shutter toggles the recording.
            if (_token == null || _token.IsCancellationRequested)
            {
                _token = new CancellationTokenSource();
                // Not awaited, so the countdown runs alongside the page while this handler
                // returns.
                Ticking();
            }
            else
            {
                _token.Cancel();
                Counter.IsVisible = false;
            }

            try
            {
                cameraView.Shutter();
            }
            catch (Exception)
            { }
        }

        void TapGestureRecognizer_Visualizar(object sender, EventArgs e)
        {
            VisualizarVideo();
        }

        void VisualizarVideo()
        {
            try
            {
                // The button's text holds the state: any text other than "Fechar visualização"
                // opens the preview, and that text closes it.
                if (btnVer.FormattedText.ToString() != "Fechar visualização")
                {
                    cameraView.IsVisible = false;
                    previewVideo.IsVisible = true;
                    btnVer.FormattedText = "Fechar visualização";

                    FileMediaSource mediaSource = new FileMediaSource();
                    mediaSource.File = _newFile;
                    previewVideo.Source = mediaSource;
                }
                else
                {
                    cameraView.IsVisible = true;
                    previewVideo.IsVisible = false;

                    // Closing the preview undoes the record lock that SetVideo applies.
                    doCameraThings.TextColor = Color.White;
                    doCameraThings.IsEnabled = true;
                    btnVer.FormattedText = "Visualizar";
                }
            }
            catch (Exception)
            {
            }
        }

        async void TapGestureRecognizer_Sair(object sender, EventArgs e)
        {
            // Leaves without raising CameraCompleted.
            await Navigation.PopModalAsync();
        }

        async void TapGestureRecognizer_Salvar(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
            CameraCompleted?.Invoke(this, _newFile);
        }
    }
}
