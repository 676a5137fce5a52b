using System.Windows.Forms;

namespace Common.view
{
    /// <summary>
    /// The user's camera credentials, kept in the user settings.
    /// </summary>
    public class UserSettingForm : Form
    {
        public static string getUserName()
        {
            return UserSettings.Default.userName;
        }

        public static string getPassword()
        {
            return UserSettings.Default.password;
        }
    }
}
