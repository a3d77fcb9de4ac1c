using System;
using System.Configuration;

namespace NorleRio
{
    public static class AppSetting
    {
        /// <summary>
        /// Stores the user settings, so the values set are there at the next start.
        /// </summary>
        public static void SaveSettings(ApplicationSettingsBase settings)
        {
            settings.Save();
        }
    }
}
