using System.IO;
using Microsoft.Data.Sqlite;
using welvatia.Models;

namespace welvatia.Services;

public sealed class SavedWorkRepository
{
    private static readonly string DatabasePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "welvatia",
        "works.db");

    private bool _initialized;

    public IReadOnlyList<WritingWorkListItem> GetAll()
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT id, category, title, content, content_xaml, input_text FROM saved_works WHERE user_id = $user ORDER BY updated_at DESC, created_at DESC");
        using var reader = command.ExecuteReader();
        var items = new List<WritingWorkListItem>();
        while (reader.Read())
        {
            items.Add(new WritingWorkListItem
            {
                Id = reader.GetString(0),
                Category = reader.GetString(1),
                Title = reader.GetString(2),
                Content = reader.GetString(3),
                ContentXaml = reader.IsDBNull(4) ? null : reader.GetString(4),
                InputText = reader.IsDBNull(5) ? null : reader.GetString(5)
            });
        }

        return items;
    }

    public bool Delete(string id)
    {
        using var connection = Open();
        using var command = Command(connection, "DELETE FROM saved_works WHERE id = $id AND user_id = $user");
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteNonQuery() > 0;
    }

    public bool Exists(string category, string content) => TryGetIdByContent(category, content) != null;

    public string? TryGetIdByContent(string category, string content)
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT id FROM saved_works WHERE user_id = $user AND category = $category AND content = $content LIMIT 1");
        command.Parameters.AddWithValue("$category", category);
        command.Parameters.AddWithValue("$content", content);
        return command.ExecuteScalar() as string;
    }

    public (string? Content, string? ContentXaml) GetSnapshotById(string id)
    {
        using var connection = Open();
        using var command = Command(connection, "SELECT content, content_xaml FROM saved_works WHERE id = $id AND user_id = $user");
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1))
            : (null, null);
    }

    /// <summary>
    /// Replaces the content in place (the title stays); false when no row changed or the new
    /// content would repeat another work of the same category.
    /// </summary>
    public bool Update(string id, string content, string? contentXaml)
    {
        using var connection = Open();
        using var command = Command(connection,
            "UPDATE saved_works SET content = $content, content_xaml = $xaml, updated_at = $now WHERE id = $id AND user_id = $user");
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$xaml", (object?)contentXaml ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", Now());
        return ExecuteUnique(command);
    }

    public bool Save(string category, string title, string content, string? contentXaml, string? inputText)
    {
        using var connection = Open();
        using var command = Command(connection,
            "INSERT INTO saved_works (id, user_id, category, title, content, content_xaml, input_text, created_at, updated_at) " +
            "VALUES ($id, $user, $category, $title, $content, $xaml, $input, $now, $now)");
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$category", category);
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$xaml", (object?)contentXaml ?? DBNull.Value);
        command.Parameters.AddWithValue("$input", (object?)inputText ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", Now());
        return ExecuteUnique(command);
    }

    private static string Now() => DateTime.UtcNow.ToString("O");

    private static bool ExecuteUnique(SqliteCommand command)
    {
        try
        {
            return command.ExecuteNonQuery() > 0;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // SQLITE_CONSTRAINT: the same category and content is already saved.
            return false;
        }
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$user", UserSession.Load().UserId);
        return command;
    }

    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
        connection.Open();
        if (!_initialized)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS saved_works (id TEXT PRIMARY KEY, user_id INTEGER NOT NULL, category TEXT NOT NULL, " +
                "title TEXT NOT NULL, content TEXT NOT NULL, content_xaml TEXT, input_text TEXT, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);" +
                "CREATE UNIQUE INDEX IF NOT EXISTS ux_saved_works_content ON saved_works (user_id, category, content);";
            command.ExecuteNonQuery();
            _initialized = true;
        }

        return connection;
    }
}
