using System;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;

namespace Vybe
{
    // The app's own settings, one JSON file in the app's folder under the user's local
    // application data.
    internal sealed class Settings
    {
        public static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vybe");

        private static string FilePath => Path.Combine(Dir, "settings.json");

        // Mono's JavaScriptSerializer reads back no nullable struct, so the bounds are stored as a
        // plain rectangle that stays empty while none were saved.
        public Rectangle Window { get; set; }

        [ScriptIgnore]
        public Rectangle? Bounds
        {
            get => Window.IsEmpty ? (Rectangle?)null : Window;
            set => Window = value ?? Rectangle.Empty;
        }

        public bool Maximized { get; set; }
        public string SkippedVersion { get; set; }
        public string SigninVerifier { get; set; }
        public long SigninStarted { get; set; }

        // A missing or unreadable file gives the defaults.
        public static Settings Load()
        {
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
            catch (Exception) { return new Settings(); }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            }
            catch (Exception) { /* read-only profile etc. — the settings just aren't kept */ }
        }

        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "vybe.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
