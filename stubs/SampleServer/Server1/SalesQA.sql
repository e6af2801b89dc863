-- Part of the SQL Server stand-in (see README.md): database SalesQA of the sample server Server1,
-- a copy of Sales that differs from it in at least one object of every kind the comparers check.
.read Sales.sql
update sysusers set hasdbaccess = 0 where name = 'report_user';
delete from sysusers where name in ('old_user', 'legacy_role');
delete from sysmembers where memberuid = 6 or groupuid = 16401;
delete from sysobjects where name in ('AuditLog', 'vProductList', 'fn_Parse', 'TR_Orders_Audit');
drop table AuditLog;
-- Orders.Note is shorter and Orders has one more column
update syscolumns set length = 100 where id = 102 and colid = 4;
insert into syscolumns values (102, 5, 5, 'ShippedOn', 61, 8, 0, 1, null, 0, 8);
-- PK_Products is descending, IX_Products_Sku is missing, IX_Orders_Customer has a second key, IX_Orders_Total is ascending
update sysindexkeys set isdescending = 1 where id = 103 and indid = 1;
update sysindexkeys set isdescending = 0 where id = 102 and indid = 4;
delete from sysindexes where id = 103 and indid = 2;
delete from sysindexkeys where id = 103 and indid = 2;
insert into sysindexkeys values (102, 2, 1, 2, 0);
-- Orders has two rows, and so do the Products' metadata; archive.OrderHistory is empty
update sysindexes set rows = 2, rowcnt = 2 where id in (102, 103);
update sysindexes set rows = 0, rowcnt = 0 where id = 111;
delete from Orders where OrderId > 2;
delete from "archive.OrderHistory";
delete from sysprotects where id = 102 and action in (195, 197);
