/*
 * Implements a search engine over a relational database whose work is done by stored procedures
 * that derived providers choose and bind through the abstract Setup and Add hooks. Every public
 * operation first calls UpdateSchema, which, under a write lock, reads the stored schema version
 * once per instance and runs create or upgrade scripts. The operation then opens a connection,
 * binds its parameters and reads the result sets into API responses. Writes for one document id
 * are serialized through a static pool of per-document queues, and each caller awaits its own item
 * before the next document is queued. A per-instance memory cache keeps the last written document
 * and its update time, so a later write can send a diff as an IncrementPatch instead of a full
 * Replace.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.DbProvider
{

    public abstract class DbSearchEngine : ISearchEngine
    {
        /// <summary>
        /// Relaxed escaping leaves non-ASCII text, such as Cyrillic token values, and
        /// HTML-sensitive characters unescaped in the document JSON sent to the procedures. The
        /// same options also deserialize the token JSON columns that the procedures return.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Separators that split a SearchTokens pattern into words; for example "red, big\tbox"
        /// becomes red, big and box.
        /// </summary>
        private static readonly char[] _shortPunctuation = [' ', '\r', '\n', '\t', ',', ';'];

        /// <summary>
        /// Letter codes whose names are sent as text, in the SortingValueType parameter and in the
        /// ValueType column of TokenNamesWithSortRule. ConvertSortingRule picks one code for each
        /// TokenSortField.
        /// </summary>
        enum SortingFieldType
        {
            /// <summary>
            /// Uuid
            /// </summary>
            U,
            /// <summary>
            /// Keyword
            /// </summary>
            K,
            /// <summary>
            /// String
            /// </summary>
            S,
            /// <summary>
            /// DatTime
            /// </summary>
            D,
            /// <summary>
            /// Money
            /// </summary>
            M,
            /// <summary>
            /// Integer
            /// </summary>
            I
        }

        /// <summary>
        /// Tells SetupTableParameterType which database table type a DataTable parameter maps to.
        /// This class passes SearchTerms for the term weights table and Sortings for
        /// TokenNamesWithSortRule.
        /// </summary>
        public enum TableParameterType
        {
            UIDs,
            /// <summary>
            /// Conditions
            /// </summary>
            Conditions,

            Names,

            SearchTerms,

            Sortings
        }

        /// <summary>
        /// Row read by LoadDocuments: the id and update time come from the first two columns, and
        /// Tokens comes from an optional third JSON column.
        /// </summary>
        private record LoadDocumentResult
        {
            public Guid DocumentId { get; set; }

            public DateTime LastUpdateTime { get; set; }

            public List<TokenResult> Tokens { get; set; } = new List<TokenResult>();
        }

        /// <summary>
        /// Same shape as LoadDocumentResult but protected, so overrides of
        /// ExecuteSearchDocumentsCommand can build and return it.
        /// </summary>
        protected record SearchDocumentResult
        {
            public Guid DocumentId { get; set; }

            public DateTime LastUpdateTime { get; set; }

            public List<TokenResult> Tokens { get; set; } = new List<TokenResult>();
        }

        /// <summary>
        /// Token row filled in one of two ways. It is either deserialized from a JSON column, whose
        /// property names must match these names because the options keep the default
        /// case-sensitive matching, or read from fixed column positions by the token readers.
        /// </summary>
        protected class TokenResult
        {
            public TokenResult() => TokenName = String.Empty;

            public long TokenId { get; set; }

            public long ValueId { get; set; }

            public string TokenName { get; set; }

            public string? StringValue { get; set; }

            public long? IntegerValue { get; set; }

            public decimal? MoneyValue { get; set; }

            public DateTime? DateTimeValue { get; set; }

            public Guid? GuidValue { get; set; }

            public string? TextValue { get; set; }

            public string[]? Terms { get; set; }

            /// <summary>
            /// Per-token count read from the token searches; ExecuteSearchDocumentsCommand sets it
            /// to 0 for tokens read from its second result set.
            /// </summary>
            public int Statistics { get; set; }
        }

        /// <summary>
        /// Copied from the options after the constructor has checked that it is not blank.
        /// </summary>
        protected readonly string ConnectionString;

        protected readonly IDbSearchEngineProviderOptions Options;

        /// <summary>
        /// Zero means the schema has not been confirmed for this instance. UpdateSchema keeps
        /// retrying while the value stays zero and returns at once after it holds a version.
        /// </summary>
        private int _dbSchemaVersion = 0; // Версия схемы базы данных

        /// <summary>
        /// This class takes only the write side, in UpdateSchema and Destroy, so schema creation,
        /// upgrade and destruction never overlap within one instance. Document reads, writes and
        /// searches do not take this lock.
        /// </summary>
        private readonly AsyncReaderWriterLock _lock = new AsyncReaderWriterLock();

        /// <summary>
        /// Per-instance cache of the last document written for each index and id; PutDocument uses
        /// it to build diffs.
        /// </summary>
        private readonly DocumentsCache _documentsCache = new DocumentsCache();

        /// <summary>
        /// Static, so every engine instance in the process shares the per-document queues. Queues
        /// are keyed by document id alone, so the same id in two indexes shares one queue.
        /// </summary>
        private static readonly ProcessingQueuePool _processingQueuePool = new ProcessingQueuePool();

        /// <summary>
        /// Throws ArgumentNullException, named ConnectionString, when that option is null, empty or
        /// whitespace. The options object is kept whole for its DisableQueue and DisablePatching
        /// flags.
        /// </summary>
        internal DbSearchEngine(IDbSearchEngineProviderOptions options)
        {
            if(string.IsNullOrWhiteSpace(options.ConnectionString))
            {
                throw new ArgumentNullException("ConnectionString");
            }
            this.ConnectionString = options.ConnectionString;
            this.Options = options;
        }

        /// <summary>
        /// Runs the provider's version query. A null scalar, or any exception from the call or the
        /// cast, yields 0, which UpdateSchema reads as "no schema yet". The scalar must box an int,
        /// since any other type fails the cast inside the try and also yields 0.
        /// </summary>
        protected virtual async Task<int> LoadSchemaVersion(System.Data.Common.DbConnection connection, CancellationToken cancellation)
        {
            var command = connection.CreateCommand();
            try
            {
                SetupLoadSchemaVersionCommand(command);
                try
                {
                    var result = await command.ExecuteScalarAsync(cancellation);
                    if(result == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return (int)result;
                    }
                }
                catch
                {
                    return 0;
                }
            }
            finally
            {
                command.Dispose();
            }
        }

        /// <summary>
        /// Double-checked initialization. The unlocked check keeps the path free of locking once a
        /// version is known. The second check, under the write lock, stops a caller that was
        /// waiting from re-running scripts that another caller has just run.
        /// </summary>
        protected virtual async Task UpdateSchema(CancellationToken cancellation)
        {
            if(_dbSchemaVersion != 0)
            {
                return;
            }
            await _lock.EnterWriteLock(cancellation);
            try
            {
                if(_dbSchemaVersion != 0)
                {
                    return;
                }
                // The connection is opened with forSchemaUpdate set, so the provider can open it
                // differently from the connections used for document work.
                using(var connection = await OpenConnection(forSchemaUpdate: true, cancellation))
                {

                    _dbSchemaVersion = await LoadSchemaVersion(connection, cancellation);
                    // On 0 the full create scripts run. If they still leave no readable version,
                    // the field stays 0 and the next call tries again.
                    if(_dbSchemaVersion == 0)
                    {
                        _dbSchemaVersion = await TryCreateSchema(connection, cancellation);
                    }
                    else if(_dbSchemaVersion < CurrentSchemaVersion)
                    {
                        // TryUpdateSchema gathers the scripts for every version from the stored
                        // one plus one up to CurrentSchemaVersion in a single call, so the loop
                        // body runs once. For example, a stored 2 and a current 5 run the scripts
                        // of 3, 4 and 5. The version is then read back from the database rather
                        // than assumed.
                        var oldVersion = _dbSchemaVersion;
                        while(oldVersion < CurrentSchemaVersion)
                        {
                            await TryUpdateSchema(oldVersion + 1, connection, cancellation);
                            oldVersion = CurrentSchemaVersion;
                            cancellation.ThrowIfCancellationRequested();
                        }
                        _dbSchemaVersion = await LoadSchemaVersion(connection, cancellation);
                    }
                }

            }
            finally
            {
                _lock.ReleaseWriteLock();
            }
        }

        /// <summary>
        /// Loads the destroy scripts before taking the write lock, so loading them does not hold
        /// the lock. The scripts then run with skipErrors, so a failing script does not stop the
        /// ones after it.
        /// </summary>
        public virtual async Task Destroy(CancellationToken cancellation)
        {
            IReadOnlyList<string> destroyScripts = await LoadDestroyEngineScripts(cancellation);

            await _lock.EnterWriteLock(cancellation);
            try
            {

                using(var connection = await OpenConnection(forSchemaUpdate: true, cancellation))
                {
                    await RunScripts(destroyScripts, connection, cancellation, skipErrors: true);
                }
            }
            finally
            {
                _lock.ReleaseWriteLock();
            }
        }

        /// <summary>
        /// Returns the version the create scripts recorded, read back through LoadSchemaVersion;
        /// this is 0 if the scripts left no readable version.
        /// </summary>
        protected virtual async Task<int> TryCreateSchema(System.Data.Common.DbConnection connection, CancellationToken cancellation)
        {
            var createScripts = await LoadCreateSchemaScripts(cancellation);
            await RunScripts(createScripts, connection, cancellation);
            return await LoadSchemaVersion(connection, cancellation);
        }

        /// <summary>
        /// The parameter is the first version whose scripts are loaded. Scripts for that version
        /// and then for each following version up to CurrentSchemaVersion are joined in order and
        /// run on one connection.
        /// </summary>
        protected virtual async Task TryUpdateSchema(int oldVersion, System.Data.Common.DbConnection connection, CancellationToken cancellation)
        {
            var upgradeScripts = (await LoadUpgradeSchemaScripts(oldVersion, cancellation)).ToList();
            for(int i = oldVersion + 1; i <= CurrentSchemaVersion; i++)
            {
                upgradeScripts.AddRange(await LoadUpgradeSchemaScripts(i, cancellation));
            }
            await RunScripts(upgradeScripts, connection, cancellation);
        }

        /// <summary>
        /// Runs each script as its own command with a 600-second timeout, after replacing every
        /// $(DatabaseName) placeholder with the connection's current database name. Without
        /// skipErrors, the first failure stops the run and is rethrown, wrapped with at most the
        /// first 100 characters of the original script text. With skipErrors, failures are
        /// swallowed and the next script runs.
        /// </summary>
        protected virtual async Task RunScripts(IReadOnlyList<string> scripts, DbConnection connection, CancellationToken cancellation, bool skipErrors = false)
        {
            var dataBase = connection.Database;

            foreach(var script in scripts)
            {
                var preparedScript = script.Replace("$(DatabaseName)", dataBase);

                try
                {
                    using(var command = connection.CreateCommand())
                    {
                        command.CommandText = preparedScript;
                        command.CommandTimeout = 600;
                        await command.ExecuteNonQueryAsync(cancellation);
                    }
                    continue;
                }
                catch(Exception e)
                {
                    if(!skipErrors)
                    {
                        throw new Exception(
                            $"Не удалось выполнить скрипт {(script.Length < 100 ? script : $"{script.Substring(0, 100)}...")}. Ошибка: {e.Message}", e);
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads a manifest resource as text. By default it looks in the assembly of the runtime
        /// type, which for a derived provider is the provider's own assembly. A resource name that
        /// is not found returns null rather than throwing.
        /// </summary>
        protected async Task<string?> LoadScriptFromEmbeddedResource(string resourceName, Assembly? assembly = null)
        {
            if (assembly == null)
            {
                assembly = this.GetType().Assembly;
            }
            using (Stream? scriptStream = assembly.GetManifestResourceStream(name: resourceName))
            {
                if (scriptStream == null)
                {
                    return null;
                }

                try
                {
                    using (StreamReader reader = new StreamReader(scriptStream))
                    {
                        string script = await reader.ReadToEndAsync();
                        scriptStream.Close();
                        return script;
                    }
                }
                finally
                {
                    scriptStream.Dispose();
                }
            }
        }


        /// <summary>
        /// Parses the query and flattens it into simple AND groups before binding it. A query that
        /// reduces to NOT Always matches nothing, so 0 is returned without opening a connection.
        /// </summary>
        public virtual async Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            // Index names are lowercased here and in every other operation, so "Products" and
            // "products" reach the database as the same index.
            var indexName = request.IndexName?.ToLower();

            var query = Query.Parse(request.QueryExpression);
            query = Query.TransformToSimpleAndGroupsQuery(query);

            if(query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
            {
                return new CountDocumentsResponse() { DocumentsCount = 0 };
            }

            using(var connection = await OpenConnection(forSchemaUpdate: false, cancellation: cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                // Sets a 60-second timeout, double the 30 seconds used by the searches and
                // document loads.
                command.CommandTimeout = 60;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, "IndexName", indexName);
                AddUIDsParameter(command, "HoldersList", request.Holders);
                AddConditionsParameter(command, "Conditions", query);
                // The profile id is derived from the raw holders, while AddUIDsParameter
                // separately normalizes the holders bound as HoldersList.
                AddGuidParameter(command, "ProfileUid", ProfileHelper.GetProfileId(request.Holders));

                SetupCountDocumentsCommand(command);

                var value = await command.ExecuteScalarAsync(cancellation);

                int count = 0;
                if(value != null)
                {
                    // The scalar must box an int; a null scalar leaves the count at 0.
                    count = (int)value;
                }

                return new CountDocumentsResponse() { DocumentsCount = count };
            }
        }

        /// <summary>
        /// Only ensures the schema exists. No per-index work is done, and the request's contents
        /// are not read.
        /// </summary>
        public virtual async Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            return new CreateIndexResponse();
        }

        /// <summary>
        /// A delete is a put of the same id with no holders and no tokens. PutDocument treats that
        /// as a removal: it sends a full Replace and drops the cached copy.
        /// </summary>
        public virtual async Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken)
        {
            await this.PutDocuments(new PutDocumentsRequest()
            {
                IndexName = request.IndexName,
                Documents =
                [
                    new Api.Document() { Id = request.DocumentId, Holders = [], Tokens = [] }
                ],
                Immediately = request.Immediately
            }, cancellationToken);

            return new DeleteDocumentResponse();
        }

        /// <summary>
        /// Each id becomes an empty document. The ids go through PutDocuments one at a time, so a
        /// failure stops the remaining ids from being sent.
        /// </summary>
        public virtual async Task<DeleteDocumentResponse> DeleteDocuments(Api.DeleteDocumentsRequest request, CancellationToken cancellationToken = default)
        {
            var documents = request.DocumentIds.Select(x => new Api.Document()
            {
                Id = x,
                Holders = [],
                Tokens = []
            }).ToArray();

            await this.PutDocuments(new PutDocumentsRequest()
            {
                IndexName = request.IndexName,
                Documents = documents,
                Immediately = request.Immediately
            }, cancellationToken);

            return new DeleteDocumentResponse();
        }

        public virtual async Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);
            var indexName = request.IndexName?.ToLower();

            using(var connection = await OpenConnection(forSchemaUpdate: false, cancellation: cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                // With no Timeout, the provider's default command timeout applies. A Timeout is
                // truncated to whole seconds, so 90.9 seconds becomes 90.
                if (request.Timeout != null)
                {
                    command.CommandTimeout = (int)request.Timeout.Value.TotalSeconds;
                }
                command.CommandType = CommandType.StoredProcedure;
                AddStringParameter(command, "IndexName", indexName);

                SetupDropIndexCommand(command);

                await command.ExecuteNonQueryAsync(cancellation);

                return new DropIndexResponse();
            }
        }


        /// <summary>
        /// A trailing numeric segment is read as the requested version and stripped. "catalog.3"
        /// gives the base name "catalog" and version 3; "catalog" keeps its name and gets version
        /// 0, since a failed TryParse sets it to 0.
        /// </summary>
        public virtual async Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            var indexName = (request.IndexName?.ToLower()) ?? string.Empty;
            var indexNameWords = indexName.Split('.');
            if(int.TryParse(indexNameWords[indexNameWords.Length - 1], out var version))
            {
                var indexNameList = new List<string>(indexNameWords);
                indexNameList.RemoveAt(indexNameList.Count - 1);
                indexName = string.Join(".", indexNameList.Select(x => x.ToLower()));
            }

            using(var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using(var command = connection.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;

                // The base name with "%" appended is sent, so every versioned index under that
                // base is returned in one call.
                AddStringParameter(command, "IndexName", $"{indexName}%");
                AddBoolParameter(command, "ShowTokens", request.FullState);

                SetupGetIndexStateCommand(command);

                using(var reader = await command.ExecuteReaderAsync(cancellation))
                {
                    var versions = new List<IndexVersionState>();
                    while(await reader.ReadAsync())
                    {
                        // Names without a numeric last segment are reported as version 1.
                        var indexNameParts = reader.GetString(0).Split('.');
                        if(!int.TryParse(indexNameParts[indexNameParts.Length - 1], out int versionFromIndexName))
                        {
                            versionFromIndexName = 1;
                        }

                        // The queue backlog is scheduled minus processed; for example, 120
                        // scheduled and 100 processed gives 20 tasks waiting.
                        var scheduledCount = Convert.ToInt64(reader["ScheduledCount"]);
                        var processedCount = Convert.ToInt64(reader["ProcessedCount"]);
                        var docsCount = Convert.ToInt32(reader["TotalCount"]);

                        versions.Add(new IndexVersionState()
                        {
                            Version = versionFromIndexName,
                            TotalDocuments = docsCount,
                            TasksInProcessingQueue = (int)(scheduledCount - processedCount)
                        });
                    }

                    var map = new Dictionary<int, List<IndexTokenState>>();
                    // The second result set, one row per version and token name, is read only when
                    // the procedure returns it. Its rows are grouped by version, each list is
                    // sorted by token name, and the list is attached to the matching version
                    // entry.
                    if(await reader.NextResultAsync(cancellation))
                    {
                        while(await reader.ReadAsync(cancellation))
                        {
                            var indexNameParts = reader.GetString(0).Split('.');
                            if(!int.TryParse(indexNameParts[indexNameParts.Length - 1], out int versionFromIndexName))
                            {
                                versionFromIndexName = 1;
                            }

                            map.GetOrAdd(versionFromIndexName, x => new List<IndexTokenState>())
                            .Add(new IndexTokenState()
                            {
                                TokenName = reader.GetString(1),
                                TotalCount = reader.GetInt32(2),
                                TotalLinks = reader.GetInt32(3)
                            });
                        }

                        foreach(var item in versions)
                        {
                            if(map.TryGetValue(item.Version, out List<IndexTokenState>? list))
                            {
                                list.Sort((x, y) => x.TokenName.CompareTo(y.TokenName));
                                item.Tokens = list.ToArray();
                            }
                        }
                    }

                    await reader.CloseAsync();

                    // Versions are returned in ascending order, whatever order the rows arrived
                    // in.
                    versions.Sort((x, y) => x.Version.CompareTo(y.Version));

                    // TokenNames lists only the tokens of the requested version, sorted. With no
                    // numeric suffix the lookup uses version 0.
                    var result = new GetIndexStateResponse()
                    {
                        IndexName = indexName,
                        IndexVersion = version,
                        TokenNames = map.GetValueOrDefault(version, new List<IndexTokenState>()).Select(x => x.TokenName).OrderBy(x => x).ToArray() ?? Array.Empty<string>(),
                        Versions = versions.ToArray()
                    };

                    return result;
                }
            }
        }

        /// <summary>
        /// Loads documents by id. FullMode asks the procedure for terms, and the same WithTerms
        /// flag decides below whether Terms are returned. A null TokensToReturn is sent as an empty
        /// name list.
        /// </summary>
        public virtual async Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            var indexName = request.IndexName?.ToLower();

            using (var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 30;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, "IndexName", indexName);
                AddUIDsParameter(command, "HoldersList", request.Holders);
                AddUIDsParameter(command, "DocumentsIds", request.DocumentsIds);
                AddNamesParameter(command, "TokenNames", request.TokensToReturn ?? Array.Empty<string>());
                AddGuidParameter(command, "ProfileUid", ProfileHelper.GetProfileId(request.Holders));
                AddBoolParameter(command, "FullMode", request.WithTerms);

                SetupLoadDocumentsCommand(command);

                var docs = new List<LoadDocumentResult>();
                var map = new Dictionary<Guid, LoadDocumentResult>();

                using(var reader = await command.ExecuteReaderAsync(cancellation))
                {
                    while(await reader.ReadAsync(cancellation))
                    {
                        // Each row carries the id and the last update time. When a non-null third
                        // column is present, it also carries the document's tokens as a JSON array
                        // of TokenResult.
                        var document = new LoadDocumentResult() { DocumentId = reader.GetGuid(0), LastUpdateTime = reader.GetDateTime(1) };
                        docs.Add(document);
                        map[document.DocumentId] = document;

                        if(reader.FieldCount > 2 && !reader.IsDBNull(2))
                        {
                            var json = reader.GetString(2);
                            document.Tokens = JsonSerializer.Deserialize<List<TokenResult>>(json, _jsonSerializerOptions) ?? new List<TokenResult>();
                        }
                    }

                    // Terms are null when WithTerms is false. Otherwise null entries are dropped,
                    // and a token without terms gets an empty array. Money maps to DecimalValue
                    // and Integer maps to NumberValue.
                    return new LoadDocumentsResponse
                    {
                        Documents = docs.Select(x => new Api.DocumentInfo()
                        {
                            Id = x.DocumentId,
                            LastUpdateTime = x.LastUpdateTime,
                            Tokens = x.Tokens == null ? Array.Empty<TokenInfo>() : x.Tokens.Select(t => new TokenInfo()
                            {
                                Id = t.TokenId,
                                ValueId = t.ValueId,
                                TokenName = t.TokenName,
                                StringValue = t.StringValue,
                                DecimalValue = t.MoneyValue,
                                GuidValue = t.GuidValue,
                                DateTimeValue = t.DateTimeValue,
                                NumberValue = t.IntegerValue,
                                TextValue = t.TextValue,
                                Terms = !request.WithTerms ? null : t.Terms?.Where(term => term != null).ToArray() ?? Array.Empty<string>(),
                                Statistics = t.Statistics,
                            }).ToArray()
                        }).ToArray(),
                    };
                }
            }
        }

        /// <summary>
        /// Each patch is queued on its document's queue and awaited before the next patch is
        /// queued. Patches therefore run in request order, one document at a time.
        /// ProcessedDocumentsCount is the request's count and is returned only when every patch has
        /// succeeded.
        /// </summary>
        public virtual async Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            var indexName = (request.IndexName?.ToLower()) ?? string.Empty;

            foreach (var item in request.DocumentsPatches)
            {
                // The completion source carries the result from the queue back to this caller. The
                // queue runs the ContinueWith task, which completes normally even when
                // PatchDocument fails, so the runner keeps draining. The outcome, including any
                // failure or cancellation, reaches this loop through the source.
                var semaphore = new TaskCompletionSource<bool>();
                _processingQueuePool.GetQueue(item.Id).Queue(() => this.PatchDocument(indexName, item, request.Immediately, cancellation)
                    .ContinueWith(task =>
                    {
                        if (task.IsCompletedSuccessfully)
                        {
                            semaphore.TrySetResult(true);
                        }
                        else if (task.IsCanceled)
                        {
                            semaphore.TrySetCanceled();
                        }
                        else if (task.Exception != null)
                        {
                            semaphore.TrySetException(task.Exception);
                        }
                    }));

                // A fault surfaces here as the task's AggregateException and ends the loop, so the
                // later patches are not queued.
                await semaphore.Task;
            }

            return new PatchDocumentsResponse()
            {
                ProcessedDocumentsCount = request.DocumentsPatches.Count
            };
        }

        /// <summary>
        /// Sends a patch built by the caller, in Patch mode with no previous update time, through
        /// the immediate patch procedure.
        /// </summary>
        protected virtual async Task PatchDocument(string indexName, Api.DocumentPatch apiDocument, bool immediate, CancellationToken cancellation)
        {
            var patchMode = PutDocumentMode.Patch;

            var dbPatch = ConvertToDbPatch(apiDocument);

            using (var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 120;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, "IndexName", indexName);

                var documentJson = JsonSerializer.Serialize(dbPatch, _jsonSerializerOptions);
                AddJsonParameter(command, "DocumentJson", documentJson);
                AddDateTimeParameter(command, "UpdateTime", null)
                    .Direction = ParameterDirection.InputOutput;
                AddDateTimeParameter(command, "PreviousUpdateTime", null);

                AddStringParameter(command, "Command", patchMode.ToString());

                SetupPatchDocumentImmediateCommand(command);

                await command.ExecuteNonQueryAsync(cancellation);

                // The cached copy no longer matches the stored document, so it is dropped. The
                // next PutDocument for this id then sends a full Replace instead of a diff against
                // outdated data.
                _documentsCache.Remove(new DocumentCacheKey() { Index = indexName, DocumentId = apiDocument.Id });
            }
        }

        /// <summary>
        /// Maps an API patch to the stored form; a null token list becomes an empty array.
        /// </summary>
        private Internals.DocumentPatch ConvertToDbPatch(Api.DocumentPatch apiDocumentPatch)
        {
            return new Internals.DocumentPatch()
            {
                Id = apiDocumentPatch.Id,
                Holders = apiDocumentPatch.Holders,
                AddedHolders = apiDocumentPatch.AddedHolders,
                RemovedHolders = apiDocumentPatch.RemovedHolders,
                Tokens = apiDocumentPatch.Tokens?.Select(x => this.ConvertToDbPatch(x)).ToArray() ?? Array.Empty<Internals.TokenPatch>()
            };
        }

        private Internals.TokenPatch ConvertToDbPatch(Api.TokenPatch apiTokenPatch)
        {
            // Scalar values pass through ScalarStorage before they are stored and before the
            // checksum is computed, so the checksum covers the stored form. A token whose holders
            // include PublicHolder is stored with no holders at all.
            var result = new Internals.TokenPatch()
            {
                Name = apiTokenPatch.Name,
                ValueId = apiTokenPatch.ValueId,
                Int = apiTokenPatch.Number,
                DateTime = ScalarStorage.Timestamp(apiTokenPatch.DateTime),
                String = apiTokenPatch.String,
                Money = ScalarStorage.Money(apiTokenPatch.Decimal),
                Guid = apiTokenPatch.Guid,
                Holders = apiTokenPatch.Holders.Contains(SearchEngine.PublicHolder) ? Array.Empty<Guid>() : apiTokenPatch.Holders,
                Text = apiTokenPatch.Text,
                Terms = GetTerms(apiTokenPatch)
            };

            // Формируем checksum
            var token = new TokenEntity()
            {
                Guid = result.Guid,
                Int = result.Int,
                Money = result.Money,
                DateTime = result.DateTime,
                String = result.String,
                Text = result.Text,
                Terms = result.Terms,
            };
            // The checksum covers only the value fields copied above; the name, value id and
            // holders do not change it.
            result.Checksum = token.Checksum;

            return result;
        }

        /// <summary>
        /// A token with non-blank Text gets no terms. Otherwise the lowercased String and the
        /// expanded Terms are merged into one set; blanks are then dropped, and each entry is cut
        /// to 300 characters, lowercased and sorted. For example, String "Red" with a KeepAsIs term
        /// "Blue" gives ["blue", "red"]. No String and no Terms gives null, while a set holding
        /// only blanks gives an empty array.
        /// </summary>
        private static string[]? GetTerms(Api.TokenPatch token)
        {
            if (!string.IsNullOrWhiteSpace(token.Text))
            {
                return null;
            }

            HashSet<string>? terms = null;

            if(token.String != null)
            {
                terms = new HashSet<string>() { token.String.ToLower() };
            }

            if (token.Terms != null && token.Terms.Length > 0)
            {
                if(terms == null)
                {
                    terms = new HashSet<string>();
                }
                foreach (var term in token.Terms)
                {
                    ExpandAndAddTerm(term, terms);
                }
            }

            if(terms != null && terms.Count > 0)
            {
                return terms
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Length <= 300 ? x : x.Substring(0, 300))
                    .Select(x => x.ToLower())
                    .OrderBy(x => x)
                    .ToArray();
            }

            return null;
        }

        /// <summary>
        /// Null or empty values are skipped, and the value is lowercased before splitting. Any rule
        /// other than KeepAsIs and SpaceSplit splits on Separators.Punctuation, with empty pieces
        /// removed.
        /// </summary>
        private static void ExpandAndAddTerm(Api.Term term, HashSet<string> terms)
        {
            if (string.IsNullOrEmpty(term.Value))
                return;

            var termValue = term.Value.ToLower();

            // Если никакие терм-сплиты не указаны, то нижний терм будет как есть
            if (term.SplitRule == TermSplitRule.KeepAsIs)
            {
                terms.Add(termValue);
            }
            // Если указан терм-сплит по пробелу
            else if (term.SplitRule == TermSplitRule.SpaceSplit)
            {
                terms.UnionWith(termValue.Split(Separators.Spaces, StringSplitOptions.RemoveEmptyEntries));
            }
            // ** по умолчанию это всегда Split по сепараторам
            else
            {
                terms.UnionWith(termValue.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Works like PatchDocuments: documents are sent one at a time, each awaited through its
        /// per-document queue, and the first failure ends the loop.
        /// </summary>
        public virtual async Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            var indexName = (request.IndexName?.ToLower()) ?? string.Empty;

            foreach (var item in request.Documents)
            {
                var semaphore = new TaskCompletionSource<bool>();
                _processingQueuePool.GetQueue(item.Id).Queue(() => this.PutDocument(indexName, item, request.Immediately, cancellation)
                    .ContinueWith(task =>
                    {
                        if (task.IsCompletedSuccessfully)
                        {
                            semaphore.TrySetResult(true);
                        }
                        else if (task.IsCanceled)
                        {
                            semaphore.TrySetCanceled();
                        }
                        else if (task.Exception != null)
                        {
                            semaphore.TrySetException(task.Exception);
                        }
                    }));

                await semaphore.Task;
            }

            return new PutDocumentsResponse()
            {
                ProcessedDocumentsCount = request.Documents.Count
            };
        }

        /// <summary>
        /// Chooses between a full Replace and an IncrementPatch. A diff is sent only when patching
        /// is enabled, the document is not a removal, and a cached copy from an earlier write
        /// exists. With the diff, the cached LastUpdateTime is sent as PreviousUpdateTime, and the
        /// UpdateTime the procedure returns decides what is cached afterwards.
        /// </summary>
        protected virtual async Task PutDocument(string indexName, Api.Document apiDocument, bool immediate, CancellationToken cancellation)
        {
            // DisableQueue sends every write through the immediate procedure.
            immediate = immediate || this.Options.DisableQueue;

            Internals.DocumentEntity document;
            DocumentCacheEntry? oldDocumentCacheEntry = null;
            Internals.DocumentPatch? patch = null;

            document = PatchHelper.ConvertApiDocumentToDocumentEntity(apiDocument);

            // A document with no tokens and no holders is a removal. Removals skip the cache
            // lookup and the diff, and they are always sent as Replace.
            var isRemove = apiDocument.Tokens.Length == 0 && apiDocument.Holders.Length == 0;
            if (!Options.DisablePatching && !isRemove)
            {
                oldDocumentCacheEntry = _documentsCache.TryGet(new DocumentCacheKey() { Index = indexName, DocumentId = apiDocument.Id });
                patch = PatchHelper.BuildDiffPatch(document, oldDocumentCacheEntry?.Document);
            }

            // When a cached copy exists but BuildDiffPatch returns null, an empty patch for the id
            // is used instead. The write then still goes out as an IncrementPatch rather than a
            // Replace.
            if(oldDocumentCacheEntry != null && patch == null)
            {
                patch = PatchHelper.CreateEmptyPatch(document.Id);
            }

            using (var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                string documentJson;
                command.CommandTimeout = 120;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, parameterName: "IndexName", parameterValue: indexName);

                // A patch without a cached copy has nothing to be measured against, so the full
                // document is sent as a Replace.
                if (patch != null && oldDocumentCacheEntry != null)
                {
                    AddStringParameter(command, "Command", PutDocumentMode.IncrementPatch.ToString());
                    documentJson = JsonSerializer.Serialize(patch, _jsonSerializerOptions);
                }
                else
                {
                    AddStringParameter(command, "Command", PutDocumentMode.Replace.ToString());
                    documentJson = JsonSerializer.Serialize(document, _jsonSerializerOptions);
                }

                AddJsonParameter(command, "DocumentJson", documentJson);

                if(patch != null && oldDocumentCacheEntry != null)
                {
                    AddDateTimeParameter(command, "PreviousUpdateTime", oldDocumentCacheEntry.LastUpdateTime);
                }
                else
                {
                    AddDateTimeParameter(command, "PreviousUpdateTime", null);
                }

                // Checked after the JSON is built and before the database call, so a cancelled
                // write stops before anything is sent.
                cancellation.ThrowIfCancellationRequested();
                var updateTimeParam = AddDateTimeParameter(command, parameterName: "UpdateTime", null);
                updateTimeParam.Direction = ParameterDirection.InputOutput;

                if(immediate)
                {
                    SetupPutDocumentImmediateCommand(command);
                }
                else
                {
                    SetupPutDocumentToQueueCommand(command);
                }

                // Выполняем запрос
                await command.ExecuteNonQueryAsync(cancellation);

                // When the UpdateTime output comes back null, the document is sent again, once, on
                // the same connection. The resend is a full Replace with no PreviousUpdateTime,
                // through the same immediate or queued procedure.
                var updateTime = this.GetDateTimeParameterValue(updateTimeParam);
                if(updateTime == null)
                {
                    using var retryCommand = connection.CreateCommand();
                    retryCommand.CommandTimeout = 120;
                    retryCommand.CommandType = CommandType.StoredProcedure;

                    AddStringParameter(retryCommand, parameterName: "IndexName", parameterValue: indexName);
                    updateTimeParam = AddDateTimeParameter(retryCommand, parameterName: "UpdateTime", null);
                    updateTimeParam.Direction = ParameterDirection.InputOutput;
                    AddDateTimeParameter(retryCommand, parameterName: "PreviousUpdateTime", null);
                    AddStringParameter(retryCommand, "Command", PutDocumentMode.Replace.ToString());
                    documentJson = JsonSerializer.Serialize(document, _jsonSerializerOptions);
                    AddJsonParameter(retryCommand, "DocumentJson", documentJson);

                    if(immediate)
                    {
                        SetupPutDocumentImmediateCommand(retryCommand);
                    }
                    else
                    {
                        SetupPutDocumentToQueueCommand(retryCommand);
                    }

                    await retryCommand.ExecuteNonQueryAsync(cancellation);
                    updateTime = this.GetDateTimeParameterValue(updateTimeParam);

                    // The queued hook receives the command that produced the final result, which
                    // is the resend when one ran.
                    if(!immediate)
                        OnPutDocumentToQueueCompleted(command: retryCommand);
                }
                else
                {
                    if(!immediate)
                        OnPutDocumentToQueueCompleted(command: command);
                }


                // After a write that returned a time, the full document and that time are cached
                // for the next diff. A removal, or a time that is still null, drops the entry, so
                // the next write for this id is a Replace.
                if(!Options.DisablePatching)
                {
                    if(updateTime != null && !isRemove)
                    {
                        _documentsCache.AddOrReplace(new DocumentCacheEntry()
                        {
                            Document = document,
                            Index = indexName,
                            LastUpdateTime = updateTime.Value,
                        });
                    }
                    else
                    {
                        _documentsCache.Remove(new DocumentCacheKey() { Index = indexName, DocumentId = document.Id });
                    }
                }
            }
        }

        /// <summary>
        /// Overridable hook, called only for queued writes, after the command has run and with that
        /// command. The base implementation does nothing.
        /// </summary>
        protected virtual void OnPutDocumentToQueueCompleted(DbCommand command)
        {

        }

        /// <summary>
        /// Each group's expressions are ORed together, starting from NOT Always as the identity,
        /// and the groups are ANDed onto Always. Groups [a, b] and [c] give Always &amp; (!Always |
        /// a | b) &amp; (!Always | c). No groups leaves Always, which matches every document. Only
        /// this combined filter is used, and the documents of the plain search are returned.
        /// </summary>
        public virtual async Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken)
        {
            var searchRequest = new Api.SearchDocumentsRequest()
            {
                IndexName = request.IndexName,
                Holders = request.Holders,
                SortTokenName = request.SortTokenName,
                SortTokenField = request.SortTokenField,
                SortTokenDirection = request.SortTokenDirection,
                TokensToReturn = request.TokensToReturn,
                StartIndex = request.StartIndex,
                Count = request.Count,
            };

            Query weightsContainer = Query.AllwaysQuery;
            if(request.RankedQueryExpressionGroups != null && request.RankedQueryExpressionGroups.Length > 0)
            {
                foreach(var rankedQueryExpressionGroup in request.RankedQueryExpressionGroups)
                {
                    Query localWeight = !Query.AllwaysQuery;
                    foreach(var item in rankedQueryExpressionGroup.RankedQueryExpressions)
                    {
                        localWeight |= Query.Parse(item.QueryExpression);
                    }
                    weightsContainer &= localWeight;
                }
            }
            searchRequest.QueryExpression = weightsContainer?.ToString();


            var searchResult = await this.SearchDocuments(searchRequest, cancellationToken);
            return new RankedSearchDocumentsResponse() { Documents = searchResult.Documents };
        }

        /// <summary>
        /// Binds the filter, holders, sort and page to the search procedure. A filter that reduces
        /// to NOT Always returns no documents without a database call.
        /// </summary>
        public virtual async Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);
            var indexName = request.IndexName?.ToLower() ?? string.Empty;
            var query = Query.Parse(request.QueryExpression);
            query = Query.TransformToSimpleAndGroupsQuery(query);

            if(query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
            {
                return new SearchDocumentsResponse()
                {
                    Documents = Array.Empty<DocumentInfo>()
                };
            }

            using (var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 30;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, "IndexName", indexName);
                AddUIDsParameter(command, "HoldersList", request.Holders);
                AddConditionsParameter(command, "Conditions", query);
                AddNamesParameter(command, "TokenNames", request.TokensToReturn);
                AddStringParameter(command, parameterName: "SortTokenName", request.SortTokenName);
                // The sort field is sent as the letter name of SortingFieldType; for example,
                // TokenSortField.Number is sent as "I".
                AddStringParameter(command, parameterName: "SortingValueType", ConvertSortingRule(request.SortTokenField)?.ToString());
                // Any direction other than Ascending is sent as false.
                AddBoolParameter(command, parameterName: "AscendingSort", request.SortTokenDirection == SortDirection.Ascending);
                AddIntParameter(command, parameterName: "Start", request.StartIndex);
                AddIntParameter(command, parameterName: "Count", request.Count);
                AddGuidParameter(command, "ProfileUid", ProfileHelper.GetProfileId(request.Holders));

                SetupSearchDocumentsCommand(command);

                var docs = await ExecuteSearchDocumentsCommand(command, cancellation);

                // Unlike LoadDocuments, the tokens returned here carry no TextValue or Terms.
                return new SearchDocumentsResponse()
                {
                    Documents = docs.Select(x => new Api.DocumentInfo()
                    {
                        Id = x.DocumentId,
                        LastUpdateTime = x.LastUpdateTime,
                        Tokens = x.Tokens == null ? Array.Empty<TokenInfo>() : x.Tokens.Select(t => new TokenInfo()
                        {
                            Id = t.TokenId,
                            ValueId = t.ValueId,
                            TokenName = t.TokenName,
                            StringValue = t.StringValue,
                            DecimalValue = t.MoneyValue,
                            GuidValue = t.GuidValue,
                            DateTimeValue = t.DateTimeValue,
                            NumberValue = t.IntegerValue,
                            Statistics = t.Statistics
                        }).ToArray()
                    }).ToArray()
                };
            }
        }

        /// <summary>
        /// Reads up to two result sets. The first holds documents, each with an optional JSON token
        /// column. The optional second set holds token rows keyed by document id, and each row is
        /// appended to its document through the map. A token row whose id is not among the
        /// documents makes the dictionary lookup throw KeyNotFoundException. The documents keep the
        /// order of the first set.
        /// </summary>
        protected virtual async Task<List<SearchDocumentResult>> ExecuteSearchDocumentsCommand(DbCommand command, CancellationToken cancellation)
        {
            var docs = new List<SearchDocumentResult>();
            var map = new Dictionary<Guid, SearchDocumentResult>();

            using var reader = await command.ExecuteReaderAsync(cancellation);

            while(await reader.ReadAsync(cancellation))
            {
                var document = new SearchDocumentResult
                {
                    DocumentId = reader.GetGuid(0),
                    LastUpdateTime = reader.GetDateTime(1)
                };

                docs.Add(document);
                map[document.DocumentId] = document;

                if (reader.FieldCount > 2 && !reader.IsDBNull(2))
                {
                    var json = reader.GetString(2);
                    document.Tokens = JsonSerializer.Deserialize<List<TokenResult>>(json, _jsonSerializerOptions) ?? new List<TokenResult>();
                }
            }

            if (await reader.NextResultAsync(cancellation))
            {
                while(await reader.ReadAsync(cancellation))
                {
                    var docId = reader.GetGuid(0);
                    var doc = map[docId];
                    doc.Tokens ??= new List<TokenResult>();
                    doc.Tokens.Add(new TokenResult()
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

            return docs;
        }

        /// <summary>
        /// Finds token values that match a text pattern across the documents passing
        /// DocumentsFilter. A null TokensRequests returns nothing. An empty one makes Max throw
        /// InvalidOperationException, because Count is the largest Count among the requests.
        /// </summary>
        public virtual async Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            if(request.TokensRequests == null)
            {
                return new SearchTokensResponse()
                {
                    Tokens = Array.Empty<TokenInfo>()
                };
            }

            var indexName = request.IndexName?.ToLower() ?? string.Empty;

            var tokenNames = new TokenNamesWithSortRule();
            foreach(var item in request.TokensRequests)
            {
                tokenNames.Add(item);
            }

            var tokens = new List<TokenResult>();

            var pattern = request.Pattern?.ToLower() ?? string.Empty;
            // The pattern is lowercased and cut to 128 characters for SearchText. The words for
            // SearchTerms come from the full pattern, and SearchTerms cuts each word to 128
            // characters itself.
            var truncatedPattern = Truncate(pattern, 128);

            // For example, "Red Box,red" becomes red, box and red; SearchTerms removes the repeat.
            var patternWords = pattern.Split(_shortPunctuation, StringSplitOptions.RemoveEmptyEntries);
            var searchTerms = new SearchTerms(patternWords);

            var count = request.TokensRequests.Max(x => x.Count);

            var query = Query.Parse(request.DocumentsFilter);
            query = Query.TransformToSimpleAndGroupsQuery(query);

            if(query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
            {
                return new SearchTokensResponse()
                {
                    Tokens = Array.Empty<TokenInfo>()
                };
            }

            using (var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 30;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, "IndexName", indexName);
                AddStringParameter(command, "SearchText", truncatedPattern);
                AddTableParameter(command, "SearchTerms", TableParameterType.SearchTerms, searchTerms);
                AddUIDsParameter(command, "HoldersList", request.Holders);
                AddConditionsParameter(command, "Conditions", query);
                AddTableParameter(command, "TokenNamesWithSortRule", TableParameterType.Sortings, tokenNames);
                AddIntParameter(command, "Count", count);
                AddGuidParameter(command, "ProfileUid", ProfileHelper.GetProfileId(request.Holders));

                SetupSearchTokensByTermCommand(command);

                using(var reader = await command.ExecuteReaderAsync(cancellation))
                {
                    // Columns are read by position: token id, value id, name, string, integer,
                    // money, date-time and guid, then a non-null statistics count.
                    while(await reader.ReadAsync(cancellation))
                    {
                        tokens.Add(new TokenResult()
                        {
                            TokenId = reader.GetInt32(0),
                            ValueId = reader.GetInt64(1),
                            TokenName = reader.GetString(2),
                            StringValue = reader.IsDBNull(3) ? null : reader.GetString(3),
                            IntegerValue = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                            MoneyValue = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                            DateTimeValue = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                            GuidValue = reader.IsDBNull(7) ? null : reader.GetGuid(7),
                            Statistics = reader.GetInt32(8)
                        });
                    }

                    return new SearchTokensResponse()
                    {
                        Tokens = tokens.Select(x => new TokenInfo()
                        {
                            Id = x.TokenId,
                            ValueId = x.ValueId,
                            TokenName = x.TokenName,
                            StringValue = x.StringValue,
                            DecimalValue = x.MoneyValue,
                            GuidValue = x.GuidValue,
                            DateTimeValue = x.DateTimeValue,
                            NumberValue = x.IntegerValue,
                            Statistics = x.Statistics,
                        }).ToArray()

                    };

                }
            }
        }

        /// <summary>
        /// Null, empty and whitespace values come back unchanged; any other value keeps its first
        /// maxLength characters.
        /// </summary>
        private static string? Truncate(string? value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Unmapped fields fall back to K, so the result is never null despite its nullable type.
        /// </summary>
        private static SortingFieldType? ConvertSortingRule(TokenSortField sortField)
        {
            return sortField switch
            {
                TokenSortField.Uid => SortingFieldType.U,
                TokenSortField.Keyword => SortingFieldType.K,
                TokenSortField.String => SortingFieldType.S,
                TokenSortField.DateTime => SortingFieldType.D,
                TokenSortField.Number => SortingFieldType.I,
                TokenSortField.Decimal => SortingFieldType.M,
                _ => SortingFieldType.K
            };
        }

        /// <summary>
        /// DataTable bound as a table parameter of type Sortings, with one row per token request
        /// holding the lowercased name, the sort letter and an ascending flag.
        /// </summary>
        private class TokenNamesWithSortRule : DataTable
        {
            private const string NameColumnName = "Name";
            private const string ValueTypeColumnName = "ValueType";
            private const string AscendingColumnName = "Ascending";

            public TokenNamesWithSortRule()
            {
                this.Columns.Add(NameColumnName, typeof(string));
                this.Columns.Add(ValueTypeColumnName, typeof(string));
                this.Columns.Add(AscendingColumnName, typeof(bool));
            }

            /// <summary>
            /// A null TokenName stays null, and a SortDirection other than Ascending stores false.
            /// </summary>
            internal void Add(Api.TokensRequest tokenRequest)
            {
                this.CreateNewRow(row =>
                {
                    row[NameColumnName] = tokenRequest.TokenName?.ToLower();
                    row[ValueTypeColumnName] = ConvertSortingRule(tokenRequest.SortField)?.ToString();
                    row[AscendingColumnName] = tokenRequest.SortDirection == SortDirection.Ascending;
                });
            }

            private void CreateNewRow(Action<DataRow> action)
            {
                var row = this.NewRow();
                action.Invoke(row);
                this.Rows.Add(row);
            }
        }

        /// <summary>
        /// Lists values of the named tokens across the documents passing DocumentsFilter. It always
        /// starts at offset 0 and returns up to the largest requested Count. TokensRequests must be
        /// non-null and non-empty for the loop and for Max.
        /// </summary>
        public virtual async Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellation)
        {
            await UpdateSchema(cancellation);

            var indexName = request.IndexName?.ToLower();

            var tokenNames = new TokenNamesWithSortRule();
            foreach(var item in request.TokensRequests)
            {
                tokenNames.Add(item);
            }

            var tokens = new List<TokenResult>();

            var query = Query.Parse(request.DocumentsFilter);
            query = Query.TransformToSimpleAndGroupsQuery(query);

            if(query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
            {
                return new TokensByNamesResponse()
                {
                    Tokens = Array.Empty<TokenInfo>()
                };
            }

            using (var connection = await OpenConnection(forSchemaUpdate: false, cancellation))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 30;
                command.CommandType = CommandType.StoredProcedure;

                AddStringParameter(command, parameterName: "IndexName", parameterValue: indexName);
                AddUIDsParameter(command, "HoldersList", request.Holders);
                AddConditionsParameter(command, "Conditions", query);
                AddTableParameter(command, "TokenNamesWithSortRule", TableParameterType.Sortings, tokenNames);
                AddIntParameter(command, "Start", 0);
                AddIntParameter(command, "Count", request.TokensRequests.Max(x => x.Count));
                AddGuidParameter(command, "ProfileUid", ProfileHelper.GetProfileId(request.Holders));

                SetupSearchTokensByNamesCommand(command);

                using (var reader = await command.ExecuteReaderAsync(cancellation))
                {
                    while (await reader.ReadAsync(cancellation))
                    {
                        tokens.Add(new TokenResult()
                        {
                            TokenId = reader.GetInt32(0),
                            ValueId = reader.GetInt64(1),
                            TokenName = reader.GetString(2),
                            StringValue = reader.IsDBNull(3) ? null : reader.GetString(3),
                            IntegerValue = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                            MoneyValue = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                            DateTimeValue = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                            GuidValue = reader.IsDBNull(7) ? null : reader.GetGuid(7),
                            Statistics = reader.GetInt32(8)
                        });
                    }

                }
            }

            return new TokensByNamesResponse()
            {
                Tokens = tokens.Select(x => new TokenInfo()
                {
                    Id = x.TokenId,
                    ValueId = x.ValueId,
                    TokenName = x.TokenName,
                    StringValue = x.StringValue,
                    DecimalValue = x.MoneyValue,
                    GuidValue = x.GuidValue,
                    DateTimeValue = x.DateTimeValue,
                    NumberValue = x.IntegerValue,
                    Statistics = x.Statistics,
                }).ToArray()

            };
        }

        /// <summary>
        /// Weights table for multi-word patterns; fewer than two words leave it empty. Words are
        /// cut to 128 characters and deduplicated in order. Each word gets EqualsWeight 2, and
        /// LikeWeight 1 goes only to the last word, and only when no duplicate was removed. "red
        /// big box" gives red(2,0), big(2,0), box(2,1); "red red box" gives red(2,0), box(2,0).
        /// </summary>
        private class SearchTerms : System.Data.DataTable
        {
            private const string TermColumnName = "Term";
            private const string EqualsWeightColumnName = "EqualsWeight";
            private const string LikeWeightColumnName = "LikeWeight";

            public SearchTerms(string[] terms)
            {
                this.Columns.Add(TermColumnName, typeof(string));
                this.Columns.Add(EqualsWeightColumnName, typeof(int));
                this.Columns.Add(LikeWeightColumnName, typeof(int));
                Add(terms);
            }

            private void Add(string[] terms)
            {
                if (terms.Length < 2)
                    return;

                // Remove duplicate terms
                var uniqueTerms = new List<string>();
                for (int i = 0; i < terms.Length; i++)
                {
                    var term = CutTerm(terms[i]);
                    if (!uniqueTerms.Contains(term))
                    {
                        uniqueTerms.Add(term);
                    }
                }

                for (int i = 0; i < uniqueTerms.Count; i++)
                {
                    var term = uniqueTerms[i];
                    this.Rows.Add(new object[] {
                        term.ToLower(), 2, terms.Length == uniqueTerms.Count && i == uniqueTerms.Count - 1 ? 1 : 0 });
                }
            }

            /// <summary>
            /// Terms of 128 characters or more keep their first 128.
            /// </summary>
            private static string CutTerm(string term)
            {
                return term.Length < 128 ? term : term.Substring(0, 128);
            }
        }

        /// <summary>
        /// Memory cache of the last written document for each index and id. An entry expires after
        /// 5 minutes without access, and expired entries are scanned for at most once every 60
        /// seconds.
        /// </summary>
        private class DocumentsCache
        {
            private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions() { ExpirationScanFrequency = TimeSpan.FromSeconds(60) });

            public DocumentsCache()
            {

            }

            public DocumentCacheEntry? TryGet(DocumentCacheKey key)
            {
                if (this._cache.TryGetValue(key, out DocumentCacheEntry? result))
                {
                    return result;
                }
                return null;
            }

            public void AddOrReplace(DocumentCacheEntry entry)
            {
                // The key is rebuilt from the entry; because DocumentCacheKey is a record, an
                // equal index and id address the same entry.
                this._cache.Set(new DocumentCacheKey { Index = entry.Index, DocumentId = entry.Document.Id }, entry, new MemoryCacheEntryOptions
                {
                    SlidingExpiration = TimeSpan.FromMinutes(5)
                });
            }

            /// <summary>
            /// Removing a key that is not present does nothing.
            /// </summary>
            public void Remove(DocumentCacheKey key)
            {
                var entry = TryGet(key);
                if (entry != null)
                {
                    this._cache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Record equality compares Index and DocumentId, so two keys built separately address the
        /// same cache entry.
        /// </summary>
        public record DocumentCacheKey
        {
            public required string Index { get; init; }

            public Guid DocumentId { get; init; }
        }

        /// <summary>
        /// LastUpdateTime is the UpdateTime the database returned for Document, and it is sent back
        /// as PreviousUpdateTime with the next diff.
        /// </summary>
        private record DocumentCacheEntry
        {
            public required string Index { get; init; }

            public required Internals.DocumentEntity Document { get; init; }

            public DateTime LastUpdateTime { get; init; }
        }

        /// <summary>
        /// Hands out one ProcessingQueue per document id. A queue is kept as long as it is
        /// requested again within 10 minutes, so requests for the same id keep reaching the same
        /// queue.
        /// </summary>
        private class ProcessingQueuePool
        {

            public ProcessingQueue GetQueue(Guid documentId)
            {
                // The factory stores a new queue with a 10-minute sliding expiration and returns
                // it as the cached value.
                return (ProcessingQueue)_cache.GetOrCreate<object>(documentId, x => x.SetValue(new ProcessingQueue()).SetSlidingExpiration(TimeSpan.FromMinutes(10)).Value)!;
            }

            private readonly MemoryCache _cache = new MemoryCache(
                new MemoryCacheOptions() { ExpirationScanFrequency = TimeSpan.FromMinutes(10) });
        }

        /// <summary>
        /// Runs queued work for one document one item at a time on the thread pool. Queue adds the
        /// item and starts a runner when the flag reads 0. The runner claims the flag, drains the
        /// queue while awaiting each item, clears the flag, and checks again for items added in the
        /// meantime.
        /// </summary>
        private class ProcessingQueue
        {
            /// <summary>
            /// Is 1 while a runner is draining and 0 otherwise; it is changed only through
            /// Interlocked.
            /// </summary>
            int _processing = 0;
            public void Queue(Func<Task> taskFactory)
            {
                _queue.Enqueue(taskFactory);
                // CompareExchange with equal values is only an atomic read, and Run is started
                // only when it reads 0.
                if(Interlocked.CompareExchange(ref _processing, 0, 0) == 0)
                    Run();
            }

            private void Run()
            {
                Task.Run(async () =>
                {
                    while (!_queue.IsEmpty)
                    {
                        // Swapping 0 to 1 claims the queue; a result of 1 means another runner
                        // already holds it, so this one exits.
                        if(Interlocked.CompareExchange(ref _processing, 1, 0) == 1)
                            return;

                        while (_queue.TryDequeue(out var taskFactory))
                        {
                            // Awaiting each factory's task before dequeuing the next keeps one
                            // document's items strictly in order. PutDocuments and PatchDocuments
                            // pass factories that return ContinueWith tasks, so a failed write
                            // does not end this loop.
                            await taskFactory().ConfigureAwait(false);
                        }

                        // Clearing the flag before the outer IsEmpty check lets another pass pick
                        // up items enqueued during the drain.
                        Interlocked.Exchange(ref _processing, 0);

                    }
                });
            }

            private readonly ConcurrentQueue<Func<Task>> _queue = new ConcurrentQueue<Func<Task>>();
        }

        /// <summary>
        /// Highest schema version the provider's scripts reach; UpdateSchema upgrades any lower
        /// stored version up to it.
        /// </summary>
        protected abstract int CurrentSchemaVersion { get; }

        /// <summary>
        /// forSchemaUpdate is true for schema creation, upgrade and destruction, and false for
        /// every document and search operation.
        /// </summary>
        protected abstract System.Threading.Tasks.Task<DbConnection> OpenConnection(bool forSchemaUpdate, CancellationToken cancellation);

        protected abstract Task<IReadOnlyList<string>> LoadDestroyEngineScripts(CancellationToken cancellation);

        protected abstract Task<IReadOnlyList<string>> LoadCreateSchemaScripts(CancellationToken cancellation);

        /// <summary>
        /// Returns the scripts that bring the schema to targetVersion; TryUpdateSchema calls it
        /// once for each version it applies.
        /// </summary>
        protected abstract Task<IReadOnlyList<string>> LoadUpgradeSchemaScripts(int targetVersion, CancellationToken cancellation);

        protected abstract void SetupLoadSchemaVersionCommand(DbCommand command);

        /// <summary>
        /// Must set both the type and the value, since AddBoolParameter assigns no value of its
        /// own.
        /// </summary>
        protected abstract void SetupBoolParameterType(DbParameter parameter, bool? parameterValue);

        /// <summary>
        /// Null becomes DBNull, so the procedure receives a database NULL.
        /// </summary>
        protected DbParameter AddStringParameter(DbCommand command, string parameterName, string? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupStringParameterType(parameter);
            parameter.Value = (object?)parameterValue ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected virtual void SetupStringParameterType(DbParameter parameter)
        {
            parameter.DbType = DbType.String;
        }

        protected virtual DbParameter AddLongParameter(DbCommand command, string parameterName, long? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupLongParameterType(parameter);
            parameter.Value = parameterValue.HasValue ? parameterValue : DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected virtual void SetupLongParameterType(DbParameter parameter)
        {
            parameter.DbType = DbType.Int64;
        }

        protected virtual DbParameter AddIntParameter(DbCommand command, string parameterName, int? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupIntParameterType(parameter);
            parameter.Value = parameterValue.HasValue ? parameterValue : DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected virtual void SetupIntParameterType(DbParameter parameter)
        {
            parameter.DbType = DbType.Int32;
        }

        protected virtual DbParameter AddBoolParameter(DbCommand command, string parameterName, bool? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupBoolParameterType(parameter, parameterValue);
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Null becomes DBNull. PutDocument and PatchDocument add UpdateTime this way and then
        /// switch it to InputOutput to read back the time the procedure sets.
        /// </summary>
        protected virtual DbParameter AddDateTimeParameter(DbCommand command, string parameterName, DateTime? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupDateTimeParameterType(parameter);
            parameter.Value = parameterValue.HasValue ? parameterValue.Value : DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected abstract void SetupDateTimeParameterType(DbParameter parameter);

        protected virtual DbParameter AddJsonParameter(DbCommand command, string parameterName, string? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            SetupJsonParameterType(parameter);
            parameter.Value = (object?)parameterValue ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Reads an output date-time value back; PutDocument treats null as the signal to resend a
        /// full Replace.
        /// </summary>
        protected abstract DateTime? GetDateTimeParameterValue(DbParameter parameter);

        protected virtual DbParameter AddGuidParameter(DbCommand command, string parameterName, Guid? parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupGuidParameterType(parameter);
            parameter.Value = parameterValue.HasValue ? parameterValue : DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected abstract void SetupGuidParameterType(DbParameter parameter);

        /// <summary>
        /// The DataTable itself is passed as the value, and tableType lets the provider pick the
        /// matching database table type.
        /// </summary>
        protected virtual DbParameter AddTableParameter(DbCommand command, string parameterName, TableParameterType tableType, DataTable parameterValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            this.SetupTableParameterType(parameter, tableType);
            parameter.Value = parameterValue!;
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected abstract void SetupTableParameterType(DbParameter parameter, TableParameterType tableType);

        protected abstract void SetupJsonParameterType(DbParameter parameter);

        /// <summary>
        /// Only a parameter named exactly "HoldersList" goes through ProfileHelper.Normalize. Any
        /// other id list is passed as given, with null becoming an empty array. The check uses the
        /// name before the "@" prefix is added.
        /// </summary>
        protected DbParameter AddUIDsParameter(DbCommand command, string parameterName, Guid[] guids)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            SetupUIDsParameter(parameter, parameterName == "HoldersList" ? ProfileHelper.Normalize(guids) : (guids ?? Array.Empty<Guid>()));
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected abstract void SetupUIDsParameter(DbParameter parameter, Guid[] guids);

        /// <summary>
        /// Null names become an empty array before the provider binds them.
        /// </summary>
        protected DbParameter AddNamesParameter(DbCommand command, string parameterName, string[] names)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            SetupNamesParameter(parameter, names ?? Array.Empty<string>());
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected abstract void SetupNamesParameter(DbParameter parameter, string[] names);

        /// <summary>
        /// Every caller here passes a query already flattened by TransformToSimpleAndGroupsQuery,
        /// and the provider decides how it is bound.
        /// </summary>
        protected DbParameter AddConditionsParameter(DbCommand command, string parameterName, Query query)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = GuardParameterName(parameterName);
            SetupConditionsParameter(parameter, query);
            command.Parameters.Add(parameter);
            return parameter;
        }

        protected abstract void SetupConditionsParameter(DbParameter parameter, Query query);

        /// <summary>
        /// Each Setup...Command hook runs after the base has set the command type, the timeout and
        /// the parameters. The base never sets CommandText, so the hook must supply the procedure
        /// to run.
        /// </summary>
        protected abstract void SetupCountDocumentsCommand(DbCommand command);

        protected abstract void SetupDropIndexCommand(DbCommand command);

        protected abstract void SetupGetIndexStateCommand(DbCommand command);

        protected abstract void SetupLoadDocumentsCommand(DbCommand command);

        protected abstract void SetupPatchDocumentImmediateCommand(DbCommand command);

        protected abstract void SetupPutDocumentToQueueCommand(DbCommand command);

        protected abstract void SetupPutDocumentImmediateCommand(DbCommand command);

        protected abstract void SetupSearchDocumentsCommand(DbCommand command);

        protected abstract void SetupSearchTokensByTermCommand(DbCommand command);

        protected abstract void SetupSearchTokensByNamesCommand(DbCommand command);

        protected virtual string GuardParameterName(string parameterName)
        {
            if(!parameterName.StartsWith("@"))
            {
                return $"@{parameterName}";
            }
            return parameterName;
        }

        /// <summary>
        /// Sent by name in the Command parameter. Replace carries the whole document,
        /// IncrementPatch carries a diff against the cached copy together with its
        /// PreviousUpdateTime, and Patch carries a patch built by the caller.
        /// </summary>
        enum PutDocumentMode
        {
            Replace,
            IncrementPatch,
            Patch
        }
    }
}
