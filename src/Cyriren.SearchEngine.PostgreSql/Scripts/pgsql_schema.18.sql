-- Search engine schema, version 18. Each part ends at an "END QUERY" line and runs as one command.
create schema search_engine;
-- END QUERY
create table search_engine."Indexes" (
    "Id" serial primary key,
    "Name" text not null unique,
    "ScheduledCount" bigint not null default 0,
    "ProcessedCount" bigint not null default 0);

create table search_engine."Holders" (
    "Id" serial primary key,
    "Uid" uuid not null unique);

create table search_engine."Documents" (
    "Id" serial primary key,
    "IndexId" int not null references search_engine."Indexes" on delete cascade,
    "Uid" uuid not null,
    "LastUpdateTime" timestamp not null,
    unique ("IndexId", "Uid"));

-- A public document is bound to the public holder (the empty uuid).
create table search_engine."DocumentHolders" (
    "DocumentId" int not null references search_engine."Documents" on delete cascade,
    "HolderId" int not null references search_engine."Holders",
    primary key ("DocumentId", "HolderId"));

create table search_engine."TokenDefinitions" (
    "Id" serial primary key,
    "IndexId" int not null references search_engine."Indexes" on delete cascade,
    "Name" text not null,
    unique ("IndexId", "Name"));

-- A token is shared by the documents that hold the same values.
create table search_engine."Tokens" (
    "Id" serial primary key,
    "TokenDefinitionId" int not null references search_engine."TokenDefinitions" on delete cascade,
    "ValueId" bigint not null,
    "StringValue" text,
    "IntegerValue" bigint,
    "MoneyValue" money,
    "DateTimeValue" timestamp,
    "GuidValue" uuid,
    "TextValue" text,
    textvalue_tsvector tsvector,
    number_search_version int not null default 0,
    "ValuesHash" uuid);
create index on search_engine."Tokens" ("TokenDefinitionId", "ValueId", "ValuesHash");
create index on search_engine."Tokens" using gin (textvalue_tsvector);

create table search_engine."Terms" (
    "TokenId" int not null references search_engine."Tokens" on delete cascade,
    "StringValue" text not null,
    primary key ("TokenId", "StringValue"));

-- HolderId null binds the token for every holder of the document.
create table search_engine."DocumentTokens" (
    "DocumentId" int not null references search_engine."Documents" on delete cascade,
    "TokenId" int not null references search_engine."Tokens" on delete cascade,
    "HolderId" int references search_engine."Holders");
create unique index on search_engine."DocumentTokens" ("DocumentId", "TokenId", coalesce("HolderId", 0));
create index on search_engine."DocumentTokens" ("TokenId");

-- The documents queue.
create table search_engine."DocumentMessages" (
    "Id" bigserial primary key,
    "IndexName" text not null,
    "DocumentUid" uuid not null,
    "Command" text not null,
    "DocumentJson" jsonb not null,
    "PreviousUpdateTime" timestamp,
    "UpdateTime" timestamp not null);
create index on search_engine."DocumentMessages" ("IndexName", "DocumentUid");

create type search_engine.conditions as (
    "GroupNo" int, "TokenId" int, "ValueId" bigint, "Guid" uuid, "Name" text, "Text" text, "String" text,
    "Integer1" bigint, "Integer2" bigint, "Money1" money, "Money2" money,
    "DateTime1" timestamp, "DateTime2" timestamp, "Predicate1" text, "Predicate2" text);
-- END QUERY
create function search_engine."GetSchemaVersion"() returns int language sql immutable as $$ select 18 $$;
-- END QUERY
create function search_engine."JsonItems"(items jsonb) returns setof text language sql immutable as $$
    select jsonb_array_elements_text(case when jsonb_typeof(items) = 'array' then items else '[]' end) $$;
-- END QUERY
create function search_engine."HolderIds"(holders uuid[]) returns int[] language sql stable as $$
    select array(select "Id" from search_engine."Holders" where "Uid" = any(holders)) $$;
