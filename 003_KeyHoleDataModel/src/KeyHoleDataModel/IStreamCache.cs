using KeyHoleDataModel;

namespace KeyHoleDataModel
{
    /// <summary>
    /// A cache for stream tables, kept per server, user and stream.
    /// </summary>
    public interface IStreamCache
    {
        /// <summary>
        /// Entries are keyed by server, user and stream; Clear takes no stream, so it covers one
        /// server and user.
        /// </summary>
        CachedTable Load(string server, string user, string streamRef);
        void Save(string server, string user, string streamRef, CachedTable table);
        void Clear(string server, string user);
    }
}
