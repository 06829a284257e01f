namespace KeyHoleDataModel
{
    /// <summary>The data model version this client understands, 1.4.</summary>
    public static class KeyHoleModel
    {
        /// <summary>
        /// Whether a server's model version (e.g. "1.5") is newer than this client's. A missing or
        /// unreadable version counts as not newer.
        /// </summary>
        public static bool IsServerNewer(string? version)
            => System.Version.TryParse(version, out var v) && v > new System.Version(1, 4);
    }
}
