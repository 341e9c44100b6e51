-- Stands in for SQL Server's sys catalog views, on PostgreSQL.
CREATE SCHEMA IF NOT EXISTS sys;
CREATE OR REPLACE VIEW sys.schemas AS SELECT oid AS schema_id, nspname::text AS name FROM pg_namespace;
CREATE OR REPLACE VIEW sys.objects AS
SELECT o.*, (s.name IN ('pg_catalog', 'information_schema', 'sys'))::int AS is_ms_shipped
FROM (SELECT oid AS object_id, relnamespace AS schema_id, relname::text AS name, CASE relkind WHEN 'r' THEN 'U' ELSE 'V' END AS type
      FROM pg_class WHERE relkind IN ('r', 'v')
      UNION ALL
      SELECT oid, pronamespace, proname::text, CASE prokind WHEN 'p' THEN 'P' ELSE 'FN' END FROM pg_proc WHERE prokind IN ('f', 'p')) o
JOIN sys.schemas s USING (schema_id);
CREATE OR REPLACE VIEW sys.sql_modules AS
SELECT object_id, CASE type WHEN 'V' THEN 'CREATE VIEW ' || quote_ident(s.name) || '.' || quote_ident(o.name) || ' AS' || pg_get_viewdef(object_id)
       ELSE pg_get_functiondef(object_id) END AS definition
FROM sys.objects o JOIN sys.schemas s USING (schema_id) WHERE is_ms_shipped = 0 AND type <> 'U';
