/*
 * Gives each test its own SQLite file under a new GUID-named folder in the temp directory, with a
 * connection factory on it; Dispose removes the folder.
 */
using Telraria.Core.Database;

namespace Telraria.Tests;

/// <summary>A database file in a folder of its own, removed with the test.</summary>
public sealed class TempDatabase : IDisposable
{
    public TempDatabase()
    {
        Folder = Path.Combine(Path.GetTempPath(), "telraria-tests", Guid.NewGuid().ToString("N"));
        DatabasePath = Path.Combine(Folder, "sub", "telraria.db");
        Factory = new SqliteConnectionFactory(DatabasePath);
    }

    public string Folder { get; }
    public string DatabasePath { get; }
    public SqliteConnectionFactory Factory { get; }

    public void Dispose()
    {
        // Pooled connections can keep the file open, so the pools are cleared before deleting. An
        // IOException from a file still in use is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
