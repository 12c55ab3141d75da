-- Drops the search engine's schema with all its data.
drop schema if exists search_engine cascade;
-- END QUERY
