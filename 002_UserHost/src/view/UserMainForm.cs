using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Common.com485;
using Common.model;
using Common.view;
using WebEye;
namespace UserHost.view {
	public partial class UserMainForm : Form {
		Reader m_reader;

		SensorModel m_model;

		Hashtable m_FieldMap = new Hashtable();

		Hashtable m_logicalMap;

		bool isModelChanged = false;
		Hashtable fieldsChanged = new Hashtable();

		FieldsTab m_configTab;

		bool tcpPingAlive = false;
		IPAddress lastIP;
		string comItems;
		ushort m_addr;
		int remotePwdValue = -1;
		VideoRecordings videoWin = null;

		InfoBar m_infoBar;

		public UserMainForm() {
			InitializeComponent();

			m_model = new SensorModel();
			m_model.Changed += modelChanged;

			string[] args = Environment.GetCommandLineArgs();
			bool tabVis = true;
			foreach (string s in args) {
				if (s.StartsWith("-devmode=true")) {
					tabVis = true;
				}
			}
			if (!tabVis) {
				tabControl1.TabPages.RemoveAt(2);
			}
			
			
			videoRecordingTT.SetToolTip(videoRecordingBtn, "Show Video Recordings");
			connectTT.SetToolTip(connectBtn, "Connect to COM and Live Video");
			disconnectTT.SetToolTip(disconnectBtn, "Disconnect from COM port");
			m_FieldMap = UserFields.modbusMap;
			m_logicalMap = UserFields.logicalMap;

			Hashtable nonLogicalFields = new Hashtable();
			foreach (int k in m_FieldMap.Keys) {
				MetaField mField = (MetaField)m_FieldMap[k];
				if (mField[MetaField.modbusFields.LOGICAL_ADDRESS] == null || 
					(int)mField[MetaField.modbusFields.LOGICAL_ADDRESS] == 0) {
					nonLogicalFields[k] = m_FieldMap[k];
				}
			}
			m_configTab = new FieldsTab(m_model);
			m_configTab.Dock = DockStyle.Fill;
			tabConfig.Controls.Add(m_configTab);
			comPoller.Start();

			m_infoBar = new InfoBar(m_model);
			m_infoBar.Dock = DockStyle.Right;
			upperControlPanel.Controls.Add(m_infoBar);
			m_infoBar.setVersion(Application.ProductVersion);
		}

		private void ConnectClick(object sender, EventArgs e) {
			if (comCombo.SelectedItem != null) {
				if (!networkStatusTimer.Enabled) {
					networkStatusTimer.Start();
				}
				lock (this) {
					if (m_reader != null) {
						m_reader.close();
					}
				}
				m_baudRate = 9600;
				connectTrigger = true;
				addressTextBox.Enabled = false;
				initConnection();
			}
		}
		/// <summary>
		/// Opens a new reader on the selected port at the address in the "Addr." box, a remote
		/// support one when that box is ticked, and connects it on its own thread.
		/// </summary>
		void initConnection() {
			ushort addr;
			if (ushort.TryParse(addressTextBox.Text, out addr)) {
				m_addr = addr;
			}
			// The new reader starts at this address, so the tick must not set it again while
			// connect() is still opening the port.
			isReloadModbus = false;
			lock (this) {
				if (remoteControlCB.Checked) {
					remotePwdValue = new Random().Next(1000, 10000);
					remotePasswordLabel.Text = remotePwdValue.ToString();
					m_reader = new WebSocketModbusSlave((string)comCombo.SelectedItem, m_baudRate, m_model,
						m_addr, m_FieldMap, m_logicalMap, remotePwdValue);
				} else {
					remotePasswordLabel.Text = "";
					m_reader = new ModbusReader((string)comCombo.SelectedItem, m_baudRate, m_model,
						m_addr, m_FieldMap, m_logicalMap);
				}
				Thread connectThread = new Thread(m_reader.connect);
				connectThread.IsBackground = true;
				connectThread.Start();
			}
		}
		void UserFormLoad(object sender, EventArgs e) {
			networkStatusTimer.Tick += networkPingTimer_Tick;
		}
		bool connectTrigger = true;
		bool isReloadModbus = false;
		/// <summary>
		/// Runs every 500 ms once Connect is pressed. Assumes m_reader is set, which only happens
		/// after a successful Connect.
		/// </summary>
		void networkPingTimer_Tick(object sender, EventArgs e) {
			// Pinging runs on its own thread so a slow reply does not freeze the UI; the result
			// comes back through tcpPingAlive on a later tick.
			Thread t = new Thread(pingTcp);
			t.Start();

			// An address typed while disconnected is held in isReloadModbus and applied here once
			// the link is up, with the register cache cleared first so values from the old address
			// don't linger.
			if (m_reader.isConnected() && isReloadModbus) {
				isReloadModbus = false;
				m_model.clearRegisters();
				m_reader.setAddress(m_addr);
			}

			if (m_reader.isConnected() && m_reader.isInSync()) {
				portConPanel.BackColor = Color.LawnGreen;
				addressTextBox.Enabled = false;
				m_infoBar.updateInfoBar();
				if (isVideoEnabled()) {
					videoRecordingBtn.Show();
					if (!tabControl1.TabPages.Contains(tabMonitor)) {
						tabControl1.TabPages.Insert(0, tabMonitor);
					}
				} else {
					videoRecordingBtn.Hide();
					if (tabControl1.TabPages.Contains(tabMonitor)) {
						tabControl1.SelectedTab = tabConfig;
						tabControl1.TabPages.Remove(tabMonitor);
					}
				}
			} else {
				portConPanel.BackColor = Color.Red;
				addressTextBox.Enabled = true;
			}
			if (isModelChanged) {
				// Cleared first, so a change that arrives while readModel runs is shown on the
				// next tick.
				isModelChanged = false;
				readModel();
			}

			if (m_model.ip != null && tcpPingAlive) {
				try {
					// Restarts the stream only when the camera IP changes or playback has stopped,
					// and never while the recordings window is open, so the two don't play at
					// once.
					if ((!m_model.ip.Equals(lastIP) ||
						!livePlayer.IsPlaying) &&
						(videoWin == null ||
						!videoWin.Visible)) {
						if (livePlayer.IsPlaying) {
							livePlayer.Stop();
						}
						// User name and password go inside the RTSP URI, so they end up in the
						// player's address string.
						livePlayer.VideoUri = new Uri("rtsp://" +
							UserSettingForm.getUserName() +
							":" + UserSettingForm.getPassword() + "@" +
							m_model.ip.ToString() + ":8554/unicast");
						// Forces RTSP over TCP instead of UDP.
						livePlayer.VideoOptions = "rtsp_transport=tcp";
						livePlayer.Play();

						lastIP = m_model.ip;
					}
					tcpConnPanel.BackColor = Color.LawnGreen;
					// Opening the recordings window stops live playback, so only one stream plays
					// at a time.
					if (videoWin != null && videoWin.Visible &&
						livePlayer.IsPlaying) {
						livePlayer.Stop();
					}
				} catch (Exception exc) {
					Console.WriteLine(exc.Message);
					Console.WriteLine(exc.StackTrace);
					tcpConnPanel.BackColor = Color.Red;
				}
			} else {
				if (livePlayer.IsPlaying)
					livePlayer.Stop();
			}

			if (remoteControlCB.Checked && WebSocketModbusSlave.isConnectedToRemote()) {
				remoteConnectionIndicator.BackColor = Color.LawnGreen;
			} else {
				remoteConnectionIndicator.BackColor = Color.Red;
			}
		}