-- END QUERY
create function search_engine."HolderId"(holder uuid) returns int language sql as $$
    insert into search_engine."Holders"("Uid") values (holder)
    on conflict ("Uid") do update set "Uid" = excluded."Uid" returning "Id" $$;
-- END QUERY
create function search_engine."IndexId"(indexname text) returns int language sql as $$
    insert into search_engine."Indexes"("Name") values (lower(indexname))
    on conflict ("Name") do update set "Name" = excluded."Name" returning "Id" $$;
-- END QUERY
create function search_engine."TokenDefinitionId"(idx int, name text) returns int language sql as $$
    insert into search_engine."TokenDefinitions"("IndexId", "Name") values (idx, lower(name))
    on conflict ("IndexId", "Name") do update set "Name" = excluded."Name" returning "Id" $$;
-- END QUERY
-- The token of these values (PatchHelper's JSON names), made when missing; found by the hash of its stored values.
create function search_engine."TokenId"(idx int, token jsonb) returns int language plpgsql as $$
declare
    definition int := search_engine."TokenDefinitionId"(idx, token->>'Name');
    terms text[] := array(select distinct x collate "C" from search_engine."JsonItems"(token->'Terms') x order by 1);
    hash uuid := md5(jsonb_build_array(token->>'String', (token->>'Int')::bigint, (token->>'Money')::numeric::money::numeric,
        (token->>'DateTime')::timestamp, (token->>'Guid')::uuid, token->>'Text', terms)::text)::uuid;
    id int;
begin
    select t."Id" into id from search_engine."Tokens" t
    where t."TokenDefinitionId" = definition and t."ValueId" = (token->>'ValueId')::bigint and t."ValuesHash" = hash
      and t."StringValue" is not distinct from token->>'String'
      and t."IntegerValue" is not distinct from (token->>'Int')::bigint
      and t."MoneyValue" is not distinct from (token->>'Money')::numeric::money
      and t."DateTimeValue" is not distinct from (token->>'DateTime')::timestamp
      and t."GuidValue" is not distinct from (token->>'Guid')::uuid
      and t."TextValue" is not distinct from token->>'Text'
      and array(select te."StringValue" collate "C" from search_engine."Terms" te where te."TokenId" = t."Id" order by 1) = terms
    limit 1;
    if id is null then
        insert into search_engine."Tokens"("TokenDefinitionId", "ValueId", "StringValue", "IntegerValue", "MoneyValue",
            "DateTimeValue", "GuidValue", "TextValue", textvalue_tsvector, number_search_version, "ValuesHash")
        values (definition, (token->>'ValueId')::bigint, token->>'String', (token->>'Int')::bigint,
            (token->>'Money')::numeric::money, (token->>'DateTime')::timestamp, (token->>'Guid')::uuid, token->>'Text',
            case when token->>'Text' is not null then to_tsvector('russian', token->>'Text')
                || array_to_tsvector(array(select search_engine."JsonItems"(token->'NumberSearchLexemes'))) end, 1, hash)
        returning "Id" into id;
        insert into search_engine."Terms"("TokenId", "StringValue") select id, unnest(terms);
    end if;
    return id;
end $$;
-- END QUERY
create function search_engine."Bind"(document int, token int, holder text) returns void language sql as $$
    insert into search_engine."DocumentTokens"("DocumentId", "TokenId", "HolderId")
    values (document, token, case when holder is not null then search_engine."HolderId"(holder::uuid) end)
    on conflict do nothing $$;
-- END QUERY
create function search_engine."Unbind"(document int, token int, holder text) returns void language sql as $$
    delete from search_engine."DocumentTokens" dt
    where dt."DocumentId" = document and dt."TokenId" = token
      and dt."HolderId" is not distinct from (select h."Id" from search_engine."Holders" h where h."Uid" = holder::uuid) $$;
-- END QUERY
-- Applies a Replace, IncrementPatch or Patch command; answers the new update time, or null when an increment patch is stale.
create function search_engine."ApplyDocument"(indexname text, command text, documentjson jsonb,
    previousupdatetime timestamp, updatetime timestamp) returns timestamp language plpgsql as $$
declare
    idx int := search_engine."IndexId"(indexname);
    uid uuid := (documentjson->>'Id')::uuid;
    document int;
    stored timestamp;
    holders uuid[];
    token jsonb;
    tokenid int;
    definition int;
begin
    select d."Id", d."LastUpdateTime" into document, stored from search_engine."Documents" d
    where d."IndexId" = idx and d."Uid" = uid for update;
    if command = 'IncrementPatch' and (document is null or stored is distinct from previousupdatetime) then
        return null;
    end if;
    updatetime := greatest(coalesce(updatetime, clock_timestamp()::timestamp), stored + interval '1 microsecond');
    if command = 'Replace' and jsonb_array_length(documentjson->'Holders') = 0 and jsonb_array_length(documentjson->'Tokens') = 0 then
        delete from search_engine."Documents" where "Id" = document;
        return updatetime;
    end if;
    if document is null then
        insert into search_engine."Documents"("IndexId", "Uid", "LastUpdateTime") values (idx, uid, updatetime)
        returning "Id" into document;
    else
        update search_engine."Documents" set "LastUpdateTime" = updatetime where "Id" = document;
    end if;

    -- The document's holders; none stands for the public holder.
    if command = 'Replace' or jsonb_typeof(documentjson->'Holders') = 'array' then
        holders := array(select search_engine."JsonItems"(documentjson->'Holders')::uuid);
    else
        holders := array(select h."Uid" from search_engine."DocumentHolders" dh
            join search_engine."Holders" h on h."Id" = dh."HolderId" where dh."DocumentId" = document);
        if holders = array['00000000-0000-0000-0000-000000000000'::uuid] then
            holders := '{}';
        end if;
        holders := array(select x from unnest(holders) x
            where x <> all(array(select search_engine."JsonItems"(documentjson->'RemovedHolders')::uuid))
            union select search_engine."JsonItems"(documentjson->'AddedHolders')::uuid);
    end if;
    if cardinality(holders) = 0 then
        holders := array['00000000-0000-0000-0000-000000000000'::uuid];
    end if;
    delete from search_engine."DocumentHolders" where "DocumentId" = document;
    insert into search_engine."DocumentHolders"("DocumentId", "HolderId")
    select distinct document, search_engine."HolderId"(x) from unnest(holders) x;

    if command = 'Replace' then
        delete from search_engine."DocumentTokens" where "DocumentId" = document;
    end if;
    for token in select jsonb_array_elements(coalesce(nullif(documentjson->'Tokens', 'null'), '[]')) loop
        tokenid := search_engine."TokenId"(idx, token);
        if command <> 'Replace' then
            -- Bindings of the token's previous values move to the new values.
            definition := (select t."TokenDefinitionId" from search_engine."Tokens" t where t."Id" = tokenid);
            insert into search_engine."DocumentTokens"("DocumentId", "TokenId", "HolderId")
            select dt."DocumentId", tokenid, dt."HolderId" from search_engine."DocumentTokens" dt
            join search_engine."Tokens" t on t."Id" = dt."TokenId"
            where dt."DocumentId" = document and t."Id" <> tokenid and t."ValueId" = (token->>'ValueId')::bigint
              and t."TokenDefinitionId" = definition
            on conflict do nothing;
            delete from search_engine."DocumentTokens" dt using search_engine."Tokens" t
            where t."Id" = dt."TokenId" and dt."DocumentId" = document and t."Id" <> tokenid
              and t."ValueId" = (token->>'ValueId')::bigint and t."TokenDefinitionId" = definition;
        end if;
        if command = 'IncrementPatch' then
            if jsonb_typeof(token->'AddedHolders') = 'array' then
                perform search_engine."Bind"(document, tokenid, x) from search_engine."JsonItems"(token->'AddedHolders') x;
            else
                perform search_engine."Bind"(document, tokenid, null);
            end if;
            if jsonb_typeof(token->'RemovedHolders') = 'array' then
                perform search_engine."Unbind"(document, tokenid, x) from search_engine."JsonItems"(token->'RemovedHolders') x;
            else
                perform search_engine."Unbind"(document, tokenid, null);
            end if;
        else
            delete from search_engine."DocumentTokens" where "DocumentId" = document and "TokenId" = tokenid;
            if coalesce(jsonb_array_length(nullif(token->'Holders', 'null')), 0) = 0 then
                perform search_engine."Bind"(document, tokenid, null);
            else
                perform search_engine."Bind"(document, tokenid, x) from search_engine."JsonItems"(token->'Holders') x;
            end if;
        end if;
    end loop;
    return updatetime;
end $$;
-- END QUERY
create procedure search_engine."PutDocument2"(indexname text, command text, documentjson jsonb,
    previousupdatetime timestamp, inout updatetime timestamp default null) language plpgsql as $$
begin
    updatetime := search_engine."ApplyDocument"(indexname, command, documentjson, previousupdatetime, null);
end $$;
-- END QUERY
create procedure search_engine."PutDocument.CreateMessage"(inout isprocessinginprogress boolean, indexname text, command text,
    documentjson jsonb, previousupdatetime timestamp, inout updatetime timestamp default null) language plpgsql as $$
declare
    idx int := search_engine."IndexId"(indexname);
    uid uuid := (documentjson->>'Id')::uuid;
    latest timestamp;
begin
    perform pg_advisory_xact_lock(hashtext(lower(indexname) || uid::text));
    latest := coalesce(
        (select max(m."UpdateTime") from search_engine."DocumentMessages" m where m."IndexName" = lower(indexname) and m."DocumentUid" = uid),
        (select d."LastUpdateTime" from search_engine."Documents" d where d."IndexId" = idx and d."Uid" = uid));
    isprocessinginprogress := false;
    if command = 'IncrementPatch' and latest is distinct from previousupdatetime then
        updatetime := null;
        return;
    end if;
    updatetime := greatest(clock_timestamp()::timestamp, latest + interval '1 microsecond');
    insert into search_engine."DocumentMessages"("IndexName", "DocumentUid", "Command", "DocumentJson", "PreviousUpdateTime", "UpdateTime")
    values (lower(indexname), uid, command, documentjson, previousupdatetime, updatetime);
    update search_engine."Indexes" set "ScheduledCount" = "ScheduledCount" + 1 where "Id" = idx;
    perform pg_notify('put_document', lower(indexname));
end $$;
-- END QUERY
-- Applies the queued commands in order, one transaction each, until the queue has stayed empty for a quarter second
-- (a message queued while this call ends finds it still in progress, and the caller starts no other).
create procedure search_engine."PutDocument.ProcessMessages"(processid text) language plpgsql as $$
declare
    message search_engine."DocumentMessages";
    idle int := 0;
begin
    loop
        perform pg_advisory_xact_lock(1346847283);
        select * into message from search_engine."DocumentMessages" order by "Id" limit 1;
        if message is null then
            exit when idle = 5;
            idle := idle + 1;
            commit;
            perform pg_sleep(0.05);
            continue;
        end if;
        idle := 0;
        begin
            perform search_engine."ApplyDocument"(message."IndexName", message."Command", message."DocumentJson",
                message."PreviousUpdateTime", message."UpdateTime");
        exception when others then
            raise warning 'search_engine: message % of process % skipped: %', message."Id", processid, sqlerrm;
        end;
        delete from search_engine."DocumentMessages" where "Id" = message."Id";
        update search_engine."Indexes" set "ProcessedCount" = "ProcessedCount" + 1 where "Name" = message."IndexName";
        commit;
    end loop;
end $$;
-- END QUERY
-- Whether a value lies between the bounds, each included or not.
create function search_engine."InRange"(value anycompatible, low anycompatible, high anycompatible, lowincluded boolean,
    highincluded boolean) returns boolean language sql immutable as $$
    select case when lowincluded then value >= low else value > low end
       and case when highincluded then value <= high else value < high end $$;
-- END QUERY
-- The index's documents the holders see that meet every group of conditions (a group: any of its conditions), found
-- from the token side: each condition's tokens and their visible bindings; a negated predicate (the document has no
-- such token) takes the visible documents less those, and Nnul the documents that have the token. A condition's
-- lower-cased predicate, text query, bounds and token definition are worked out once, not for each token. Planned on
-- its own and without JIT, whose compiling costs a search more than it saves.
create function search_engine."MatchDocuments"(indexname text, hids int[], conditions search_engine.conditions[])
returns setof int language sql stable set jit = off as $$
    with visible as (
        select d."Id" as id from search_engine."Documents" d
        join search_engine."Indexes" i on i."Id" = d."IndexId"
        where i."Name" = lower(indexname)
          and exists (select 1 from search_engine."DocumentHolders" dh where dh."DocumentId" = d."Id" and dh."HolderId" = any(hids))),
    c as (select x.*, row_number() over () as n, lower(x."Predicate1") as p, plainto_tsquery('russian', x."Text") as query,
              lower(x."Predicate1") like '%gte' as lowincluded, lower(x."Predicate2") = 'lte' as highincluded,
              (select td."Id" from search_engine."TokenDefinitions" td join search_engine."Indexes" i on i."Id" = td."IndexId"
               where i."Name" = lower(indexname) and td."Name" = lower(x."Name")) as definition
          from unnest(conditions) x),
    tokens as (
        select c.n, c."GroupNo" as g, c.p, t."Id" as id from c join search_engine."Tokens" t on t."TokenDefinitionId" = c.definition
        where case
            when c.p in ('ht', 'nht') then coalesce(t."Id" = c."TokenId", false) or coalesce(t."ValueId" = c."ValueId", false)
            when c.p in ('hts', 'nhts', 'null', 'nnul') then true
            when c.p in ('cnts', 'ncnt') then coalesce(t.textvalue_tsvector @@ c.query, false)
                or coalesce(c."String" = any(tsvector_to_array(t.textvalue_tsvector)), false)
                or (t."TextValue" is null and exists (select 1 from search_engine."Terms" te
                    where te."TokenId" = t."Id" and starts_with(te."StringValue", lower(c."Text"))))
            when c.p in ('eq', 'neq') then
                coalesce(t."StringValue" = c."String", t."IntegerValue" = c."Integer1", t."MoneyValue" = c."Money1",
                    t."DateTimeValue" = c."DateTime1", t."GuidValue" = c."Guid", false)
            else coalesce(search_engine."InRange"(t."IntegerValue", c."Integer1", c."Integer2", c.lowincluded, c.highincluded),
                search_engine."InRange"(t."MoneyValue", c."Money1", c."Money2", c.lowincluded, c.highincluded),
                search_engine."InRange"(t."DateTimeValue", c."DateTime1", c."DateTime2", c.lowincluded, c.highincluded), false)
        end),
    found as (
        select tk.n, tk.g, tk.p, dt."DocumentId" as id from tokens tk
        join search_engine."DocumentTokens" dt on dt."TokenId" = tk.id
        where dt."HolderId" is null or dt."HolderId" = any(hids)),
    groups as (
        select f.g, f.id from found f where f.p not like 'n%' or f.p = 'nnul'
        union
        select c."GroupNo", x.id from c, lateral (select v.id from visible v except select f.id from found f where f.n = c.n) x
        where c.p like 'n%' and c.p <> 'nnul')
    select v.id from visible v where coalesce(cardinality(conditions), 0) = 0
    union all
    select gr.id from groups gr
    where exists (select 1 from search_engine."DocumentHolders" dh where dh."DocumentId" = gr.id and dh."HolderId" = any(hids))
    group by gr.id having count(*) = (select count(distinct x."GroupNo") from unnest(conditions) x) $$;
