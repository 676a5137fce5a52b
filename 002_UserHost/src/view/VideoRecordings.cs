using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;
using WebEye;
namespace UserHost.view {
	/// <summary>
	/// Lists the camera's recordings and plays the one chosen. When the list can't be had the
	/// error is shown and the window disposes itself, so the caller does not show it.
	/// </summary>
	public class VideoRecordings : Form {
		ListBox recordingList;
		StreamPlayerControl recordingPlayer;
		string m_ip;
		string m_user;
		string m_password;

		public VideoRecordings(string ip, string user, string password) {
			m_ip = ip;
			m_user = user;
			m_password = password;
			Text = "Video Recordings";
			Size = new Size(900, 500);
			recordingList = new ListBox();
			recordingList.Dock = DockStyle.Left;
			recordingList.Width = 200;
			recordingList.SelectedIndexChanged += recordingSelected;
			recordingPlayer = new StreamPlayerControl();
			recordingPlayer.Dock = DockStyle.Fill;
			Controls.Add(recordingPlayer);
			Controls.Add(recordingList);
			FormClosing += recordingsClosing;
			try {
				WebClient client = new WebClient();
				// The header goes out with the first request as HTTP Basic: user:password in
				// UTF-8, then Base64.
				client.Headers[HttpRequestHeader.Authorization] = "Basic " +
					Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
				string names = client.DownloadString("http://" + ip + "/recordings");
				// One recording name per line. CRLF and LF both split, blank lines are dropped,
				// and names are trimmed.
				foreach (string name in names.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
					recordingList.Items.Add(name.Trim());
				}
			} catch (Exception exc) {
				MessageBox.Show(exc.Message, "Failed to get the video recordings", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// The form is disposed inside its own constructor. Calling Show on it afterwards
				// throws ObjectDisposedException, so callers must check IsDisposed.
				Dispose();
			}
		}

		void recordingSelected(object sender, EventArgs e) {
			// SelectedIndexChanged also fires when the selection is cleared.
			if (recordingList.SelectedItem == null) {
				return;
			}
			// The current stream stops before the player gets a new URI.
			recordingPlayer.Stop();
			recordingPlayer.VideoUri = new Uri("rtsp://" + m_user + ":" + m_password + "@" + m_ip +
				":8554/" + recordingList.SelectedItem);
			// RTSP is carried over the TCP connection instead of UDP.
			recordingPlayer.VideoOptions = "rtsp_transport=tcp";
			recordingPlayer.Play();
		}

		void recordingsClosing(object sender, FormClosingEventArgs e) {
			// Stops the stream so that playback does not run past the form's close.
			recordingPlayer.Stop();
		}
	}
}