		bool isVideoEnabled() {
			Hashtable mmdata = m_model.modelMetadata;
			if (mmdata != null && mmdata[UserFields.modelMetadataEnum.HAS_VIDEO] != null) {
				return (bool)mmdata[UserFields.modelMetadataEnum.HAS_VIDEO];
			}
			return false;
		}

		void pingTcp() {
			try {
				if (m_model.ip != null) {
					using (Ping sender = new Ping()) {
						// The all-zero address means the device has no IP yet, so it is reported as
						// down without sending a ping.
						if (m_model.ip.ToString().CompareTo("0.0.0.0") != 0) {
							PingReply reply = sender.Send(m_model.ip);
							if (reply.Status == IPStatus.Success) {
								showTcp(Color.LawnGreen);
								tcpPingAlive = true;
							} else {
								showTcp(Color.Red);
								tcpPingAlive = false;
							}
						} else {
							showTcp(Color.Red);
							tcpPingAlive = false;
						}
					}
				} else {
					showTcp(Color.Red);
					tcpPingAlive = false;
				}
			} catch (Exception) {
				tcpPingAlive = false;
				showTcp(Color.Red);
			}
		}

		/// <summary>
		/// pingTcp runs on its own thread, so the light is set on the UI thread; once the window
		/// is gone there is nothing to set.
		/// </summary>
		void showTcp(Color color) {
			try {
				BeginInvoke((MethodInvoker)delegate { tcpConnPanel.BackColor = color; });
			} catch (InvalidOperationException) {
			}
		}

		void MainFormFormClosing(object sender, FormClosingEventArgs e) {
			if (m_reader != null) { m_reader.close(); }
			if (videoWin != null) {
				videoWin.Close();
				videoWin.Dispose();
			}
		}

		/// <summary>
		/// Can be raised off the UI thread, so this only merges the changed fields and sets a flag;
		/// the timer tick applies them on the UI thread. A later change to the same key overwrites
		/// the earlier one.
		/// </summary>
		void modelChanged(object sender, EventArgs<Hashtable> e) {
			isModelChanged = true;
			lock (this) {
				if (e != null && e.Value != null) {
					foreach (object k in e.Value.Keys) {
						fieldsChanged[k] = e.Value[k];
					}
				}
			}
		}

