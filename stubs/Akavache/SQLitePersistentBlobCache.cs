// Stand-in for Akavache.Sqlite3 (not served here): the app names this type only in typeof(), in
// its linker-preserve class (Attributes.cs), so it exists but is never created.
namespace Akavache.Sqlite3
{
    public sealed class SQLitePersistentBlobCache
    {
        SQLitePersistentBlobCache() { }
    }
}