-- END QUERY
-- A token's sort key by value type (U, K, S, D, M, I), ordered with collation "C".
create function search_engine."SortKey"(t search_engine."Tokens", kind text) returns text language sql immutable as $$
    select case kind
        when 'K' then lower(t."StringValue")
        when 'S' then t."StringValue"
        when 'U' then t."GuidValue"::text
        when 'D' then to_char(t."DateTimeValue", 'YYYY-MM-DD"T"HH24:MI:SS.US')
        when 'M' then lpad(((t."MoneyValue"::numeric + 92233720368547758.08) * 100)::numeric(30, 0)::text, 20, '0')
        when 'I' then lpad((t."IntegerValue"::numeric + 9223372036854775808)::text, 20, '0')
    end $$;
-- END QUERY
create procedure search_engine."SearchDocuments2"(indexname text, holderslist uuid[], conditions search_engine.conditions[],
    tokennames varchar[], sorttokenname text, sortingvaluetype text, ascendingsort boolean, start int, count int, profileuid uuid,
    inout cursor_documents refcursor default null, inout cursor_tokens refcursor default null) language plpgsql as $$
declare
    hids int[] := search_engine."HolderIds"(holderslist);
    ids int[];
begin
    ids := array(
        select m.id from search_engine."MatchDocuments"(indexname, hids, conditions) m(id)
        left join lateral (
            select case when ascendingsort then min(k.key) else max(k.key) end as key
            from (select search_engine."SortKey"(t, sortingvaluetype) collate "C" as key
                  from search_engine."DocumentTokens" dt
                  join search_engine."Tokens" t on t."Id" = dt."TokenId"
                  join search_engine."TokenDefinitions" td on td."Id" = t."TokenDefinitionId"
                  where dt."DocumentId" = m.id and (dt."HolderId" is null or dt."HolderId" = any(hids))
                    and td."Name" = lower(sorttokenname)) k) s on true
        order by s.key is null, case when ascendingsort then s.key end, case when not ascendingsort then s.key end desc, m.id desc
        offset greatest(start, 0) limit greatest(count, 0));
    open cursor_documents for
        select d."Uid", d."LastUpdateTime" from unnest(ids) with ordinality o(id, n)
        join search_engine."Documents" d on d."Id" = o.id order by o.n;
    open cursor_tokens for
        select distinct on (o.n, td."Name", t."Id") d."Uid", t."Id", t."ValueId", td."Name", t."StringValue", t."IntegerValue",
            t."MoneyValue", t."DateTimeValue", t."GuidValue"
        from unnest(ids) with ordinality o(id, n)
        join search_engine."Documents" d on d."Id" = o.id
        join search_engine."DocumentTokens" dt on dt."DocumentId" = d."Id" and (dt."HolderId" is null or dt."HolderId" = any(hids))
        join search_engine."Tokens" t on t."Id" = dt."TokenId"
        join search_engine."TokenDefinitions" td on td."Id" = t."TokenDefinitionId"
        where td."Name" = any(array(select lower(x) from unnest(tokennames) x))
        order by o.n, td."Name", t."Id";