		bool resetFieldMap = true;
		/// <summary>
		/// The field editors are built once from the reader's map; later ticks only push changed
		/// values into them.
		/// </summary>
		void readModel() {
			if (m_model.isModbus()) {
				lock (this) {
					if (resetFieldMap) {
						Hashtable readerFieldMap = m_reader.getFieldMap();
						// The reader has no field map yet; resetFieldMap and isModelChanged stay true
						// so building is retried on the next tick.
						if (readerFieldMap == null) { isModelChanged = true; return; }
						Hashtable knownFields = new Hashtable();
						foreach (int k in readerFieldMap.Keys) {
							if (UserFields.modbusMap[k] != null) {
								knownFields[k] = readerFieldMap[k];
							}
						}
						// Get everything that is not logical
						Hashtable nonLogicalFields = new Hashtable();
						foreach (int k in knownFields.Keys) {
							MetaField mField = (MetaField)m_FieldMap[k];
							if (mField[MetaField.modbusFields.LOGICAL_ADDRESS] == null ||
								(int)mField[MetaField.modbusFields.LOGICAL_ADDRESS] == 0) {
								nonLogicalFields[k] = m_FieldMap[k];
							}
						}
						m_configTab.createModbusFields(nonLogicalFields);
						resetFieldMap = false;
					}
					// Clearing after the push means each change is shown once; both steps run
					// under the same lock modelChanged uses, so no update is lost in between.
					m_configTab.populateModbusFields(fieldsChanged, true);
					fieldsChanged.Clear();
				}
			}
		}

		/// <summary>
		/// Any earlier recordings window is closed first, so at most one exists.
		/// </summary>
		private void videoButton_Click(object sender, EventArgs e) {
			if (videoWin != null && !videoWin.IsDisposed) {
				videoWin.Hide();
				videoWin.Dispose();
			}
			if (m_model.ip != null) {
				videoWin = new VideoRecordings(m_model.ip.ToString(), 
					UserSettingForm.getUserName(), 
					UserSettingForm.getPassword());
				if (!videoWin.IsDisposed) {
					videoWin.Show();
				}
			}
		}

		int m_baudRate = 9600;

		private void tableLayoutPanel1_CellPaint(object sender, TableLayoutCellPaintEventArgs e) {
			if (e.Row % 2 == 0) {
				e.Graphics.FillRectangle(Brushes.WhiteSmoke, e.CellBounds);
			} else {
				e.Graphics.FillRectangle(Brushes.White, e.CellBounds);
			}
		}

		private void tcpConnPanel_Paint(object sender, PaintEventArgs e) {

		}

		/// <summary>
		/// Partial or out-of-range text such as an empty box or "-" fails to parse and is ignored,
		/// keeping the last good address.
		/// </summary>
		private void addressTextBox_TextChanged(object sender, EventArgs e) {
			try {
				m_addr = ushort.Parse(addressTextBox.Text);
			} catch (Exception) {
				//Just means that the textbox doesn't contain what we want right now
				return;
			}
			isReloadModbus = true;
		}

		private void disconnectBtn_Click(object sender, EventArgs e) {
			lock (this) {
				if (m_reader != null) {
					m_reader.close();
				}
			}
		}

		private void modbusUserFields_CellPaint(object sender, TableLayoutCellPaintEventArgs e) {
			if (e.Row % 2 == 0) {
				e.Graphics.FillRectangle(Brushes.WhiteSmoke, e.CellBounds);
			} else {
				e.Graphics.FillRectangle(Brushes.White, e.CellBounds);
			}
		}

		/// <summary>
		/// Reopens the connection so the new remote-support setting takes effect. Does nothing
		/// before the first Connect.
		/// </summary>
		private void remoteControlCB_CheckedChanged(object sender, EventArgs e) {
			if (m_reader != null) {
				m_reader.close();
				this.initConnection();
			}
		}

		private void comPoller_Tick(object sender, EventArgs e) {
			//Poll to get all the com port options
			string items = String.Join(",", SerialPort.GetPortNames());
			if (!items.Equals(comItems)) {
				object selected = comCombo.SelectedItem;
				comCombo.Items.Clear();
				comCombo.Items.AddRange(SerialPort.GetPortNames());
				// A port that is still there stays selected.
				if (selected != null && comCombo.Items.Contains(selected)) {
					comCombo.SelectedItem = selected;
				}
				// The saved port is restored only on the first fill, so a user's later choice is
				// not overwritten.
				if (comItems == null) {
					string lastCom = Common.UserSettings.Default.lastCom;
					foreach (string s in comCombo.Items) {
						if (lastCom != null && s == lastCom) {
							this.comCombo.SelectedItem = s;
						}
					}
				}
				comItems = items;
			}
		}

        private void comCombo_SelectedIndexChanged(object sender, EventArgs e) {
            // Saving on every selection change also stores the port restored at start-up. The
            // empty selection while the list is refilled is not saved.
            if (comCombo.SelectedItem == null) { return; }
            Common.UserSettings.Default.lastCom = (String) comCombo.SelectedItem;
            Common.UserSettings.Default.Save();
        }
    }
}
