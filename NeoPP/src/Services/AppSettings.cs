namespace NeoPP.Services
{
    public sealed class SessionTab
    {
        public string? Path { get; set; }
        public string? BackupId { get; set; }
        public int Caret { get; set; }
        public double Scroll { get; set; }
        public string? Language { get; set; }
        public bool Active { get; set; }
    }

    public sealed class AppSettings
    {
        /// <summary>
        /// AllowNamedFloatingPointLiterals is needed because WindowLeft and WindowTop default to
        /// NaN, and without it serializing NaN throws. Enums are stored by name.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        };

        private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

        public string Theme { get; set; } = "Neon";
        public bool WordWrap { get; set; } = false;
        public bool ShowWhitespace { get; set; } = false;
        public bool ShowEndOfLine { get; set; } = false;
        public List<string> RecentFiles { get; set; } = new();
        public List<SessionTab> Session { get; set; } = new();
        public bool ShowFunctionList { get; set; } = true;
        public double FontSize { get; set; } = 13.5;
        public int TabSize { get; set; } = 4;
        public bool UseSpaces { get; set; } = true;
        public bool LspEnabled { get; set; } = true;
        public Dictionary<string, string> LanguageServers { get; set; } = new();
        public bool WordCompletion { get; set; } = true;
        public string LastFolder { get; set; } = "";
        public string FindInFilesFilter { get; set; } = "*.*";

        // Fenster
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; } = 1280;
        public double WindowHeight { get; set; } = 800;
        public bool WindowMaximized { get; set; } = false;

        /// <summary>
        /// A missing, unreadable or malformed file, or a JSON null, all give default settings. Load
        /// never throws.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
            }
            catch { }
            return new();
        }

        public void Save()
        {
            try
            {
                // The text goes to a .tmp file and is then moved over the real file, so a failed
                // write leaves the previous file intact. Errors are swallowed.
                File.WriteAllText(FilePath + ".tmp", System.Text.Json.JsonSerializer.Serialize(this, Json));
                File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            }
            catch { }
        }

        /// <summary>
        /// The newest entry goes first, and duplicates are matched ignoring case. With 15 entries,
        /// re-adding the 10th moves it to the top and the count stays at 15.
        /// </summary>
        public void AddRecent(string path)
        {
            RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            RecentFiles.Insert(0, path);
            if (RecentFiles.Count > 15) RecentFiles.RemoveRange(15, RecentFiles.Count - 15);
        }
    }
}