end $$;
-- END QUERY
create function search_engine."CountDocuments2"(indexname text, holderslist uuid[], conditions search_engine.conditions[], profileuid uuid)
returns int language sql stable as $$
    select count(*)::int from search_engine."MatchDocuments"(indexname, search_engine."HolderIds"(holderslist), conditions) $$;
-- END QUERY
create function search_engine."LoadDocuments2"(indexname text, holderslist uuid[], documentsids uuid[], tokennames varchar[],
    profileuid uuid, fullmode boolean)
returns table ("Uid" uuid, "LastUpdateTime" timestamp, "Tokens" text) language sql stable as $$
    with h as (select search_engine."HolderIds"(holderslist) as hids)
    select d."Uid", d."LastUpdateTime", (
        select coalesce(jsonb_agg(jsonb_build_object('TokenId', t."Id", 'ValueId', t."ValueId", 'TokenName', td."Name",
            'StringValue', t."StringValue", 'IntegerValue', t."IntegerValue", 'MoneyValue', t."MoneyValue"::numeric,
            'DateTimeValue', t."DateTimeValue", 'GuidValue', t."GuidValue", 'TextValue', t."TextValue",
            'Terms', case when fullmode then array(select te."StringValue" from search_engine."Terms" te
                where te."TokenId" = t."Id" order by te."StringValue" collate "C") end,
            'Statistics', 0) order by td."Name", t."Id"), '[]')::text
        from search_engine."Tokens" t
        join search_engine."TokenDefinitions" td on td."Id" = t."TokenDefinitionId"
        where td."Name" = any(array(select lower(x) from unnest(tokennames) x))
          and exists (select 1 from search_engine."DocumentTokens" dt where dt."DocumentId" = d."Id" and dt."TokenId" = t."Id"
              and (dt."HolderId" is null or dt."HolderId" = any(h.hids))))
    from search_engine."Documents" d
    join search_engine."Indexes" i on i."Id" = d."IndexId", h
    where i."Name" = lower(indexname) and d."Uid" = any(documentsids)
      and exists (select 1 from search_engine."DocumentHolders" dh where dh."DocumentId" = d."Id" and dh."HolderId" = any(h.hids))
    order by d."Id" $$;
