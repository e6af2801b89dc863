-- Part of the SQL Server stand-in (see README.md): database msdb of the sample server Server1,
-- attached as msdb to every database of the server.
.read ../catalog.sql
insert into sysobjects values (1001, 'sysdtspackages', 1, 'U ', 'U ', 0, 0, 2);
create table sysdtspackages (name sysname collate nocase, id varchar(36), versionid varchar(36), owner sysname, createdate datetime);
insert into sysdtspackages values
    ('Nightly Load', 'A1', 'V1', 'etl_user', '2024-01-10 02:00:00'), ('Nightly Load', 'A1', 'V2', 'sa', '2024-03-01 02:00:00'),
    ('Export Orders', 'B1', 'V1', 'etl_user', '2024-02-01 08:00:00'), ('Cleanup', 'C1', 'V1', 'sa', '2024-02-15 09:00:00');
