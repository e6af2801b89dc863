-- Part of the SQL Server stand-in (see README.md): database msdb of the sample server Server2.
.read ../Server1/msdb.sql
update sysdtspackages set owner = 'sa' where name = 'Export Orders';
delete from sysdtspackages where name = 'Cleanup';
