namespace LanmeLio.Kit {
    /// <summary>Who this program is: its name, its short id and its version, set once at start.</summary>
    internal static class AppInfo {
        /// <summary>The site every link of the program points to.</summary>
        private const string Site = "https://lanmelio.com";

        public static string ProductName { get; private set; }
        /// <summary>
        /// The short id names the program's folder for the error log, so two programs of the kit
        /// never write into one file.
        /// </summary>
        public static string Id { get; private set; }
        public static string Version { get; private set; }

        public static void Init(string productName, string id, string version) {
            ProductName = productName; Id = id; Version = version;
        }

        /// <summary>The site's address of a path such as "/apps/x". The path starts with a slash.</summary>
        public static string SiteUrl(string path) { return Site + path; }
    }
}
