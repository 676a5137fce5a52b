// Stand-in for WebEye's FFmpeg RTSP stream player, which NuGet does not serve here. It decodes
// no video: it keeps what it was told to play and shows that address while "playing".
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WebEye
{
    public class StreamPlayerControl : UserControl
    {
        public TimeSpan ConnectionTimeout { get; set; }

        public TimeSpan FrameTimeout { get; set; }

        public string VideoOptions { get; set; }

        public Uri VideoUri { get; set; }

        public bool IsPlaying { get; private set; }

        public StreamPlayerControl()
        {
            BackColor = Color.Black;
            ForeColor = Color.White;
        }

        public void Play()
        {
            IsPlaying = true;
            Invalidate();
        }

        public void Stop()
        {
            IsPlaying = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = IsPlaying ? "Playing " + VideoUri : "Stopped";
            e.Graphics.DrawString(text, Font, Brushes.White, 10, 10);
        }
    }
}
