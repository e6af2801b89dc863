/*
 * Each fact checks the outcome that one comparer writes for one object, read back from the Result
 * file of a single program run. A class's run starts on first use and is then shared by all its
 * facts. Run.Outcome returns the text after the first tab of the first section line that starts
 * with a space, the object name and a space. Assert.Null means the object has no line in that
 * section.
 */
using System;
using Xunit;

namespace MetadataCompare.Tests
{
    // Sales against SalesQA on the sample server, as the README's start command compares them.
    public class DatabaseComparerTests
    {
        /// <summary>
        /// Lazy starts the program only once, for whichever fact comes first, and Run.Compare gives
        /// the run a new temp folder for its output.
        /// </summary>
        private static readonly Lazy<Run> Sales = new Lazy<Run>(() => Run.Compare(Run.Server1, "Sales", Run.Server1, "SalesQA"));

        private static string Outcome(string comparer, string objectName)
        {
            // For example, Outcome("Tables", "[dbo].[AuditLog]") looks under "-Tables" for the
            // first line starting " [dbo].[AuditLog] " and returns its trimmed text after the tab.
            return Sales.Value.Outcome(comparer, objectName);
        }

        [Fact]
        public void Users()
        {
            Assert.Equal("OK", Outcome("Users", "app_user"));
            Assert.Equal("Missing In Target", Outcome("Users", "old_user"));
            // A property difference shows as the property's name rather than a generic mismatch.
            Assert.Equal("HasDbAccess", Outcome("Users", "report_user"));
        }

        [Fact]
        public void Roles()
        {
            Assert.Equal("OK", Outcome("Roles", "db_owner"));
            // A role whose members differ names the missing member in parentheses.
            Assert.Equal("Missing Member (report_user)", Outcome("Roles", "app_role"));
            Assert.Equal("Missing In Target", Outcome("Roles", "legacy_role"));
        }

        [Fact]
        public void Tables()
        {
            Assert.Equal("OK", Outcome("Tables", "[dbo].[Customers]"));
            Assert.Equal("Missing In Target", Outcome("Tables", "[dbo].[AuditLog]"));
            // A null here means sysdiagrams is left out of the section, not that it matched.
            Assert.Null(Outcome("Tables", "[dbo].[sysdiagrams]"));
        }

        [Fact]
        public void Views()
        {
            Assert.Equal("OK", Outcome("Views", "[dbo].[vCustomerOrders]"));
            Assert.Equal("Missing In Target", Outcome("Views", "[dbo].[vProductList]"));
        }

        [Fact]
        public void Columns()
        {
            // Column objects are named by table and type letter, so one table can have several
            // lines; Outcome reads only the first of them, and the Orders checks below therefore
            // search the whole section.
            Assert.Equal("OK", Outcome("Columns", "[dbo].[Customers] U"));
            string[] orders = Sales.Value.Section("Columns");
            Assert.Contains(orders, l => l.StartsWith(" [dbo].[Orders] U ") && l.EndsWith("Column Definition"));
            Assert.Contains(orders, l => l.StartsWith(" [dbo].[Orders] U ") && l.EndsWith("Extra Column (ShippedOn)"));
            // This line is matched whole, as it stands in the section, and includes the column's
            // full description down to its default.
            Assert.Contains("[dbo].[Orders] U  [4, Note: ColPos 4 - ColName Note - Type varchar - Length 100 - Xscale 0 - Collation SQL_Latin1_General_CP1_CI_AS - NULL - Default N'']", orders);
        }

        [Fact]
        public void PrimaryKey()
        {
            Assert.Equal("OK", Outcome("PrimaryKey", "[dbo].[Customers]"));
            Assert.Equal("PK Definition", Outcome("PrimaryKey", "[dbo].[Products]"));
            // The descending key order must appear in the printed key definition.
            Assert.Contains("ProductId DESC", Sales.Value.Section("PrimaryKey"));
        }

        [Fact]
        public void Privileges()
        {
            Assert.Equal("OK", Outcome("Privileges", "[dbo].[Customers]"));
            Assert.Equal("Missing In Target", Outcome("Privileges", "[dbo].[Orders]"));
            // A grant's detail line starts with a tab and three spaces.
            Assert.Contains("\t   grantor dbo -> grantee app_user (type GRANT privilege INSERT)", Sales.Value.Section("Privileges"));
            // a column grant lists the table's last column too
            Assert.Contains("\t   grantor dbo -> grantee app_user (type GRANT privilege UPDATE (Total, Note))", Sales.Value.Section("Privileges"));
        }

