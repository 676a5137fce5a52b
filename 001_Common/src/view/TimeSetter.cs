using System;
using System.Drawing;
using System.Windows.Forms;
using Common.com485;

namespace Common.view
{
    /// <summary>
    /// Shows the detector's clock and, when ticked, sets it to the PC's time. The clock is six
    /// bytes: year - 2000, month, day, hour, minute, second.
    /// </summary>
    public class TimeSetter : UserControl, ByteArrayRetreive
    {
        private Label timeLabel;
        private CheckBox setCheckBox;
        private DateTime lastTime;

        public event EventHandler CheckedChanged;

        public TimeSetter()
        {
            timeLabel = new Label();
            timeLabel.AutoSize = true;
            timeLabel.Location = new Point(0, 5);
            setCheckBox = new CheckBox();
            setCheckBox.Text = "Set to PC time";
            setCheckBox.AutoSize = true;
            setCheckBox.Location = new Point(150, 2);
            setCheckBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                if (CheckedChanged != null) CheckedChanged(this, e);
            };
            Controls.Add(timeLabel);
            Controls.Add(setCheckBox);
            Size = new Size(280, 24);
        }

        public bool isChecked()
        {
            return setCheckBox.Checked;
        }

        public void setActive(bool active)
        {
            setCheckBox.Enabled = active;
        }

        /// <summary>
        /// Decodes the detector's clock bytes and remembers the time. Bytes that are no date throw.
        /// </summary>
        public string getDisplay(byte[] bytes)
        {
            lastTime = new DateTime(2000 + bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5]);
            return lastTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public DateTime getLastTime()
        {
            return lastTime;
        }

        public void setCurrentTime(string text)
        {
            timeLabel.Text = text;
        }

        /// <summary>
        /// The PC's time now, in the detector's clock layout.
        /// </summary>
        public byte[] getByteArray()
        {
            DateTime now = DateTime.Now;
            return new byte[] { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day,
                (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
        }
    }
}