-- END QUERY
create function search_engine."TermWeight"(token int, searchtext text, searchterms jsonb) returns int language sql stable as $$
    select case
        when searchtext is null and searchterms is null then 1
        when coalesce(jsonb_array_length(searchterms), 0) = 0 then (
            select case when exists (select 1 from search_engine."Terms" te where te."TokenId" = t."Id" and te."StringValue" = searchtext) then 2
                        when exists (select 1 from search_engine."Terms" te where te."TokenId" = t."Id" and starts_with(te."StringValue", coalesce(searchtext, '')))
                          or t.textvalue_tsvector @@ plainto_tsquery('russian', searchtext) then 1
                        else 0 end
            from search_engine."Tokens" t where t."Id" = token)
        else (select case when bool_and(w > 0) then sum(w)::int else 0 end from (
            select case when exists (select 1 from search_engine."Terms" te where te."TokenId" = t."Id" and te."StringValue" = r->>'Term')
                            then (r->>'EqualsWeight')::int
                        when (r->>'LikeWeight')::int = 1 and exists (select 1 from search_engine."Terms" te
                            where te."TokenId" = t."Id" and starts_with(te."StringValue", r->>'Term')) then 1
                        when t.textvalue_tsvector @@ plainto_tsquery('russian', r->>'Term') then 1
                        else 0 end as w
            from jsonb_array_elements(searchterms) r, search_engine."Tokens" t where t."Id" = token) x)
    end $$;
