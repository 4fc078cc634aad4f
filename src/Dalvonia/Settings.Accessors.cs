namespace Dalvonia
{
    public sealed partial class Settings
    {
        /// <summary>
        /// A Features table value ("Group:Key"); a missing key gives an empty string.
        /// </summary>
        public object GetValue(string Key)
        {
            return GetValue(Key, SettingsType.FeaturesSetting);
        }

        /// <summary>
        /// Whether the auto-exclude rules apply, as loaded into the configuration.
        /// </summary>
        public bool EnableAutoExclude()
        {
            return _Configurations.EnableAutoExclude;
        }
    }
}
