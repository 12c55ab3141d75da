/*
 * Implements the search engine's PostgreSQL backend. It loads schema scripts from embedded
 * resources, points the base class's commands at `search_engine` functions and sets Npgsql
 * parameter types. Search results are read from two refcursors inside one transaction. With the
 * document queue on, a queued put can start a background processing loop, and the first regular
 * connection starts a LISTEN connection. With the queue off, the engine also feeds the query
 * cache: every write to an index passes through a gate shared per host, port, database and index,
 * and bumps a revision. Document snapshots come from one export query. A batched backfill adds
 * number-search lexemes to text tokens.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.DbProvider;
using Npgsql;
using NpgsqlTypes;
using System.Collections.Generic;
using System.Linq;
using System;
using Cyriren.SearchEngine.Queries;

using System.Collections.Concurrent;
using System.Threading;

namespace Cyriren.SearchEngine.PostgreSql;

public class PostgreSqlSearchEngine : DbSearchEngine, IQueryCacheAdapter, IQueryCacheMutationSource, IQueryCacheSource, IDisposable
{
    /// <summary>
    /// Static, so every engine instance in the process passes the same value as `processid` to the
    /// queue-processing function.
    /// </summary>
    private static readonly Guid _processId = Guid.NewGuid();
    /// <summary>
    /// Static, so at most one queue-processing loop runs per process, whichever instance triggered
    /// it.
    /// </summary>
    private static readonly ProcessingState _processingState = new ProcessingState();
    /// <summary>
    /// Keyed by "host:port/database/index" with the index lowercased, so instances that point at
    /// the same database and index share one gate and one revision counter.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheWrites> CacheWriteDomains = new();
    private readonly ConditionsBuilder _conditionsBuilder = new();
    /// <summary>
    /// Not readonly: `OpenConnection` replaces it with a fresh `Lazy` when the build returned null,
    /// so a later call tries to build the data source again.
    /// </summary>
    private Lazy<NpgsqlDataSource> _dataSource;
    private readonly INotificationsListener _notificationsListener;
    /// <summary>
    /// Null until `BindQueryCache` is called; while null, `QueryCacheRevision` reports 0.
    /// </summary>
    private CacheWrites _cacheWrites;
    /// <summary>
    /// Memoized result of `CacheDomain`, computed from the connection string on first use.
    /// </summary>
    private string _cacheDomain;

    private const string CacheExportSql = @"select d.""Uid"", case when d.""Uid"" = '00000000-0000-0000-0000-000000000000' then 0 else d.""Id"" end,
    d.""LastUpdateTime"",
    array(select h.""Uid"" from search_engine.""DocumentHolders"" dh
          join search_engine.""Holders"" h on h.""Id"" = dh.""HolderId"" where dh.""DocumentId"" = d.""Id"" order by h.""Uid""),
    coalesce((select jsonb_agg(tk order by tk.""TokenName"", tk.""Id"") from (
        select t.""Id"", t.""ValueId"", td.""Name"" as ""TokenName"", t.""StringValue"", t.""IntegerValue"" as ""NumberValue"",
            t.""MoneyValue""::numeric as ""DecimalValue"", t.""DateTimeValue"", t.""GuidValue"",
            case when t.""TextValue"" is not null then '' else null end as ""TextValue"",
            array(select te.""StringValue"" from search_engine.""Terms"" te where te.""TokenId"" = t.""Id"" order by te.""StringValue"") as ""Terms"",
            array(select h.""Uid"" from search_engine.""DocumentTokens"" dt
                  left join search_engine.""Holders"" h on h.""Id"" = dt.""HolderId""
                  where dt.""DocumentId"" = d.""Id"" and dt.""TokenId"" = t.""Id"") as ""Bindings""
        from search_engine.""Tokens"" t
        join search_engine.""TokenDefinitions"" td on td.""Id"" = t.""TokenDefinitionId"" and td.""IndexId"" = d.""IndexId""
        where td.""Name"" = any(@names)
          and exists (select 1 from search_engine.""DocumentTokens"" dt where dt.""DocumentId"" = d.""Id"" and dt.""TokenId"" = t.""Id"")
    ) tk), '[]'::jsonb)::text
from search_engine.""Documents"" d
join search_engine.""Indexes"" i on i.""Id"" = d.""IndexId""
where i.""Name"" = @index and d.""Uid"" = any(@ids)
order by d.""Id""";

    public PostgreSqlSearchEngine(PostgreSqlSearchEngineProviderOptions options)
        : base(options)
    {
        // Snapshot export is only allowed when `DisableQueue` is set
        // (`SupportsQueryCacheSnapshots`). A configuration with cached queries and the queue still
        // on is therefore rejected when the engine is built, not on first cache use.
        if (((ISearchEngineOptions)options).CachedQueries.Count > 0 && !Options.DisableQueue)
            throw new ArgumentException("Query cache and the document queue are mutually exclusive. Call DisableDocumentsQueue().", nameof(options));
        // The no-op listener lets `OpenConnection` call `Start` the same way whichever mode is
        // set.
        if (Options.DisableQueue)
            _notificationsListener = new DisabledNotificationsListener();
        else
            _notificationsListener = new NotificationsListener(this.ConnectionString);
        // The data source is built on the first regular connection, not in the constructor.
        _dataSource = new Lazy<NpgsqlDataSource>(BuildDataSource);
    }

    /// <summary>
    /// Selects the script names below. An upgrade to version 18 loads
    /// "pgsql_schema_patch.17_18.sql".
    /// </summary>
    protected override int CurrentSchemaVersion => 18;
    protected override Task<IReadOnlyList<string>> LoadCreateSchemaScripts(CancellationToken cancellation)
    {
        return LoadScriptsFromEmbeddedResources($"pgsql_schema.{CurrentSchemaVersion}.sql");
    }

    protected override Task<IReadOnlyList<string>> LoadDestroyEngineScripts(CancellationToken cancellation)
    {
        return LoadScriptsFromEmbeddedResources($"pgsql_drop_schema.{CurrentSchemaVersion}.sql");
    }

    protected override Task<IReadOnlyList<string>> LoadUpgradeSchemaScripts(int targetVersion, CancellationToken cancellation)
    {
        return LoadScriptsFromEmbeddedResources($"pgsql_schema_patch.{targetVersion - 1}_{targetVersion}.sql");
    }

    protected override async Task<DbConnection> OpenConnection(bool forSchemaUpdate, CancellationToken cancellation)
    {
        // Schema updates use a non-pooled connection. It closes for real on dispose and never
        // draws from the data source's pool.
        if (forSchemaUpdate)
        {
            var connectionString = new NpgsqlConnectionStringBuilder(ConnectionString) { Pooling = false };
            var connection = new NpgsqlConnection(connectionString.ConnectionString);
            await connection.OpenAsync(cancellation);
            return connection;
        }
        else
        {
            var dataSource = _dataSource.Value;
            // Called on every regular open; after the first successful start it returns at once.
            await _notificationsListener.Start();
            NpgsqlConnection connection = null;
            if (dataSource != null)
            {
                connection = await dataSource.OpenConnectionAsync(cancellation);
            }
            // Reached only when `BuildDataSource` returned null. It opens a plain pooled
            // connection and resets the `Lazy` so the next open tries the data source again.
            if (connection == null)
            {
                var pooledConnectionString = new NpgsqlConnectionStringBuilder(ConnectionString);
                pooledConnectionString.Pooling = true;
                connection = new NpgsqlConnection(pooledConnectionString.ConnectionString);
                await connection.OpenAsync(cancellation);
                if (dataSource == null)
                    _dataSource = new Lazy<NpgsqlDataSource>(BuildDataSource);
            }
            return connection;
        }
    }

    protected override void SetupBoolParameterType(DbParameter parameter, bool? value)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        // The type is set explicitly so a null `bool?` still goes out as a boolean parameter.
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Boolean;
        npgsqlParameter.Value = value;
    }

    protected override void SetupDateTimeParameterType(DbParameter parameter)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
    }

    protected override DateTime? GetDateTimeParameterValue(DbParameter parameter)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        // Yields null when the parameter's value is not a `DateTime`.
        return npgsqlParameter.NpgsqlValue as DateTime?;
    }

    protected override void SetupGuidParameterType(DbParameter parameter)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Uuid;
    }

    protected override void SetupJsonParameterType(DbParameter parameter)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Jsonb;
    }

    /// <summary>
    /// Table-valued parameters travel as JSONB: the rows are serialized by `DataTableToJson`.
    /// </summary>
    protected override DbParameter AddTableParameter(DbCommand command, string parameterName, TableParameterType tableType, DataTable parameterValue)
    {
        var sqlParameter = (NpgsqlParameter)command.CreateParameter();
        sqlParameter.ParameterName = GuardParameterName(parameterName);
        SetupTableParameterType(sqlParameter, tableType);
        sqlParameter.Value = DataTableToJson(parameterValue);
        command.Parameters.Add(sqlParameter);
        return sqlParameter;
    }

    protected override void SetupUIDsParameter(DbParameter parameter, Guid[] guids)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        // The whole Guid array is sent as one uuid[] parameter.
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Uuid | NpgsqlDbType.Array;
        npgsqlParameter.Value = guids;
    }

    protected override void SetupConditionsParameter(DbParameter parameter, Query query)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        // The type is named, not given as an enum. Npgsql resolves it through the composite
        // mapping that `BuildDataSource` registers for `ConditionRecord`.
        npgsqlParameter.DataTypeName = "search_engine.conditions[]";
        var conditions = _conditionsBuilder.BuildConditions(query).ToArray();
        npgsqlParameter.Value = conditions;
    }

    protected override void SetupNamesParameter(DbParameter parameter, string[] names)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Varchar | NpgsqlDbType.Array;
        // `Size` 128 applies to the varchar elements of the array.
        npgsqlParameter.Size = 128;
        npgsqlParameter.Value = names;
    }

    protected override void SetupTableParameterType(DbParameter parameter, TableParameterType tableType)
    {
        var npgsqlParameter = (NpgsqlParameter)parameter;
        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Jsonb;
    }

    protected override void SetupLoadSchemaVersionCommand(DbCommand command)
    {
        command.CommandText = "select search_engine.\"GetSchemaVersion\"()";
    }

    protected override void SetupDropIndexCommand(DbCommand command)
    {
        // Points the command at the function by name. Parameter names from the base class are
        // lowercased before the call; the other function-based setups below do the same.
        command.CommandText = "search_engine.\"RemoveIndex\"";
        foreach (DbParameter parameter in command.Parameters)
        {
            parameter.ParameterName = parameter.ParameterName.ToLower();
        }
    }

    protected override void SetupGetIndexStateCommand(DbCommand command)
    {
        command.CommandType = CommandType.Text;
        // Two statements, two result sets: index info first, then its tokens. `ShowTokens`
        // controls the second.
        command.CommandText = @"
                select * from search_engine.""GetIndexInfo""(IndexName => @IndexName);
                select * from search_engine.""GetIndexInfo.Tokens""(IndexName => @IndexName, ShowTokens => @ShowTokens);";
    }

    protected override void SetupPutDocumentImmediateCommand(DbCommand command)
    {
        command.CommandText = "search_engine.\"PutDocument2\"";
        foreach (DbParameter parameter in command.Parameters)
        {
            parameter.ParameterName = parameter.ParameterName.ToLower();
        }
    }

    protected override void SetupPatchDocumentImmediateCommand(DbCommand command)
    {
        // Patches call the same function as full puts.
        command.CommandText = "search_engine.\"PutDocument2\"";
        foreach (DbParameter parameter in command.Parameters)
        {
            parameter.ParameterName = parameter.ParameterName.ToLower();
        }
    }

    protected override void SetupPutDocumentToQueueCommand(DbCommand command)
    {
        // An InputOutput flag that starts false. After the call, `OnPutDocumentToQueueCompleted`
        // reads it back to decide whether to start processing.
        AddBoolParameter(command, "IsProcessingInProgress", false).Direction = ParameterDirection.InputOutput;
        command.CommandText = "search_engine.\"PutDocument.CreateMessage\"";
        foreach (DbParameter parameter in command.Parameters)
        {
            parameter.ParameterName = parameter.ParameterName.ToLower();
        }
    }

    protected override void SetupSearchDocumentsCommand(DbCommand command)
    {
        // The function returns the names of two refcursors through these outputs;
        // `ExecuteSearchDocumentsCommand` fetches them. They are added before the lowercasing
        // loop, so their names stay as written.
        command.Parameters.Add(new NpgsqlParameter("cursor_documents", NpgsqlDbType.Refcursor) { Direction = ParameterDirection.Output });
        command.Parameters.Add(new NpgsqlParameter("cursor_tokens", NpgsqlDbType.Refcursor) { Direction = ParameterDirection.Output });
        command.CommandText = "search_engine.\"SearchDocuments2\"";
        foreach (DbParameter parameter in command.Parameters)
        {
            parameter.ParameterName = parameter.ParameterName.ToLower();
        }
    }

    /// <summary>
    /// Refcursors live only inside the transaction that opened them. So this runs the function and
    /// both FETCH ALL statements in one transaction. Documents are read first to fill the lookup by
    /// Uid. Each token row must then name a document from the first cursor, or the dictionary
    /// lookup throws.
    /// </summary>
    protected override async Task<List<SearchDocumentResult>> ExecuteSearchDocumentsCommand(DbCommand command, CancellationToken cancellation)
    {
        var docs = new List<SearchDocumentResult>();
        var dictionary = new Dictionary<Guid, SearchDocumentResult>();

        var connection = (NpgsqlConnection)command.Connection;
        var parameters = ((NpgsqlCommand)command).Parameters;
        var documentsCursor = parameters.First(x => x.ParameterName == "cursor_documents");
        var tokensCursor = parameters.First(x => x.ParameterName == "cursor_tokens");
        var tx = await connection.BeginTransactionAsync(cancellation);
        try
        {
            command.Transaction = tx;
            await command.ExecuteNonQueryAsync(cancellation);
            // The output value is the cursor name. It is quoted as an identifier in the FETCH.
            var fetchCommand = new NpgsqlCommand($"FETCH ALL IN \"{documentsCursor.Value}\";", connection, tx);
            using (fetchCommand)
            {
                using var reader = fetchCommand.ExecuteReader(CommandBehavior.Default);
                while (await reader.ReadAsync(cancellation))
                {
                    var doc = new SearchDocumentResult
                    {
                        DocumentId = reader.GetGuid(0),
                        LastUpdateTime = reader.GetDateTime(1)
                    };
                    docs.Add(doc);
                    dictionary[doc.DocumentId] = doc;
                }
            }
            fetchCommand = new NpgsqlCommand($"FETCH ALL IN \"{tokensCursor.Value}\";", connection, tx);
            using (fetchCommand)
            {
                using var reader = fetchCommand.ExecuteReader(CommandBehavior.Default);
                while (await reader.ReadAsync(cancellation))
                {
                    if (reader.IsClosed) break;
                    var docId = reader.GetGuid(0);
                    var doc = dictionary[docId];
                    // Created on the first token, so a document with no token rows keeps `Tokens`
                    // null.
                    doc.Tokens ??= new List<TokenResult>();
                    doc.Tokens.Add(new TokenResult
                    {
                        TokenId = reader.GetInt32(1),
                        ValueId = reader.GetInt64(2),
                        TokenName = reader.GetString(3),
                        StringValue = reader.IsDBNull(4) ? null : reader.GetString(4),
                        IntegerValue = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                        MoneyValue = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                        DateTimeValue = reader.IsDBNull(7) ? null : reader.GetDateTime(7),
                        GuidValue = reader.IsDBNull(8) ? null : reader.GetGuid(8),
                        Statistics = 0
                    });
                }
            }
            // Committing closes both cursors. If this point is not reached, disposing the
            // transaction in `finally` rolls it back.
            await tx.CommitAsync(cancellation);
            return docs;
        }
        finally
        {
            tx?.Dispose();
        }
    }

    protected override void SetupLoadDocumentsCommand(DbCommand command)
    {
        command.CommandType = CommandType.Text;
        // Named-argument notation (`=>`) binds each value to a function argument by name, not by
        // position.
        command.CommandText = "select * from search_engine.\"LoadDocuments2\"(IndexName => @IndexName, HoldersList => @HoldersList, DocumentsIds => @DocumentsIds, TokenNames => @TokenNames, ProfileUid => @ProfileUid, FullMode => @FullMode)";
    }

    protected override void SetupSearchTokensByNamesCommand(DbCommand command)
    {
        command.CommandType = CommandType.Text;
        command.CommandText = "select * from search_engine.\"SearchTokensByTypes2\"(IndexName => @IndexName, HoldersList => @HoldersList, Conditions => @Conditions, TokenNamesWithSortRule => @TokenNamesWithSortRule, Start => @Start, Count => @Count, ProfileUid => @ProfileUid)";
    }

    protected override void SetupSearchTokensByTermCommand(DbCommand command)
    {
        command.CommandType = CommandType.Text;
        command.CommandText = "select * from search_engine.\"SearchTokensByTerm2\"(IndexName => @IndexName, SearchText => @SearchText, SearchTerms => @SearchTerms, HoldersList => @HoldersList, Conditions => @Conditions, TokenNamesWithSortRule => @TokenNamesWithSortRule, Count => @Count, ProfileUid => @ProfileUid)";
    }

    protected override void SetupCountDocumentsCommand(DbCommand command)
    {
        command.CommandType = CommandType.Text;
        command.CommandText = "select search_engine.\"CountDocuments2\"(IndexName => @IndexName, HoldersList => @HoldersList, Conditions => @Conditions, ProfileUid => @ProfileUid)";
    }

    private async Task<IReadOnlyList<string>> LoadScriptsFromEmbeddedResources(string scriptName)
    {
        // For example, "pgsql_schema.18.sql" resolves to the resource
        // "Cyriren.SearchEngine.PostgreSql.Scripts.pgsql_schema.18.sql".
        string resourceName = typeof(PostgreSqlSearchEngine).Namespace + ".Scripts." + scriptName;
        var scriptText = await LoadScriptFromEmbeddedResource(resourceName, typeof(PostgreSqlSearchEngine).Assembly);
        // A missing resource, such as an absent patch step, yields no scripts rather than an
        // error.
        if (scriptText == null)
        {
            return Array.Empty<string>();
        }
        else
        {
            // Splits on the "-- END QUERY" marker and drops blank pieces. "A-- END QUERY\nB-- END
            // QUERY\n" gives two scripts, "A" and "\nB".
            return scriptText.Split(new[] { "-- END QUERY" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
        }
    }

    private static string DataTableToJson(DataTable table)
    {
        // Each row becomes a column-name-to-value map, with DBNull turned into null. The result is
        // a JSON array of objects, e.g. [{"Id":1,"Name":null}].
        var rows = table.Rows.Cast<DataRow>()
                       .Select(row => table.Columns.Cast<DataColumn>()
                                          .ToDictionary(
                                              column => column.ColumnName,
                                              column => row.IsNull(column) ? null : row[column]))
                       .ToList();
        return JsonSerializer.Serialize(rows);
    }

    private NpgsqlDataSource BuildDataSource()
    {
        try
        {
            var pooledConnectionString = new NpgsqlConnectionStringBuilder(ConnectionString) { Pooling = true };
            var builder = new NpgsqlDataSourceBuilder(pooledConnectionString.ConnectionString);
            // Registers the composite type used by `SetupConditionsParameter`. `Translator` maps
            // `ConditionRecord` to `search_engine.conditions` and leaves member names unchanged.
            builder.MapComposite<ConditionRecord>(null, new Translator());
            return builder.Build();
        }
        catch (Exception)
        {
        }
        // Any exception during the build ends here with null, which `OpenConnection` handles by
        // opening a plain connection.
        return null;
    }

    public void Dispose()
    {
        // Checks `IsValueCreated` first, so disposing never triggers a data source build.
        if (_dataSource.IsValueCreated)
            _dataSource.Value?.Dispose();
        _notificationsListener?.Dispose();
    }

    protected override void OnPutDocumentToQueueCompleted(DbCommand command)
    {
        var npgsqlCommand = (NpgsqlCommand)command;
        var isProcessingValue = npgsqlCommand.Parameters["@IsProcessingInProgress"].NpgsqlValue as bool?;
        // Only an explicit false from the database starts processing, and only if no loop is
        // already running in this process. The task is started and not awaited, so the put returns
        // without waiting for processing.
        if (isProcessingValue != null && isProcessingValue == false)
        {
            if (_processingState.InProgress)
                return;
            Task.Factory.StartNew(() =>
            {
                StartDocumentsQueueProcessing();
            }, TaskCreationOptions.LongRunning);
        }
    }

    private void StartDocumentsQueueProcessing()
    {
        // `TryStart` is atomic. A second concurrent caller returns here and leaves the running
        // loop alone.
        if (!_processingState.TryStart())
            return;
        try
        {
            bool retry;
            var attempts = 0;
            // Up to five calls of `Process`, sleeping one second before each retry. Three failures
            // followed by a success take four calls and three sleeps.
            do
            {
                if (attempts++ > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                retry = Process();
            }
            while (retry && attempts < 5);
        }
        finally
        {
            // Always turn flag off before current Task completes
            _processingState.Finish();
        }
    }

    private bool Process()
    {
        // `Timeout` (connect) and `CommandTimeout` are both 300 seconds, since one call may drain
        // many queued messages.
        var connectionString = new NpgsqlConnectionStringBuilder(ConnectionString);
        connectionString.Timeout = 300;
        using (var connection = new NpgsqlConnection(connectionString.ConnectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            try
            {
                command.CommandType = CommandType.StoredProcedure;
                // Identifies this process to the processing function.
                AddStringParameter(command, "processid", _processId.ToString());
                command.CommandText = "search_engine.\"PutDocument.ProcessMessages\"";
                command.CommandTimeout = 300;
                command.ExecuteNonQuery();
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                // Any failure is printed to the console and reported as "retry" to the loop above.
                Console.WriteLine(ex);
                return true;
            }
        }
    }

    private class Translator : INpgsqlNameTranslator
    {
        public string TranslateMemberName(string clrName)
        {
            return clrName;
        }

        public string TranslateTypeName(string clrName)
        {
            // Only `ConditionRecord` gets a schema-qualified name; other types keep their CLR
            // name.
            if (clrName == nameof(ConditionRecord))
            { return "search_engine.conditions"; }
            return clrName;
        }
    }

    /// <summary>
    /// Both implementations let `OpenConnection` start listening without checking which mode is
    /// set.
    /// </summary>
    private interface INotificationsListener : IDisposable
    {
        Task Start();
    }

    private class DisabledNotificationsListener : INotificationsListener
    {
        public Task Start() => Task.CompletedTask;
        public void Dispose() { }
    }

    /// <summary>
    /// Holds one dedicated connection that runs LISTEN on a long-running task until disposed.
    /// </summary>
    private class NotificationsListener : INotificationsListener
    {
        private readonly string _connectionString;
        private bool _started;
        private bool _disposed;
        private CancellationTokenSource _cancellation;
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        public NotificationsListener(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Double-checked start: a cheap unsynchronized check, then a recheck under the semaphore.
        /// This way concurrent first opens launch `Listen` only once.
        /// </summary>
        public async Task Start()
        {
            if (_started)
                return;
            await _semaphore.WaitAsync();
            try
            {
                if (_started)
                    return;
                _cancellation = new();
                Task.Factory.StartNew(() =>
                {
                    Listen();
                }, TaskCreationOptions.LongRunning);
                _started = true;
            }
            finally
            {
                _semaphore.Release(1);
            }
        }

        private void Listen()
        {
            try
            {
                // A 30-second keepalive is set on this long-lived connection.
                var pooledConnectionString = new NpgsqlConnectionStringBuilder(_connectionString) { KeepAlive = 30 };

                var conn = new NpgsqlConnection(pooledConnectionString.ConnectionString);
                conn.Open();
                // The handler is attached before LISTEN runs, so no notification arrives without a
                // subscriber.
                conn.Notification += OnNotificationReceived;
                using (var cmd = new NpgsqlCommand("listen put_document", conn))
                { cmd.ExecuteNonQuery(); }
                using (var cmd2 = new NpgsqlCommand("listen test", conn))
                { cmd2.ExecuteNonQuery(); }
                // `Wait` with a one-second timeout delivers pending notifications to the
                // `Notification` event. It also lets the loop see cancellation within about a
                // second.
                while (true)
                {
                    if (_cancellation.Token.IsCancellationRequested)
                    {
                        // Shutdown errors are ignored, so disposal never surfaces from this
                        // background task.
                        try
                        {
                            using (var cmd = new NpgsqlCommand("unlisten put_document", conn))
                            { cmd.ExecuteNonQuery(); }
                            conn.Close();
                            conn.Notification -= OnNotificationReceived;
                            conn.Dispose();
                        }
                        catch
                        { }
                        break;
                    }
                    conn.Wait(TimeSpan.FromSeconds(1));
                }
            }
            catch { }
        }

        private void OnNotificationReceived(object sender, NpgsqlNotificationEventArgs e)
        {
            try
            {
                // Each notification's payload is written to the console.
                Console.WriteLine("Пришло уведомдление " + e.Payload);
            }
            catch { }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Cancelling makes `Listen` unlisten and dispose its connection on its next pass
            // through the loop.
            _cancellation?.Cancel();
            _semaphore.Dispose();
            _disposed = true;
        }
    }

    private class ProcessingState
    {
        /// <summary>
        /// 0 means idle and 1 means a loop is running; it is only accessed through `Interlocked`.
        /// </summary>
        private int _processing;

        /// <summary>
        /// A compare-exchange of 0 with 0 never changes the value, so this is an atomic read.
        /// </summary>
        public bool InProgress => Interlocked.CompareExchange(ref _processing, 0, 0) != 0;

        /// <summary>
        /// Succeeds only for the caller that moved the flag from 0 to 1.
        /// </summary>
        public bool TryStart() => Interlocked.CompareExchange(ref _processing, 1, 0) != 1;

        public void Finish() => Interlocked.Exchange(ref _processing, 0);
    }
    
    public Task<long> RebuildNumberSearchAsync(string indexName, int batchSize = 256, CancellationToken cancellationToken = default)
    {
        if (batchSize < 1 || batchSize > 4096) throw new ArgumentOutOfRangeException(nameof(batchSize));
        // Runs inside `Mutate`, so the backfill is serialized with other writes to the index and
        // bumps its cache revision.
        return Mutate(indexName, () => RebuildNumberSearchCore(indexName, batchSize, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Ensures the schema, then makes sure a partial index of pending text tokens exists and is
    /// valid. It then backfills in batches until no pending token is left. It returns the number of
    /// rows updated.
    /// </summary>
    private async Task<long> RebuildNumberSearchCore(string indexName, int batchSize, CancellationToken ct)
    {
        await UpdateSchema(ct);
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync(ct);
        // A session-level advisory lock makes concurrent callers check and build the index one at
        // a time.
        await using (var gate = new NpgsqlCommand("select pg_advisory_lock(1346847282)", connection))
            await gate.ExecuteNonQueryAsync(ct);
        try
        {
            object ready;
            // Yields null when the index does not exist, false when a failed concurrent build left
            // it unusable, and true when it is ready.
            await using (var check = new NpgsqlCommand("select indisvalid and indisready from pg_index where indexrelid=to_regclass('search_engine.search_engine_number_pending')", connection))
                ready = await check.ExecuteScalarAsync(ct);
            if (ready is bool valid && !valid)
                await new NpgsqlCommand("drop index concurrently search_engine.search_engine_number_pending", connection).ExecuteNonQueryAsync(ct);
            // Runs for null or false. `CREATE INDEX CONCURRENTLY` cannot run inside a transaction,
            // so it runs directly on the connection, with a 600-second timeout.
            if (ready is not bool done || !done)
                await new NpgsqlCommand("create index concurrently search_engine_number_pending on search_engine.\"Tokens\"(\"TokenDefinitionId\",\"Id\") where \"TextValue\" is not null and number_search_version<1", connection) { CommandTimeout = 600 }.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            // The lock is released only when the connection is still open; the finally uses
            // `CancellationToken.None` so a cancelled run still unlocks.
            if (connection.State == System.Data.ConnectionState.Open)
                await new NpgsqlCommand("select pg_advisory_unlock(1346847282)", connection).ExecuteNonQueryAsync(CancellationToken.None);
        }
        long total = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var batch = new List<(int id, string text, string[] parts)>();
            long bytes = 0;
            // Takes up to `batchSize` pending text tokens of the index in Id order. Updated rows
            // get version 1 and drop out of later reads. The index name is lowercased to match the
            // stored name.
            await using (var command = new NpgsqlCommand("select t.\"Id\",t.\"TextValue\" from search_engine.\"Tokens\" t\njoin search_engine.\"TokenDefinitions\" td on td.\"Id\"=t.\"TokenDefinitionId\"\njoin search_engine.\"Indexes\" i on i.\"Id\"=td.\"IndexId\"\nwhere i.\"Name\"=@name and t.\"TextValue\" is not null and t.number_search_version<1 order by t.\"Id\" limit @take", connection))
            {
                command.Parameters.AddWithValue("name", indexName.ToLowerInvariant());
                command.Parameters.AddWithValue("take", batchSize);
                await using (var reader = await command.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                    {
                        var text = reader.GetString(1);
                        // A single text over 8M characters fails the whole run instead of being
                        // skipped.
                        if (text.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Text exceeds the number-search backfill batch budget.");
                        string[] parts;
                        // `Extract` gets the budget still left: 32 MiB minus the bytes already
                        // taken minus twice the text length. When it runs out of room with rows
                        // already batched, the batch is cut here. With an empty batch the
                        // exception propagates.
                        try { parts = Internals.DocumentNumberSearch.Extract(text, 32L * 1024 * 1024 - bytes - (long)text.Length * 2); }
                        catch (Internals.NumberSearchCapacityException) when (batch.Count > 0) { break; }
                        // Estimated cost: 128 plus two bytes per text character, plus 48 and two
                        // bytes per character for each part. A 1000-character text with parts "12"
                        // and "345" costs 128 + 2000 + 52 + 54 = 2234.
                        long itemBytes = 128L + (long)text.Length * 2 + parts.Sum(p => 48L + (long)p.Length * 2);
                        if (itemBytes > 32L * 1024 * 1024) throw new InvalidOperationException("Number lexemes exceed the backfill batch budget.");
                        // The first row is always taken if it fits the budget on its own; a later
                        // row that would overflow ends the batch. It stays pending and is read
                        // again next round.
                        if (batch.Count > 0 && bytes + itemBytes > 32L * 1024 * 1024) break;
                        batch.Add((reader.GetInt32(0), text, parts));
                        bytes += itemBytes;
                    }
                }
            }
            // An empty read means nothing is pending, and the running total is returned.
            if (batch.Count == 0) return total;
            await using (var tx = await connection.BeginTransactionAsync(ct))
            {
                // A per-batch temp table, dropped when the transaction commits.
                await using (var temp = new NpgsqlCommand("create temp table number_search_parts(id int,original text,parts text[]) on commit drop", connection, tx)) await temp.ExecuteNonQueryAsync(ct);
                // Sends the batch rows to the temp table with binary COPY.
                await using (var import = await connection.BeginBinaryImportAsync("copy number_search_parts from stdin(format binary)", ct)) { foreach (var item in batch) { await import.StartRowAsync(ct); await import.WriteAsync(item.id, NpgsqlTypes.NpgsqlDbType.Integer, ct); await import.WriteAsync(item.text, NpgsqlTypes.NpgsqlDbType.Text, ct); await import.WriteAsync(item.parts, NpgsqlDbType.Text | NpgsqlDbType.Array, ct); } await import.CompleteAsync(ct); }
                // Rebuilds the token's tsvector from the Russian text search configuration plus
                // the extracted parts, and marks it version 1. Only rows whose text is unchanged
                // since it was read, and that are still pending, are updated. A row edited in
                // between stays pending and is read again later.
                await using (var update = new NpgsqlCommand("update search_engine.\"Tokens\" t set textvalue_tsvector=to_tsvector('russian',coalesce(t.\"TextValue\",'')) || array_to_tsvector(p.parts),number_search_version=1\nfrom number_search_parts p where t.\"Id\"=p.id and t.\"TextValue\"=p.original and t.number_search_version<1", connection, tx))
                {
                    total += await update.ExecuteNonQueryAsync(ct);
                    await tx.CommitAsync(ct);
                }
            }
        }
    }

    /// <summary>
    /// Per-domain state: a revision bumped after each write, and a one-slot gate that serializes
    /// writes.
    /// </summary>
    private sealed class CacheWrites { public long Revision; public readonly SemaphoreSlim Gate = new(1); }
    /// <summary>
    /// Binds this instance's reported revision to the domain of one index.
    /// </summary>
    public void BindQueryCache(string indexName) => _cacheWrites = Domain(indexName);

    private CacheWrites Domain(string index) =>
        CacheWriteDomains.GetOrAdd(CacheDomain() + "/" + index.ToLowerInvariant(), _ => new CacheWrites());

    private string CacheDomain()
    {
        if (_cacheDomain != null)
            return _cacheDomain;
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        // For example "db1:5432/search". It is joined with the lowercased index name to form the
        // domain key.
        return _cacheDomain = $"{builder.Host}:{builder.Port}/{builder.Database}";
    }

    /// <summary>
    /// Snapshots need writes to apply during the call, so they are tied to the disabled queue.
    /// </summary>
    public bool SupportsQueryCacheSnapshots => Options.DisableQueue;
    public long QueryCacheRevision
    {
        get
        {
            var writes = _cacheWrites;
            // `Interlocked.Read` gives an atomic read of the 64-bit counter.
            return writes == null ? 0 : Interlocked.Read(ref writes.Revision);
        }
    }

    /// <summary>
    /// Recursive check. An empty And or Or is not cacheable, and neither is `AllwaysQuery`, whether
    /// alone or under Not. `HasTokenQuery` counts only when its `TokenId` passes
    /// `SearchEngine.IsValueId`. The listed leaf types are cacheable, null counts as cacheable, and
    /// any other type is not.
    /// </summary>
    public bool CanCacheQuery(Query query) => query switch
    {
        null => true,
        AllwaysQuery => false,
        AndQuery q => q.Queries.Count > 0 && q.Queries.All(CanCacheQuery),
        OrQuery q => q.Queries.Count > 0 && q.Queries.All(CanCacheQuery),
        NotQuery q => q.Query is not AllwaysQuery && CanCacheQuery(q.Query),
        HasTokenQuery q => SearchEngine.IsValueId(q.TokenId),
        HasTokensQuery or NumberEqualsQuery or GuidEqualsQuery or ContainsTextQuery
            or StringEqualsQuery or NumberRangeQuery or DecimalEqualsQuery or DecimalRangeQuery
            or DateTimeEqualsQuery or DateTimeRangeQuery or IsNullQuery => true,
        _ => false
    };

    /// <summary>
    /// Document searches qualify with non-negative paging and either no sort or a sort on String,
    /// Number or Uid. Document loads qualify without terms and without `Guid.Empty` among the ids.
    /// The three other listed request types always qualify.
    /// </summary>
    public bool CanCacheOperation(object request) => request is SearchDocumentsRequest r && r.StartIndex >= 0 && r.Count >= 0 && (r.SortTokenName == null || r.SortTokenField is TokenSortField.String or TokenSortField.Number or TokenSortField.Uid)
        || request is TokensByNamesRequest or SearchTokensRequest or CountDocumentsRequest
        || request is LoadDocumentsRequest l && !l.WithTerms && !l.DocumentsIds.Contains(Guid.Empty);

    public ISearchEngine AdaptQueryCache(ISearchEngine projection, IReadOnlyDictionary<int, long> originalTokenIds, IReadOnlyDictionary<Guid, DocumentInfo> sourceDocuments)
        => new PostgreSqlCacheProjection(projection, originalTokenIds, sourceDocuments);

    /// <summary>
    /// 0 stays 0 and other values are reversed: 1 becomes int.MaxValue - 1 and 10 becomes
    /// int.MaxValue - 10, so a larger source order maps lower.
    /// </summary>
    public int ToProjectionOrder(int sourceOrder) => sourceOrder == 0 ? 0 : int.MaxValue - sourceOrder;

    /// <summary>
    /// Plain writes go through `Mutate`, so they bump the cache revision just like the
    /// snapshot-producing variants.
    /// </summary>
    public override Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellation) =>
        Mutate(request.IndexName, () => base.PutDocuments(request, cancellation), cancellation);
    public override Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellation) =>
        Mutate(request.IndexName, () => base.PatchDocuments(request, cancellation), cancellation);
    public override Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellation) =>
        Mutate(request.IndexName, () => base.DropIndex(request, cancellation), cancellation);

    /// <summary>
    /// The gate serializes writes to one index among instances that share its domain. The revision
    /// goes up in `finally` even when the action throws. A wait cancelled before entry neither runs
    /// the action nor bumps the revision.
    /// </summary>
    private async Task<T> Mutate<T>(string index, Func<Task<T>> action, CancellationToken ct)
    {
        var writes = Domain(index);
        await writes.Gate.WaitAsync(ct);
        try { return await action(); } finally { Interlocked.Increment(ref writes.Revision); writes.Gate.Release(); }
    }

    /// <summary>
    /// Duplicate document ids are removed before export.
    /// </summary>
    public Task<QueryCacheMutationResult<PutDocumentsResponse>> PutDocumentsWithCacheState(PutDocumentsRequest request,
        string[] tokenNames, long maxEstimatedBytes, CancellationToken cancellationToken = default) =>
        Capture(() => base.PutDocuments(request, cancellationToken), request.IndexName,
            [.. request.Documents.Select(d => d.Id).Distinct()], tokenNames, maxEstimatedBytes, cancellationToken);

    public Task<QueryCacheMutationResult<PatchDocumentsResponse>> PatchDocumentsWithCacheState(PatchDocumentsRequest request,
        string[] tokenNames, long maxEstimatedBytes, CancellationToken cancellationToken = default) =>
        Capture(() => base.PatchDocuments(request, cancellationToken), request.IndexName,
            [.. request.DocumentsPatches.Select(d => d.Id).Distinct()], tokenNames, maxEstimatedBytes, cancellationToken);

    /// <summary>
    /// The write and its export share one gate pass, so no other write to that index in this
    /// process lands between them. An export failure or an over-budget export keeps the write's
    /// response and returns a null snapshot.
    /// </summary>
    private async Task<QueryCacheMutationResult<T>> Capture<T>(Func<Task<T>> action, string index,
        Guid[] ids, string[] names, long maximum, CancellationToken ct)
    {
        if (!SupportsQueryCacheSnapshots) throw new InvalidOperationException("Query cache requires DisableDocumentsQueue().");
        return await Mutate<QueryCacheMutationResult<T>>(index, async () =>
        {
            var response = await action();
            try { return new(response, await ExportCacheDocuments(index, ids, names, maximum, ct)); }
            catch { return new(response, null); }
        }, ct);
    }

    public async Task<DocumentInfo[]> LoadQueryCacheDocuments(LoadDocumentsRequest request,
        CancellationToken cancellationToken, long maximumBytes = long.MaxValue)
    {
        if (!SupportsQueryCacheSnapshots) throw new InvalidOperationException("Query cache requires immediate writes.");
        // A null export means the estimate passed `maximumBytes`; here that becomes
        // `QueryCacheCapacityException`.
        var snapshots = await ExportCacheDocuments(request.IndexName, request.DocumentsIds,
            request.TokensToReturn ?? Array.Empty<string>(), maximumBytes, cancellationToken)
            ?? throw new QueryCacheCapacityException();
        var profile = Internals.ProfileHelper.Normalize(request.Holders).ToHashSet();
        // Keeps only documents held by at least one holder of the normalized profile. Each kept
        // document is trimmed to the tokens that profile holders can see through their access
        // entries.
        return snapshots.Where(s => s.Holders.Any(profile.Contains)).Select(s =>
        {
            var visible = s.Access.Where(a => profile.Contains(a.Holder)).SelectMany(a => a.TokenIds).ToHashSet();
            return new DocumentInfo { Id = s.Document.Id, SourceOrder = s.Document.SourceOrder, LastUpdateTime = s.Document.LastUpdateTime,
                Tokens = s.Document.Tokens.Where(t => visible.Contains(t.Id)).ToArray() };
        }).ToArray();
    }

    /// <summary>
    /// Keeps a running size estimate that starts at 16384. Each row adds 512, plus 96 per holder,
    /// plus 4 per JSON character; the access lists then add 128 each plus 16 per token id. The
    /// method returns null as soon as the estimate passes `maximum`. A row with 2 holders and 1000
    /// JSON characters brings it to 21088 before access is counted.
    /// </summary>
    protected virtual async Task<QueryCacheDocument[]> ExportCacheDocuments(string index, Guid[] ids,
        string[] names, long maximum, CancellationToken ct)
    {
        await UpdateSchema(ct);
        using var connection = await OpenConnection(false, ct);
        using var command = new NpgsqlCommand(CacheExportSql, (NpgsqlConnection)connection);
        command.Parameters.AddWithValue("index", index.ToLowerInvariant());
        command.Parameters.AddWithValue("ids", ids);
        command.Parameters.AddWithValue("names", names.Select(n => n.ToLowerInvariant()).ToArray());
        var result = new List<QueryCacheDocument>();
        long bytes = 16384L;
        using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            var holders = reader.GetFieldValue<Guid[]>(3);
            var tokensJson = reader.GetString(4);
            bytes += 512L + holders.Length * 96L + (long)tokensJson.Length * 4;
            if (bytes > maximum) return null;
            var tokens = JsonSerializer.Deserialize<ExportToken[]>(tokensJson) ?? Array.Empty<ExportToken>();
            // One access entry per distinct holder found among the document holders and the token
            // bindings. Each lists the tokens bound to it or bound with null. With token A bound
            // to h1 and token B bound to null: h1 gets A and B, and a holder found only on the
            // document gets B.
            var access = holders.Concat(tokens.SelectMany(t => t.Bindings).OfType<Guid>()).Distinct().Select(h =>
                new QueryCacheTokenAccess(h, tokens.Where(t => t.Bindings.Any(b => b is null || b == h)).Select(t => t.Id).ToArray())).ToArray();
            bytes += access.Sum(a => 128L + a.TokenIds.Length * 16L);
            if (bytes > maximum) return null;
            result.Add(new(new DocumentInfo { Id = reader.GetGuid(0), SourceOrder = reader.GetInt32(1),
                LastUpdateTime = reader.GetDateTime(2), Tokens = tokens.Select(t => t.ToInfo()).ToArray() }, holders, access));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Adds `Bindings` so the export JSON deserializes. `ToInfo` drops the bindings and replaces
    /// null `Terms` with an empty array.
    /// </summary>
    private sealed class ExportToken : TokenInfo
    {
        public Guid?[] Bindings { get; set; } = Array.Empty<Guid?>();
        public TokenInfo ToInfo() => new() { Id = Id, ValueId = ValueId, TokenName = TokenName, StringValue = StringValue,
            NumberValue = NumberValue, DecimalValue = DecimalValue, DateTimeValue = DateTimeValue, GuidValue = GuidValue,
            Terms = Terms ?? Array.Empty<string>(), TextValue = TextValue };
    }
}
