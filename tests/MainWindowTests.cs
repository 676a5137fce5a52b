using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Common;
using Common.model;
using Common.view;
using UserHost.view;
using WebEye;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's jobs, run through its main window against the stand-ins.
    /// </summary>
    public class MainWindowTests
    {
        static UserMainForm Open()
        {
            UserMainForm form = new UserMainForm();
            form.Show();
            return form;
        }

        static void Connect(UserMainForm form, string address = "1")
        {
            ComboBox combo = Ui.Get<ComboBox>(form, "comCombo");
            Assert.True(Ui.WaitFor(() => combo.Items.Contains(Sensor.Port), 5));
            combo.SelectedItem = Sensor.Port;
            Ui.Get<TextBox>(form, "addressTextBox").Text = address;
            Ui.Get<Button>(form, "connectBtn").PerformClick();
        }

        static bool PortGreen(UserMainForm form)
        {
            return Ui.Get<Panel>(form, "portConPanel").BackColor == Color.LawnGreen;
        }

        static UserMainForm Connected()
        {
            UserMainForm form = Open();
            Connect(form);
            Assert.True(Ui.WaitFor(() => PortGreen(form) && Field(form, UserFields.logicalFieldsEnum.ALARM_DELAY).Text != "", 10));
            Ui.Get<TabControl>(form, "tabControl1").SelectedTab = Ui.Get<TabPage>(form, "tabConfig");
            Ui.Pump(0.5);
            return form;
        }

        static FieldsTab Tab(UserMainForm form)
        {
            return Ui.Get<FieldsTab>(form, "m_configTab");
        }

        static Control Field(UserMainForm form, UserFields.logicalFieldsEnum id)
        {
            Control c = (Control)Ui.Get<Hashtable>(Tab(form), "modbusFieldMap")[(int)id];
            return c ?? new TextBox();
        }

        static bool Bold(UserMainForm form, UserFields.logicalFieldsEnum id)
        {
            return ((Label)Ui.Get<Hashtable>(Tab(form), "modbusLabelMap")[(int)id]).Font.Bold;
        }

        static void Press(UserMainForm form, string button)
        {
            Ui.Get<Button>(Tab(form), button).PerformClick();
            Ui.Pump(1);
        }

        [Fact]
        public void StartShowsTabsFieldsViewAndVersion()
        {
            using (UserMainForm form = Open())
            {
                TabControl tabs = Ui.Get<TabControl>(form, "tabControl1");
                Assert.Equal(new[] { "Monitor", "Configure" }, new[] { tabs.TabPages[0].Text, tabs.TabPages[1].Text });
                Assert.True(Ui.Get<TabPage>(form, "tabConfig").Controls.Contains(Tab(form)));
                InfoBar bar = Ui.Get<InfoBar>(form, "m_infoBar");
                string version = typeof(UserMainForm).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                Assert.Equal("Version " + version, Ui.Get<Label>(bar, "versionLabel").Text);
            }
        }

        [Fact]
        public void SelectedPortIsSavedAndRestoredAtTheNextStart()
        {
            using (new Sensor("DT100.txt"))
            {
                UserSettings.Default.lastCom = "-1";
                UserSettings.Default.Save();
                using (UserMainForm form = Open())
                {
                    ComboBox combo = Ui.Get<ComboBox>(form, "comCombo");
                    Assert.True(Ui.WaitFor(() => combo.Items.Contains(Sensor.Port), 5));
                    Assert.Null(combo.SelectedItem);
                    combo.SelectedItem = Sensor.Port;
                }
                UserSettings.Default.Reload();
                Assert.Equal(Sensor.Port, UserSettings.Default.lastCom);
                using (UserMainForm form = Open())
                {
                    ComboBox combo = Ui.Get<ComboBox>(form, "comCombo");
                    Assert.True(Ui.WaitFor(() => Sensor.Port.Equals(combo.SelectedItem), 5));
                }
            }
        }

        [Fact]
        public void ConnectReadsModelAndFillsOneRowPerField()
        {
            using (new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                Ui.Pump(0.5);
                Assert.Equal("Detector DT200 firmware 12", Ui.Get<Label>(Ui.Get<InfoBar>(form, "m_infoBar"), "detectorLabel").Text);
                Assert.Equal(UserFields.modbusMap.Count, Ui.Get<Hashtable>(Tab(form), "modbusFieldMap").Count);
                Assert.Equal("30", Field(form, UserFields.logicalFieldsEnum.ALARM_DELAY).Text);
                Assert.Equal("1.5", Field(form, UserFields.logicalFieldsEnum.GAIN).Text);
                Assert.StartsWith("DT200.12", Field(form, UserFields.logicalFieldsEnum.MODEL).Text);
                Assert.Equal("127.0.0.1", Field(form, UserFields.logicalFieldsEnum.CAMERA_IP).Text);
                Assert.True(((RadioButton)Field(form, UserFields.logicalFieldsEnum.OUTPUT_MODE).Controls[1]).Checked);
            }
        }

        [Fact]
        public void LostSensorTurnsLightRedAndDisconnectClosesThePort()
        {
            using (Sensor sensor = new Sensor("DT200.txt"))
            {
                using (UserMainForm form = Connected())
                {
                    Ui.Get<Button>(form, "disconnectBtn").PerformClick();
                    Assert.True(Ui.WaitFor(() => !PortGreen(form), 3));
                }
                using (UserMainForm form = Connected())
                {
                    sensor.Stop();
                    Assert.True(Ui.WaitFor(() => !PortGreen(form), 5));
                }
            }
        }

        [Fact]
        public void AddressThatDoesNotAnswerStaysRedAndTheRightOneConnects()
        {
            using (new Sensor("DT100.txt", 5))
            using (UserMainForm form = Open())
            {
                Connect(form, "1");
                Assert.False(Ui.WaitFor(() => PortGreen(form), 3));
                Connect(form, "5");
                Assert.True(Ui.WaitFor(() => PortGreen(form), 5));
            }
        }

        [Fact]
        public void EditedFieldsAreBoldAndSaveWritesThemAndReadsBack()
        {
            using (Sensor sensor = new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                Field(form, UserFields.logicalFieldsEnum.ALARM_DELAY).Text = "45";
                Field(form, UserFields.logicalFieldsEnum.GAIN).Text = "2.5";
                Field(form, UserFields.logicalFieldsEnum.SENSITIVITY).Text = "600";
                Field(form, UserFields.logicalFieldsEnum.ALARM_COUNT_LIMIT).Text = "200000";
                ((RadioButton)Field(form, UserFields.logicalFieldsEnum.OUTPUT_MODE).Controls[2]).Checked = true;
                Assert.True(Bold(form, UserFields.logicalFieldsEnum.ALARM_DELAY) && Bold(form, UserFields.logicalFieldsEnum.GAIN) &&
                    Bold(form, UserFields.logicalFieldsEnum.SENSITIVITY) && Bold(form, UserFields.logicalFieldsEnum.OUTPUT_MODE));
                Press(form, "saveButton");
                Assert.True(Ui.WaitFor(() => sensor.Wrote("wrote 103: [45]") && sensor.Wrote("wrote 104: [0, 16416]") &&
                    sensor.Wrote("wrote 106: [2]") && sensor.Wrote("wrote 107: [600]") && sensor.Wrote("wrote 108: [3392, 3]"), 3));
                Assert.True(Ui.WaitFor(() => !Bold(form, UserFields.logicalFieldsEnum.ALARM_DELAY), 3));
                Assert.Equal((short)45, Ui.Get<SensorModel>(form, "m_model").getModbusParameter((int)UserFields.logicalFieldsEnum.ALARM_DELAY));
            }
        }

        [Fact]
        public void RevertRestoresTheSensorsValuesAndImportedValuesAreSavedOnSave()
        {
            using (Sensor sensor = new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                Field(form, UserFields.logicalFieldsEnum.ALARM_DELAY).Text = "77";
                Press(form, "revertButton");
                Assert.Equal("30", Field(form, UserFields.logicalFieldsEnum.ALARM_DELAY).Text);
                Assert.False(Bold(form, UserFields.logicalFieldsEnum.ALARM_DELAY));

                Hashtable imported = new Hashtable();
                imported[(int)UserFields.logicalFieldsEnum.ALARM_DELAY] = (short)12;
                Tab(form).populateModbusFields(imported, false);
                Assert.True(Bold(form, UserFields.logicalFieldsEnum.ALARM_DELAY));
                Press(form, "saveButton");
                Assert.True(Ui.WaitFor(() => sensor.Wrote("wrote 103: [12]"), 3));
            }
        }

        [Fact]
        public void EntryThatDoesNotParseLeavesTheFieldAsItWas()
        {
            using (Sensor sensor = new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                Field(form, UserFields.logicalFieldsEnum.ALARM_DELAY).Text = "abc";
                Field(form, UserFields.logicalFieldsEnum.GAIN).Text = "2.5";
                Field(form, UserFields.logicalFieldsEnum.GAIN).Text = "x";
                Assert.False(Bold(form, UserFields.logicalFieldsEnum.ALARM_DELAY));
                Press(form, "saveButton");
                Assert.True(Ui.WaitFor(() => sensor.Wrote("wrote 104: [0, 16416]"), 3));
                Assert.DoesNotContain(sensor.Output, line => line.StartsWith("wrote 103"));
            }
        }

        [Fact]
        public void AlarmResetAsksFirstAndUnlockShowsTheProtectedField()
        {
            using (Sensor sensor = new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                Button reset = (Button)Field(form, UserFields.logicalFieldsEnum.RESET_ALARM);
                Func<string> shown = Ui.AnswerMessageBox(DialogResult.No);
                reset.PerformClick();
                Assert.Equal("Alarm Reset", shown());
                Ui.Pump(0.5);
                Assert.DoesNotContain(sensor.Output, line => line.StartsWith("wrote 110"));
                shown = Ui.AnswerMessageBox(DialogResult.Yes);
                reset.PerformClick();
                Assert.True(Ui.WaitFor(() => sensor.Wrote("wrote 110: [1]"), 3));

                Assert.Equal("", Field(form, UserFields.logicalFieldsEnum.CALIBRATION).Text);
                ((Button)Field(form, UserFields.logicalFieldsEnum.UNLOCK)).PerformClick();
                Assert.True(Ui.WaitFor(() => Field(form, UserFields.logicalFieldsEnum.CALIBRATION).Text == "42", 3));
            }
        }

        [Fact]
        public void ClockIsSyncedAtOnceOrWhenTheSetterIsTickedAndSaved()
        {
            using (Sensor sensor = new Sensor("DT200.txt"))
            {
                UserSettings.Default.IsSyncTime = false;
                try
                {
                    using (UserMainForm form = Connected())
                    {
                        Ui.Pump(1);
                        Assert.DoesNotContain(sensor.Output, line => line.StartsWith("wrote 100"));
                        TimeSetter setter = (TimeSetter)Field(form, UserFields.logicalFieldsEnum.CLOCK).Controls[0];
                        Ui.Get<CheckBox>(setter, "setCheckBox").Checked = true;
                        Press(form, "saveButton");
                        Assert.True(Ui.WaitFor(() => sensor.Output.Exists(line => line.StartsWith("wrote 100")), 3));
                    }
                }
                finally
                {
                    UserSettings.Default.IsSyncTime = true;
                }
            }
            using (Sensor sensor = new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                Assert.True(Ui.WaitFor(() => sensor.Output.Exists(line => line.StartsWith("wrote 100")), 3));
                TimeSetter setter = (TimeSetter)Field(form, UserFields.logicalFieldsEnum.CLOCK).Controls[0];
                Assert.True(Ui.WaitFor(() => Math.Abs((setter.getLastTime() - DateTime.Now).TotalSeconds) < 3, 3));
            }
        }

        [Fact]
        public void RemoteSupportServesTheServersRequestsWhileTicked()
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Repo.Path("stubs/RemoteServer/bin/Debug/net10.0/RemoteServer.dll") +
                " http://localhost:8766/ 1:4:0:2 1:6:103:45 1:7:0:0 9:3:0:1");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            Process server = Process.Start(info);
            try
            {
                using (Sensor sensor = new Sensor("DT200.txt"))
                using (UserMainForm form = Connected())
                {
                    server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                    server.BeginOutputReadLine();
                    UserSettings.Default.remoteServer = "ws://localhost:8766/";
                    Assert.True(Ui.WaitFor(() => lines.Count > 0, 10));
                    Ui.Get<CheckBox>(form, "remoteControlCB").Checked = true;
                    Panel light = Ui.Get<Panel>(form, "remoteConnectionIndicator");
                    Assert.True(Ui.WaitFor(() => light.BackColor == Color.LawnGreen && lines.Count >= 6, 15));
                    string password = Ui.Get<Label>(form, "remotePasswordLabel").Text;
                    Assert.Matches("^[0-9]{4}$", password);
                    lock (lines)
                    {
                        Assert.Equal(new[] { "slave connected, password " + password, "1:4:0:2 -> registers 21572 12338",
                            "1:6:103:45 -> written", "1:7:0:0 -> exception code 1", "9:3:0:1 -> exception code 4" }, lines.GetRange(1, 5));
                    }
                    Assert.True(sensor.Wrote("wrote 103: [45]"));

                    Ui.Get<CheckBox>(form, "remoteControlCB").Checked = false;
                    Assert.True(Ui.WaitFor(() => light.BackColor == Color.Red && lines.Contains("slave disconnected"), 5));
                    Assert.True(Ui.WaitFor(() => PortGreen(form), 5));
                }
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void LiveVideoPlaysForTheVideoModelOnly()
        {
            UserSettings.Default.userName = "user";
            UserSettings.Default.password = "password";
            Control.CheckForIllegalCrossThreadCalls = true;
            using (new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                StreamPlayerControl player = Ui.Get<StreamPlayerControl>(form, "livePlayer");
                Assert.True(Ui.WaitFor(() => player.IsPlaying, 5));
                Assert.Equal("rtsp://user:password@127.0.0.1:8554/unicast", player.VideoUri.ToString());
                Assert.True(Ui.Get<TabControl>(form, "tabControl1").TabPages.Contains(Ui.Get<TabPage>(form, "tabMonitor")));
                Assert.True(Ui.Get<Button>(form, "videoRecordingBtn").Visible);
            }
            Control.CheckForIllegalCrossThreadCalls = false;
            using (new Sensor("DT100.txt"))
            using (UserMainForm form = Connected())
            {
                Assert.False(Ui.Get<TabControl>(form, "tabControl1").TabPages.Contains(Ui.Get<TabPage>(form, "tabMonitor")));
                Assert.False(Ui.Get<Button>(form, "videoRecordingBtn").Visible);
                Assert.True(Tab(form).Visible);
            }
        }

        [Fact]
        public void RecordingsWindowListsAndPlaysAndReportsAMissingCamera()
        {
            UserSettings.Default.userName = "user";
            UserSettings.Default.password = "password";
            using (new Sensor("DT200.txt"))
            using (UserMainForm form = Connected())
            {
                StreamPlayerControl live = Ui.Get<StreamPlayerControl>(form, "livePlayer");
                Assert.True(Ui.WaitFor(() => live.IsPlaying, 5));
                Func<string> shown = Ui.AnswerMessageBox(DialogResult.OK);
                Ui.Get<Button>(form, "videoRecordingBtn").PerformClick();
                Assert.Equal("Failed to get the video recordings", shown());
                Assert.True(Ui.Get<VideoRecordings>(form, "videoWin").IsDisposed);

                using (Process camera = Sensor.Camera())
                {
                    Ui.Get<Button>(form, "videoRecordingBtn").PerformClick();
                    VideoRecordings window = Ui.Get<VideoRecordings>(form, "videoWin");
                    ListBox list = Ui.Get<ListBox>(window, "recordingList");
                    Assert.Equal(3, list.Items.Count);
                    list.SelectedIndex = 1;
                    StreamPlayerControl player = Ui.Get<StreamPlayerControl>(window, "recordingPlayer");
                    Assert.Equal("rtsp://user:password@127.0.0.1:8554/alarm-2026-12-09-1412.mp4", player.VideoUri.ToString());
                    Assert.True(player.IsPlaying);
                    Assert.True(Ui.WaitFor(() => !live.IsPlaying, 3));
                    window.Close();
                    Assert.False(player.IsPlaying);
                    Assert.True(Ui.WaitFor(() => live.IsPlaying, 3));
                    camera.Kill();
                }
            }
        }
    }
}
