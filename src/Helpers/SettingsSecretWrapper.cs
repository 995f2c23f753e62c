/*
 * Supplies the configured pin setting, falling back to DefaultPin when the setting is null, empty
 * or whitespace only.
 */
namespace Resto.Front.Api.SplitPayPlugin.Helpers
{
    public static class SettingsSecretWrapper
    {
        internal const string DefaultPin = "<PIN>";

        public static string Pin => WithDefault(Properties.Settings.Default.pin, DefaultPin);

        private static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
