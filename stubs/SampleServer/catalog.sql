-- Part of the SQL Server stand-in (see README.md): the catalog tables of one database, as plain SQLite tables
-- with the columns the comparers' queries read. Text compares as SQL Server's default collation does:
-- the stand-in replaces NOCASE with a collation that ignores case and trailing spaces.
-- Type codes are char(2) and stored padded ('U ', 'P ').
create table sysobjects (id int, name sysname collate nocase, uid smallint, type char(2) collate nocase, xtype char(2) collate nocase,
    parent_obj int, status int default 0, category int default 0);
create table syscolumns (id int, colid smallint, colorder smallint, name sysname collate nocase, xusertype smallint, length smallint,
    xscale tinyint default 0, isnullable int default 0, collation sysname collate nocase, cdefault int default 0, status tinyint default 8);
create table systypes (xusertype smallint, name sysname collate nocase);
create table syscomments (id int, number smallint default 0, text nvarchar(4000));
create table sysindexes (id int, indid smallint, name sysname collate nocase, status int default 0, rows int, rowcnt bigint);
-- isdescending stands for the key order SQL Server keeps inside sysindexes.keys; INDEXKEY_PROPERTY reads it.
create table sysindexkeys (id int, indid smallint, colid smallint, keyno smallint, isdescending int default 0);
create table sysusers (uid smallint, name sysname collate nocase, islogin int, issqlrole int, hasdbaccess int);
create table sysmembers (memberuid smallint, groupuid smallint);
create table sysprotects (id int, uid smallint, action tinyint, protecttype tinyint, columns varbinary(4000), grantor smallint);
create table sys_schemas (schema_id int, name sysname collate nocase);
create table sys_indexes (object_id int, index_id int, filter_definition nvarchar(4000));

insert into systypes values (56, 'int'), (167, 'varchar'), (231, 'nvarchar'), (106, 'decimal'), (61, 'datetime'), (35, 'text');
insert into sysusers values (0, 'public', 0, 1, 0), (1, 'dbo', 1, 0, 1), (2, 'guest', 0, 0, 0), (3, 'INFORMATION_SCHEMA', 0, 0, 0),
    (16384, 'db_owner', 0, 1, 0), (16390, 'db_datareader', 0, 1, 0);
insert into sys_schemas values (1, 'dbo'), (2, 'guest'), (3, 'INFORMATION_SCHEMA'), (4, 'sys');
