-- Part of the SQL Server stand-in (see README.md): database Sales of the sample server Server1.
.read ../catalog.sql
insert into sysusers values (5, 'app_user', 1, 0, 1), (6, 'report_user', 1, 0, 1), (7, 'old_user', 1, 0, 1),
    (16400, 'app_role', 0, 1, 0), (16401, 'legacy_role', 0, 1, 0);
insert into sysmembers values (5, 16400), (6, 16400), (7, 16401), (1, 16384);
insert into sys_schemas values (8, 'archive');

-- id, name, uid, type, xtype, parent_obj, status, category (2: shipped by Microsoft)
insert into sysobjects values
    (101, 'Customers', 1, 'U ', 'U ', 0, 0, 0), (102, 'Orders', 1, 'U ', 'U ', 0, 0, 0),
    (103, 'Products', 1, 'U ', 'U ', 0, 0, 0), (104, 'AuditLog', 1, 'U ', 'U ', 0, 0, 0),
    (105, 'vCustomerOrders', 1, 'V ', 'V ', 0, 0, 0), (106, 'vProductList', 1, 'V ', 'V ', 0, 0, 0),
    (107, 'usp_Import', 1, 'PC', 'PC', 0, 0, 0), (108, 'fn_Parse', 1, 'FS', 'FS', 0, 0, 0),
    (110, 'sysdiagrams', 1, 'U ', 'U ', 0, 0, 2), (111, 'OrderHistory', 8, 'U ', 'U ', 0, 0, 0),
    (112, 'usp_GetOrders', 1, 'P ', 'P ', 0, 0, 0), (113, 'dt_verstamp006', 1, 'P ', 'P ', 0, 0, 0),
    (201, 'PK_Customers', 1, 'K ', 'PK', 101, 0, 0), (202, 'PK_Orders', 1, 'K ', 'PK', 102, 0, 0),
    (203, 'PK_Products', 1, 'K ', 'PK', 103, 0, 0), (204, 'CK_Customers_Email', 1, 'C ', 'C ', 101, 0, 0),
    (205, 'FK_Orders_Customers', 1, 'F ', 'F ', 102, 0, 0), (206, 'TR_Orders_Audit', 1, 'TR', 'TR', 102, 0, 0);

-- id, colid, colorder, name, xusertype, length, xscale, isnullable, collation, cdefault, status (0x80: identity)
insert into syscolumns values
    (101, 1, 1, 'CustomerId', 56, 4, 0, 0, null, 0, 8), (101, 2, 2, 'Name', 231, 200, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 0, 8),
    (101, 3, 3, 'Email', 167, 200, 0, 1, 'SQL_Latin1_General_CP1_CI_AS', 0, 8),
    (102, 1, 1, 'OrderId', 56, 4, 0, 0, null, 0, 136), (102, 2, 2, 'CustomerId', 56, 4, 0, 0, null, 0, 8),
    (102, 3, 3, 'Total', 106, 9, 2, 0, null, 0, 8), (102, 4, 4, 'Note', 167, 200, 0, 1, 'SQL_Latin1_General_CP1_CI_AS', 301, 8),
    (103, 1, 1, 'ProductId', 56, 4, 0, 0, null, 0, 8), (103, 2, 2, 'Sku', 167, 20, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 0, 8),
    (104, 1, 1, 'Id', 56, 4, 0, 0, null, 0, 136), (104, 2, 2, 'Message', 35, 16, 0, 1, 'SQL_Latin1_General_CP1_CI_AS', 0, 8),
    (111, 1, 1, 'OrderId', 56, 4, 0, 0, null, 0, 8);
insert into syscomments values (301, 0, 'CREATE DEFAULT [dbo].[DF_Note] AS (N'''')');

-- id, indid, name, status, rows, rowcnt: PK_Customers is nonclustered; Products' row count is out of date
insert into sysindexes values
    (101, 0, 'Customers', 0, 3, 3), (101, 2, 'PK_Customers', 2048, 3, 3), (101, 3, 'IX_Customers_Name', 0, 3, 3),
    (102, 1, 'PK_Orders', 2048, 4, 4), (102, 2, 'IX_Orders_Customer', 0, 4, 4), (102, 3, '_WA_Sys_Total', 64, 4, 4),
    (102, 4, 'IX_Orders_Total', 0, 4, 4), (103, 1, 'PK_Products', 2048, 5, 5), (103, 2, 'IX_Products_Sku', 0, 5, 5),
    (103, 3, 'IX_Products_ProductId', 0, 5, 5), (104, 0, 'AuditLog', 0, 0, 0), (111, 0, 'OrderHistory', 0, 2, 2);
-- id, indid, colid, keyno, isdescending: IX_Orders_Total is (Total DESC, CustomerId)
insert into sysindexkeys values (101, 2, 1, 1, 0), (101, 3, 2, 1, 0), (102, 1, 1, 1, 0), (102, 2, 2, 1, 0), (102, 3, 3, 1, 0),
    (102, 4, 3, 1, 1), (102, 4, 2, 2, 0), (103, 1, 1, 1, 0), (103, 2, 2, 1, 0), (103, 3, 1, 1, 0);
insert into sys_indexes values (101, 2, null), (101, 3, null), (102, 2, null), (102, 4, null), (103, 2, 'Sku IS NOT NULL'), (103, 3, null);

-- id, uid (grantee), action (193 SELECT, 195 INSERT, 197 UPDATE), protecttype (205 GRANT), columns (bit 0 clear: the listed columns only), grantor
insert into sysprotects values (101, 6, 193, 205, X'01', 1), (102, 6, 193, 205, X'01', 1), (102, 5, 195, 205, X'01', 1),
    (101, 5, 197, 205, X'04', 1), (102, 5, 197, 205, X'18', 1);

create table Customers (CustomerId int, Name nvarchar(100), Email varchar(200));
insert into Customers values (1, 'Ann', 'ann@example.org'), (2, 'Bob', null), (3, 'Eve', 'eve@example.org');
create table Orders (OrderId int, CustomerId int, Total decimal(9, 2), Note varchar(200));
insert into Orders values (1, 1, 10.5, ''), (2, 1, 20, ''), (3, 2, 5, ''), (4, 3, 7.25, '');
create table Products (ProductId int, Sku varchar(20));
insert into Products values (1, 'A-1'), (2, 'B-2');
create table AuditLog (Id int, Message text);
-- the stand-in holds a table of another schema under its schema-qualified name
create table "archive.OrderHistory" (OrderId int);
insert into "archive.OrderHistory" values (1), (2);
