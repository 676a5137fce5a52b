using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Configuration;
using System.Diagnostics;

namespace Common {
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.1.0.0")]
    public sealed class UserSettings : ApplicationSettingsBase {
        private static UserSettings defaultInstance = (UserSettings)Synchronized(new UserSettings());

        public static UserSettings Default {
            get {
                return defaultInstance;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool IsSyncTime {
            get {
                return (bool)this["IsSyncTime"];
            }
            set {
                this["IsSyncTime"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("-1")]
        public string lastCom {
            get {
                return (string)this["lastCom"];
            }
            set {
                this["lastCom"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string Setting {
            get {
                return (string)this["Setting"];
            }
            set {
                this["Setting"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string userName {
            get {
                return (string)this["userName"];
            }
            set {
                this["userName"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string password {
            get {
                return (string)this["password"];
            }
            set {
                this["password"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string lastArduinoCom {
            get {
                return (string)this["lastArduinoCom"];
            }
            set {
                this["lastArduinoCom"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string lastArduinoEyeCom {
            get {
                return (string)this["lastArduinoEyeCom"];
            }
            set {
                this["lastArduinoEyeCom"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("ws://localhost:8765/")]
        public string remoteServer {
            get {
                return (string)this["remoteServer"];
            }
            set {
                this["remoteServer"] = value;
            }
        }

        /// <summary>
        /// Mono saves a setting that still holds its default as an empty value, which is read back
        /// in place of the default; setting each one first saves its value.
        /// </summary>
        public override void Save() {
            foreach (SettingsProperty property in Properties) {
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }
    }
}