-- END QUERY
-- The tokens of the named definitions on the documents the holders see that meet the conditions, with a weight each.
create function search_engine."RankTokens"(indexname text, holderslist uuid[], conditions search_engine.conditions[],
    tokennameswithsortrule jsonb, weight jsonb)
returns table (id int, name text, kind text, ascending boolean, statistics int, weight int) language sql stable as $$
    with h as (select search_engine."HolderIds"(holderslist) as hids),
    rules as (select lower(r->>'Name') as name, coalesce(r->>'ValueType', 'K') as kind, coalesce((r->>'Ascending')::boolean, true) as ascending
              from jsonb_array_elements(tokennameswithsortrule) r),
    tokens as (select t."Id" as id, rules.name, rules.kind, rules.ascending, count(distinct dt."DocumentId")::int as statistics
        from h, search_engine."MatchDocuments"(indexname, h.hids, conditions) m(id)
        join search_engine."DocumentTokens" dt on dt."DocumentId" = m.id
        join search_engine."Tokens" t on t."Id" = dt."TokenId"
        join search_engine."TokenDefinitions" td on td."Id" = t."TokenDefinitionId"
        join rules on rules.name = td."Name"
        where dt."HolderId" is null or dt."HolderId" = any(h.hids)
        group by t."Id", rules.name, rules.kind, rules.ascending)
    select tokens.*, search_engine."TermWeight"(tokens.id, weight->>'SearchText', weight->'SearchTerms') from tokens $$;
