namespace NeoPP.Services
{
    public static class AppPaths
    {
        /// <summary>
        /// Root is worked out once, on first access, and every later read returns that same folder.
        /// </summary>
        private static readonly Lazy<string> LazyRoot = new(DetermineRoot);

        public static string Root => LazyRoot.Value;

        /// <summary>
        /// This is set only as a side effect of the first read of Root, so it reads false until
        /// Root has been evaluated.
        /// </summary>
        public static bool IsPortable { get; private set; }

        public static string ExeDirectory =>
            Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

        public static string SettingsFile => Path.Combine(Root, "einstellungen.json");

        private static string Ensure(string dir)
        {
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// A writable "Neo++-Daten" folder next to the program wins and makes the install portable.
        /// Otherwise the roaming AppData folder is used, and this happens even if creating it
        /// fails.
        /// </summary>
        private static string DetermineRoot()
        {
            var portable = Path.Combine(AppContext.BaseDirectory, "Neo++-Daten");
            if (CanWrite(portable))
            {
                IsPortable = true;
                return portable;
            }
            var appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Neo++");
            Ensure(appdata);
            return appdata;
        }

        /// <summary>
        /// Writes and deletes a probe file, because a folder can exist and still refuse writes. Any
        /// exception counts as not writable.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                var probe = Path.Combine(dir, ".schreibtest");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }
}
