using System.Collections;
using System.Windows.Forms;
using Common.model;

namespace Common.view
{
    /// <summary>
    /// Shows the program's version and the connected detector's model and firmware version.
    /// </summary>
    public class InfoBar : UserControl
    {
        private SensorModel m_model;
        private Label versionLabel;
        private Label detectorLabel;

        public InfoBar(SensorModel model)
        {
            m_model = model;
            versionLabel = new Label();
            versionLabel.AutoSize = true;
            versionLabel.Dock = DockStyle.Top;
            detectorLabel = new Label();
            detectorLabel.AutoSize = true;
            detectorLabel.Dock = DockStyle.Top;
            // With Dock Top, the control added last takes the top edge first. The version line
            // therefore shows above the detector line.
            Controls.Add(detectorLabel);
            Controls.Add(versionLabel);
            Width = 260;
        }

        public void setVersion(string version)
        {
            versionLabel.Text = "Version " + version;
        }

        public void updateInfoBar()
        {
            Hashtable metadata = m_model.modelMetadata;
            // Null metadata leaves the previous text. A missing key prints as nothing, since a
            // null in concatenation adds an empty string.
            if (metadata != null)
            {
                detectorLabel.Text = "Detector " + metadata["MODEL_NUM"] + " firmware " + metadata["MODEL_VER"];
            }
        }
    }
}