-- END QUERY
create function search_engine."SearchTokensByTypes2"(indexname text, holderslist uuid[], conditions search_engine.conditions[],
    tokennameswithsortrule jsonb, start int, count int, profileuid uuid)
returns table ("Id" int, "ValueId" bigint, "Name" text, "StringValue" text, "IntegerValue" bigint, "MoneyValue" money,
    "DateTimeValue" timestamp, "GuidValue" uuid, "Statistics" int) language sql stable as $$
    select t."Id", t."ValueId", r.name, t."StringValue", t."IntegerValue", t."MoneyValue", t."DateTimeValue", t."GuidValue", r.statistics
    from (select r.*, row_number() over (partition by r.name
              order by case when r.ascending then search_engine."SortKey"(t, r.kind) collate "C" end nulls last,
                       case when not r.ascending then search_engine."SortKey"(t, r.kind) collate "C" end desc nulls last, r.id) as n
          from search_engine."RankTokens"(indexname, holderslist, conditions, tokennameswithsortrule, '{}') r
          join search_engine."Tokens" t on t."Id" = r.id) r
    join search_engine."Tokens" t on t."Id" = r.id
    where r.n > greatest(start, 0) and r.n <= greatest(start, 0) + count
    order by r.name, r.n $$;
-- END QUERY
create function search_engine."SearchTokensByTerm2"(indexname text, searchtext text, searchterms jsonb, holderslist uuid[],
    conditions search_engine.conditions[], tokennameswithsortrule jsonb, count int, profileuid uuid)
