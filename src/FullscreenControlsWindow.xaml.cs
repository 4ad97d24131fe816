/*
 * A bottom-edge control bar for fullscreen playback that turns button clicks and slider drags into
 * callbacks set by its owner. UpdateState pushes player state into the controls, and the _updating
 * flag keeps those programmatic changes from being echoed back as user requests.
 */
using System;
using System.Windows;

namespace MeltaLin
{
    public partial class FullscreenControlsWindow : Window
    {
        /// <summary>
        /// Set only while UpdateState runs. ValueChanged fires synchronously when Value is
        /// assigned, so the slider handlers see the flag and skip.
        /// </summary>
        private bool _updating;

        public Action PlayPauseRequested { get; set; }
        public Action SeekBackRequested { get; set; }
        public Action SeekForwardRequested { get; set; }
        public Action PipRequested { get; set; }
        public Action ExitFullscreenRequested { get; set; }
        public Action<double> VolumeChangedRequested { get; set; }
        public Action<double> SeekPercentRequested { get; set; }

        public FullscreenControlsWindow()
        {
            InitializeComponent();
        }

        public void PositionAtBottom()
        {
            Left = 0;
            Width = SystemParameters.PrimaryScreenWidth;
            // Uses device-independent screen units and needs Height to be set. With a screen
            // height of 1080 and a Height of 120, Top is 960.
            Top = SystemParameters.PrimaryScreenHeight - Height;
        }

        public void UpdateState(
            string title,
            string timeText,
            double progressPercent,
            double volume,
            bool seekEnabled)
        {
            _updating = true;

            try
            {
                TitleText.Text = title;
                TimeText.Text = timeText;
                ProgressSlider.IsEnabled = seekEnabled;
                // Both sliders work on a 0–100 scale, so an input of 130 becomes 100 and -5
                // becomes 0.
                ProgressSlider.Value = Math.Clamp(progressPercent, 0, 100);
                VolumeSlider.Value = Math.Clamp(volume, 0, 100);
            }
            finally
            {
                _updating = false;
            }
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // Any callback left unassigned makes its button do nothing.
            PlayPauseRequested?.Invoke();
        }

        private void SeekBack_Click(object sender, RoutedEventArgs e)
        {
            SeekBackRequested?.Invoke();
        }

        private void SeekForward_Click(object sender, RoutedEventArgs e)
        {
            SeekForwardRequested?.Invoke();
        }

        private void Pip_Click(object sender, RoutedEventArgs e)
        {
            PipRequested?.Invoke();
        }

        private void ExitFullscreen_Click(object sender, RoutedEventArgs e)
        {
            ExitFullscreenRequested?.Invoke();
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updating)
            {
                return;
            }

            VolumeChangedRequested?.Invoke(e.NewValue);
        }

        private void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updating)
            {
                return;
            }

            SeekPercentRequested?.Invoke(e.NewValue);
        }
    }
}
