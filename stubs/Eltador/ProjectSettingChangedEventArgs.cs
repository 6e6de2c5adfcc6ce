// Replacement for the maker's base library (namespace Eltador): ProjectSettingChangedEventArgs, which project setting changed.
namespace Eltador
{
    public class ProjectSettingChangedEventArgs : EventArgs
    {
        public ProjectSettingChangedEventArgs(string settingName)
        {
            SettingName = settingName;
        }

        public string SettingName { get; }
    }
}
