-- Part of the SQL Server stand-in (see README.md): database master of the sample server Server1 (SQL1),
-- with the server-level tables. Attached as master to every database of the server.
.read ../catalog.sql
create table sysdatabases (dbid smallint, name sysname collate nocase, cmptlevel tinyint, collation sysname);
create table spt_server_info (attribute_id int, attribute_name varchar(60), attribute_value varchar(255));
create table syslogins (name sysname collate nocase, dbname sysname, hasaccess int);
create table sysservers (srvid smallint, srvname sysname collate nocase, rpc int, dataaccess int);

insert into sysdatabases values (1, 'master', 100, 'SQL_Latin1_General_CP1_CI_AS'), (4, 'msdb', 100, 'SQL_Latin1_General_CP1_CI_AS'),
    (5, 'Sales', 100, 'SQL_Latin1_General_CP1_CI_AS'), (6, 'SalesQA', 90, 'SQL_Latin1_General_CP1_CI_AS');
insert into spt_server_info values (18, 'COLLATION_SEQ', 'charset=iso_1 sort_order=nocase_iso charset_num=1 sort_order_num=52');
insert into syslogins values ('sa', 'master', 1), ('app_login', 'Sales', 1), ('report_login', 'Sales', 1), ('old_login', 'Sales', 0),
    ('NT AUTHORITY\SYSTEM', 'master', 1), ('BUILTIN\Administrators', 'master', 1), ('##MS_AgentSigningCertificate##', 'master', 1);
insert into sysservers values (0, 'SQL1', 1, 0), (1, 'REPORTS', 1, 1), (2, 'ARCHIVE', 0, 1), (3, 'LEGACY', 1, 1);