        [Fact]
        public void Code()
        {
            Assert.Equal("OK", Outcome("Code", "[dbo].[usp_Import] PC"));
            Assert.Equal("Missing In Target", Outcome("Code", "[dbo].[fn_Parse] FS"));
            // procedures, views and triggers are code too; the system's dt_ procedures are not compared
            Assert.Equal("OK", Outcome("Code", "[dbo].[usp_GetOrders] P "));
            Assert.Equal("OK", Outcome("Code", "[dbo].[vCustomerOrders] V "));
            Assert.Equal("Missing In Target", Outcome("Code", "[dbo].[TR_Orders_Audit] TR"));
            // A dt_ procedure gets no line at all.
            Assert.Null(Outcome("Code", "[dbo].[dt_verstamp006] P "));
        }

        [Fact]
        public void Indexes()
        {
            Assert.Equal("OK", Outcome("Indexes", "[dbo].[Customers]"));
            // An index that differs is named in parentheses after the outcome.
            Assert.Equal("Index Definition (IX_Orders_Customer)", Outcome("Indexes", "[dbo].[Orders]"));
            Assert.Equal("Missing Indexes (IX_Products_Sku)", Outcome("Indexes", "[dbo].[Products]"));
            // Products keeps IX_Products_ProductId, and is not OK all the same
            Assert.Single(Sales.Value.Section("Indexes"), l => l.StartsWith(" [dbo].[Products] "));
            // the sort order is read by key position: Total is column 3 and key 1
            Assert.Contains("Total DESC, CustomerId", Sales.Value.Section("Indexes"));
        }

        [Fact]
        public void ConstraintsTriggersFK()
        {
            Assert.Equal("OK", Outcome("ConstraintsTriggersFK", "[dbo].[Customers]"));
            Assert.Equal("Missing In Target", Outcome("ConstraintsTriggersFK", "[dbo].[Orders]"));
            Assert.Contains("\tTR_Orders_Audit (TR)", Sales.Value.Section("ConstraintsTriggersFK"));
        }

        [Fact]
        public void RowsAreCountedWhereTheMetadataDiffers()
        {
            // In the Rows section the outcome for an object can be a number rather than OK.
            Assert.Equal("3", Outcome("Rows", "[dbo].[Customers]"));
            Assert.Equal("Rows don't match (Count(*))", Outcome("Rows", "[dbo].[Orders]"));
            // Products' metadata says 5, the count finds the target's 2
            Assert.Equal("5", Outcome("Rows", "[dbo].[Products]"));
            Assert.Equal("Rows don't match (Count(*))", Outcome("Rows", "[archive].[OrderHistory]"));
        }
    }

    // master on the sample server Server1 against master on Server2.
    public class ServerComparerTests
    {
        /// <summary>
        /// The same run-once pattern, here comparing master across two sample servers.
        /// </summary>
        private static readonly Lazy<Run> Master = new Lazy<Run>(() => Run.Compare(Run.Server1, "master", Run.Server2, "master"));

        private static string Outcome(string comparer, string objectName)
        {
            return Master.Value.Outcome(comparer, objectName);
        }

        [Fact]
        public void Logins()
        {
            Assert.Equal("OK", Outcome("Logins", "app_login"));
            Assert.Equal("Missing In Target", Outcome("Logins", "old_login"));
            Assert.Equal("Property Mismatch", Outcome("Logins", "report_login"));
            // The C# escape leaves a single backslash, so this is the login NT AUTHORITY\SYSTEM.
            Assert.Null(Outcome("Logins", "NT AUTHORITY\\SYSTEM"));
        }

        [Fact]
        public void LinkedServers()
        {
            Assert.Equal("OK", Outcome("LinkedServers", "REPORTS"));
            Assert.Equal("Linked Server Mismatch", Outcome("LinkedServers", "ARCHIVE"));
            Assert.Equal("Missing In Target", Outcome("LinkedServers", "LEGACY"));
        }

        [Fact]
        public void DtsPackages()
        {
            Assert.Equal("OK", Outcome("DtsPackages", "Nightly Load"));
            Assert.Equal("Owner Mismatch", Outcome("DtsPackages", "Export Orders"));
            Assert.Equal("Missing In Target", Outcome("DtsPackages", "Cleanup"));
        }
    }
}