returns table ("Id" int, "ValueId" bigint, "Name" text, "StringValue" text, "IntegerValue" bigint, "MoneyValue" money,
    "DateTimeValue" timestamp, "GuidValue" uuid, "Statistics" int) language sql stable as $$
    select t."Id", t."ValueId", r.name, t."StringValue", t."IntegerValue", t."MoneyValue", t."DateTimeValue", t."GuidValue", r.statistics
    from (select r.*, row_number() over (partition by r.name order by r.weight desc,
              case when r.ascending then search_engine."SortKey"(t, r.kind) collate "C" end nulls last,
              case when not r.ascending then search_engine."SortKey"(t, r.kind) collate "C" end desc nulls last, r.id) as n
          from search_engine."RankTokens"(indexname, holderslist, conditions, tokennameswithsortrule,
              jsonb_build_object('SearchText', coalesce(searchtext, ''), 'SearchTerms', searchterms)) r
          join search_engine."Tokens" t on t."Id" = r.id
          where r.weight > 0) r
    join search_engine."Tokens" t on t."Id" = r.id
    where r.n <= count
    order by r.weight desc, r.name, r.n $$;
-- END QUERY
create function search_engine."GetIndexInfo"(indexname text)
returns table ("Name" text, "ScheduledCount" bigint, "ProcessedCount" bigint, "TotalCount" int) language sql stable as $$
    select i."Name", i."ScheduledCount", i."ProcessedCount",
        (select count(*) from search_engine."Documents" d where d."IndexId" = i."Id")::int
    from search_engine."Indexes" i where i."Name" like indexname order by i."Name" $$;
-- END QUERY
create function search_engine."GetIndexInfo.Tokens"(indexname text, showtokens boolean)
returns table ("IndexName" text, "TokenName" text, "TotalCount" int, "TotalLinks" int) language sql stable as $$
    select i."Name", td."Name", count(distinct dt."TokenId")::int, count(dt."TokenId")::int
    from search_engine."Indexes" i
    join search_engine."TokenDefinitions" td on td."IndexId" = i."Id"
    left join search_engine."Tokens" t on t."TokenDefinitionId" = td."Id"
    left join search_engine."DocumentTokens" dt on dt."TokenId" = t."Id"
    where showtokens and i."Name" like indexname
    group by i."Name", td."Name" order by i."Name", td."Name" $$;
-- END QUERY
create procedure search_engine."RemoveIndex"(indexname text) language sql as $$
    delete from search_engine."DocumentMessages" where "IndexName" = lower(indexname);
    delete from search_engine."Indexes" where "Name" = lower(indexname);
$$;
-- END QUERY
