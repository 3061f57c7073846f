namespace Application.Settings
{
    // The "AppSettings" section of appsettings.json; the host sets Current at start.
    public class AppSettings
    {
        public string SiteUrl { get; set; }
        public string TokenMoodle { get; set; }

        public static AppSettings Current { get; set; } = new AppSettings();
    }
}
