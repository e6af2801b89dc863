-- Part of the SQL Server stand-in (see README.md): database master of the sample server Server2 (SQL2),
-- a SQL Server 2000 whose logins and linked servers agree with Server1's on some and differ on others.
.read ../Server1/master.sql
update sysdatabases set cmptlevel = 80;
update sysservers set srvname = 'SQL2' where srvid = 0;
update sysservers set rpc = 1 where srvname = 'ARCHIVE';
delete from sysservers where srvname = 'LEGACY';
update syslogins set dbname = 'SalesQA' where name = 'report_login';
delete from syslogins where name = 'old_login';
