/*
 * A single process-wide SQLite store: the lazy singleton opens one synchronous and one async
 * sqlite-net connection to the same database file in the config folder. Table creation runs on the
 * synchronous connection, while reads, writes and transactions go through the async one.
 */
using SQLite;

namespace ServiceLib.Helper;

/// <summary>
/// The app's SQLite store (sqlite-net) in the data folder.
/// </summary>
public sealed partial class SQLiteHelper
{
    /// <summary>
    /// Lazy creation opens the database file only on the first use of Instance, and only once per
    /// process.
    /// </summary>
    private static readonly Lazy<SQLiteHelper> _instance = new(() => new());
    public static SQLiteHelper Instance => _instance.Value;

    private readonly string _connstr;
    private readonly SQLiteConnection _db;
    private readonly SQLiteAsyncConnection _dbAsync;

    public SQLiteHelper()
    {
        _connstr = Utils.GetConfigPath(Global.ConfigDbFileName);
        // With false as the second argument, sqlite-net stores DateTime values as text, not ticks.
        _db = new SQLiteConnection(_connstr, false);
        _dbAsync = new SQLiteAsyncConnection(_connstr, false);
    }

    public CreateTableResult CreateTable<T>() => _db.CreateTable<T>();

    public async Task<int> ReplaceAsync(object model) => await _dbAsync.InsertOrReplaceAsync(model);

    public async Task<int> ReplaceAllAsync(System.Collections.IEnumerable models)
    {
        var count = 0;
        await _dbAsync.RunInTransactionAsync(db =>
        {
            foreach (var model in models)
            {
                // The count adds up the rows each InsertOrReplace reports. If one throws, the
                // transaction rolls back, the exception propagates, and no count is returned.
                count += db.InsertOrReplace(model);
            }
        });
        return count;
    }

    public async Task<int> UpdateAsync(object model) => await _dbAsync.UpdateAsync(model);

    public async Task<int> UpdateAllAsync(System.Collections.IEnumerable models) => await _dbAsync.UpdateAllAsync(models);

    public async Task<int> DeleteAsync(object model) => await _dbAsync.DeleteAsync(model);

    public async Task<int> DeleteAllAsync<T>() => await _dbAsync.DeleteAllAsync<T>();

    public async Task<int> ExecuteAsync(string sql, params object[] args) => await _dbAsync.ExecuteAsync(sql, args);

    public async Task<List<T>> QueryAsync<T>(string sql, params object[] args) where T : new()
        => await _dbAsync.QueryAsync<T>(sql, args);

    public AsyncTableQuery<T> TableAsync<T>() where T : new() => _dbAsync.Table<T>();

    public async Task RunInTransactionAsync(Action<SQLiteConnection> action) => await _dbAsync.RunInTransactionAsync(action);
}
