/*
 * Tests the Sqlite wrapper against a real file in a new temporary folder. xUnit builds a fresh
 * class instance for each test, so the constructor opens test.db and creates Person for each test,
 * and Dispose closes it and removes the folder. The static helpers read the database through the
 * shared instance rather than through m_db, which is why parallel runs are turned off. Failures
 * are checked through the return values -1 and null. IsFileHeld checks, after CloseDb, that no
 * handle to the file is left open.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// 静态帮助函数共用一个实例(m_instance),测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalneNex.Db.Tests
{
    public class SqliteTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so m_strDir is already set when the
        /// constructor builds the path.
        /// </summary>
        private readonly string m_strDir = Directory.CreateTempSubdirectory().FullName;
        private readonly string m_strPath;
        private readonly Sqlite m_db = new Sqlite();

        public SqliteTests()
        {
            m_strPath = Path.Combine(m_strDir, "test.db");
            Assert.True(m_db.OpenDb(m_strPath));
            m_db.ExecuteNonQuery("create table Person (ID integer primary key, Name text, Dept text)");
        }

        public void Dispose()
        {
            // The database is closed before its folder and everything in it is deleted.
            m_db.CloseDb();
            Directory.Delete(m_strDir, true);
        }

        private void AddPeople()
        {
            // The nine values fill the nine placeholders in order, three rows of three columns.
            // The return value is the count of rows affected.
            Assert.Equal(3, m_db.ExecuteNonQuery("insert into Person (ID, Name, Dept) values (?, ?, ?), (?, ?, ?), (?, ?, ?)",
                1L, "A", "x", 2L, "B", "y", 3L, "C", "x"));
        }

        private long Count()
        {
            // count(1) comes back boxed as an Int64 inside an object, hence the cast to long.
            return (long)m_db.ExecuteScale("select count(1) from Person");
        }

        // 数据库文件是否仍被本进程打开(Linux);命令未释放时关闭连接后仍被打开
        private bool IsFileHeld()
        {
            // Each entry in /proc/self/fd is a link to a file this process has open. Any link that
            // points at m_strPath means a handle is still alive.
            return Directory.GetFiles("/proc/self/fd").Any(strFd => new FileInfo(strFd).LinkTarget == m_strPath);
        }

        [Fact]
        public void OpenDb_CreatesFile_CloseDbCloses_MissingFolderFails()
        {
            Assert.True(File.Exists(m_strPath));
            Assert.True(m_db.IsOpened);
            m_db.CloseDb();
            Assert.False(m_db.IsOpened);
            // The folder "none" does not exist, so the open fails. IsOpened stays false rather
            // than keeping any earlier state.
            Assert.False(m_db.OpenDb(Path.Combine(m_strDir, "none", "x.db")));
            Assert.False(m_db.IsOpened);
        }

        [Fact]
        public void OpenDbWithPassword_EncryptsFile_WrongPasswordFails()
        {
            string strPath = Path.Combine(m_strDir, "secret.db");
            Assert.True(m_db.OpenDb(strPath, "secret"));
            m_db.ExecuteNonQuery("create table Note (ID integer primary key, Text text)");
            m_db.ExecuteNonQuery("insert into Note (Text) values (?)", "hidden");
            m_db.CloseDb();

            // A plain SQLite file starts with the text "SQLite format 3". Different bytes there
            // show the file was written encrypted.
            byte[] header = new byte[15];
            using (FileStream stream = File.OpenRead(strPath))
                stream.ReadExactly(header);
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(header));

            // A wrong password makes OpenDb return false. The right one opens the file and reads
            // back the row written before.
            Assert.False(m_db.OpenDb(strPath, "wrong"));
            Assert.True(m_db.OpenDb(strPath, "secret"));
            Assert.Equal("hidden", m_db.ExecuteScale("select Text from Note where ID=?", 1L));
        }

        [Fact]
        public void ExecuteNonQuery_BindsValuesAndParameters_ReportsFailures()
        {
            AddPeople();
            // The Dept value x matches rows 1 and 3, so two rows are updated.
            Assert.Equal(2, m_db.ExecuteNonQuery("update Person set Name=@Name where Dept=@Dept",
                new SQLiteParameter("@Name", "Z"), new SQLiteParameter("@Dept", "x")));
            Assert.Equal(2L, m_db.ExecuteScale("select count(1) from Person where Name=?", "Z"));
            // SQL that fails returns -1 instead of throwing.
            Assert.Equal(-1, m_db.ExecuteNonQuery("insert into Nowhere values (?)", 1L));
            m_db.CloseDb();
            Assert.False(IsFileHeld());
            // With the connection closed, the call reports 0 rows and does not throw.
            Assert.Equal(0, m_db.ExecuteNonQuery("delete from Person"));
        }

        [Fact]
        public void ExecuteNonQueryEx_ThrowsOnBadSql_SoCallerCanRollback()
        {
            m_db.BeginTrans();
            try
            {
                m_db.ExecuteNonQueryEx("insert into Person (Name) values (?)", "A");
                // Table Nowhere does not exist, so this throws and Commit is skipped. The catch
                // rolls back, which also removes the first insert, so Count is 0.
                m_db.ExecuteNonQueryEx("insert into Nowhere values (?)", 1L);
                m_db.Commit();
            }
            catch (SQLiteException)
            {
                m_db.Rollback();
            }
            Assert.Equal(0L, Count());
            m_db.CloseDb();
            Assert.False(IsFileHeld());
        }

        [Fact]
        public void ExecuteForTableAndScale_ReadRows_NullOnError()
        {
            AddPeople();
            DataTable table = m_db.ExecuteForTable("select Name from Person order by ID");
            Assert.Equal(new object[] { "A", "B", "C" }, new[] { table.Rows[0][0], table.Rows[1][0], table.Rows[2][0] });
            // A failing query gives null, not an empty table.
            Assert.Null(m_db.ExecuteForTable("select * from Nowhere"));
            // Only the first column of the first row is returned. Only row 2 has Dept y, so the
            // result is "B".
            Assert.Equal("B", m_db.ExecuteScale("select Name, Dept from Person where Dept=? order by ID", "y"));
            Assert.Null(m_db.ExecuteScale("select * from Nowhere where ID=?", 1L));
            m_db.CloseDb();
            Assert.False(IsFileHeld());
        }

        [Fact]
        public void Transactions_CommitKeeps_RollbackDrops()
        {
            // IsInTrans is true from BeginTrans until Commit or Rollback.
            Assert.False(m_db.IsInTrans);
            m_db.BeginTrans();
            Assert.True(m_db.IsInTrans);
            m_db.ExecuteNonQuery("insert into Person (Name) values (?)", "A");
            m_db.Commit();
            Assert.False(m_db.IsInTrans);

            m_db.BeginTrans();
            m_db.ExecuteNonQuery("insert into Person (Name) values (?)", "B");
            m_db.Rollback();
            Assert.False(m_db.IsInTrans);
            // Only the committed "A" is left, because "B" was rolled back.
            Assert.Equal(1L, Count());
        }

        [Fact]
        public void ShrinkDb_MakesFileSmallerAfterDelete()
        {
            // The recursive CTE counts x from 1 to 1000 and inserts one row per value, each with a
            // 1000-byte random blob, about 1 MB in all. Deleting the rows leaves free pages, and
            // ShrinkDb must cut the file to under a tenth of its size.
            m_db.ExecuteNonQuery("with recursive n(x) as (select 1 union all select x+1 from n where x<?) " +
                "insert into Person (Name) select randomblob(?) from n", 1000L, 1000L);
            m_db.ExecuteNonQuery("delete from Person");
            long nBefore = new FileInfo(m_strPath).Length;
            m_db.ShrinkDb();
            Assert.True(new FileInfo(m_strPath).Length < nBefore / 10);
        }

        [Fact]
        public void ConnectionConstructor_WithSetInstance_ServesStaticHelpers()
        {
            using SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(m_strDir, "other.db"));
            conn.Open();
            // This wraps a connection the caller already opened. The using declaration disposes it
            // when the test ends.
            Sqlite other = new Sqlite(conn);
            other.ExecuteNonQuery("create table Item (ID integer primary key)");
            other.ExecuteNonQuery("insert into Item (ID) values (?)", 9L);
            // After SetInstance the static helpers use "other", so GetMaxID reads Item, whose only
            // ID is 9.
            Sqlite.SetInstance(other);
            Assert.Equal(9L, Sqlite.GetMaxID("Item"));
        }

        [Fact]
        public void GetMaxID_ZeroWhenEmpty_LargestOtherwise()
        {
            // An empty table gives 0.
            Assert.Equal(0L, Sqlite.GetMaxID("Person"));
            AddPeople();
            Assert.Equal(3L, Sqlite.GetMaxID("Person"));
        }

        [Fact]
        public void IsExistToAddAndEdit_HonourOwnIDAndWhere()
        {
            AddPeople();
            Assert.True(Sqlite.IsExistToAdd("Person", "Name", "A"));
            Assert.False(Sqlite.IsExistToAdd("Person", "Name", "D"));
            // The extra where clause limits the search to Dept='y', where only B lives, so A is
            // not found.
            Assert.False(Sqlite.IsExistToAdd("Person", "Name", "A", "Dept='y'"));
            // The row with the given ID is left out of the search. A is ID 1, so giving row 1 the
            // name A is no clash, but giving row 2 that name finds row 1.
            Assert.False(Sqlite.IsExistToEdit("Person", 1, "Name", "A"));
            Assert.True(Sqlite.IsExistToEdit("Person", 2, "Name", "A"));
            Assert.False(Sqlite.IsExistToEdit("Person", 2, "Name", "A", "Dept='y'"));
        }

        [Fact]
        public void DeleteRecordByID_TrueOnlyWhenARowWent()
        {
            AddPeople();
            Assert.True(Sqlite.DeleteRecordByID("Person", 2));
            // The second delete finds no row and returns false.
            Assert.False(Sqlite.DeleteRecordByID("Person", 2));
            Assert.Equal(2L, Count());
        }

        [Fact]
        public void GetRecordID_MatchingRowOrZero()
        {
            AddPeople();
            Assert.Equal(2L, Sqlite.GetRecordID("Person", "Name", "B"));
            // When no row matches, the result is 0.
            Assert.Equal(0L, Sqlite.GetRecordID("Person", "Name", "D"));
        }

        [Fact]
        public void GetDistinctValueAndGetRowValue_ApplyWhereAndOther()
        {
            AddPeople();
            m_db.ExecuteNonQuery("insert into Person (Name, Dept) values (?, ?)", "D", "z");
            // "ID <> 2" drops the only y row, which leaves Dept values x, x and z. The distinct
            // values in descending order are z, then x.
            DataTable table = Sqlite.GetDistinctValue("Person", "Dept", "ID <> 2", "order by Dept desc");
            Assert.Equal(new object[] { "z", "x" }, table.Rows.Cast<DataRow>().Select(row => row[0]));
            // Rows 1 and 3 have Dept x. Ordering by ID descending puts C first, and the first row
            // is returned.
            Assert.Equal("C", Sqlite.GetRowValue("Person", "Dept='x'", "order by ID desc")["Name"]);
            // When no row matches, GetRowValue returns null.
            Assert.Null(Sqlite.GetRowValue("Person", "Dept='none'", ""));
        }
    }
}
