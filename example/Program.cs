/*=======================================
 示例:打开数据库,在事务中添加记录,并读回
 用法: dotnet run --project example -- PATH
=========================================*/

using System;
using ZalneNex.Db;

// The program needs a path as its first argument. If OpenDb returns false it ends with exit code 1
// before any SQL runs.
Sqlite db = new Sqlite();
if (!db.OpenDb(args[0]))
    return 1;
// Because of "if not exists", a second run on the same file keeps the earlier rows and adds three
// more.
db.ExecuteNonQuery("create table if not exists Person (ID integer primary key, Name text)");

// The three inserts are kept or dropped together, and Commit makes them lasting.
db.BeginTrans();
foreach (string strName in new[] { "Alice", "Bob", "Carol" })
    db.ExecuteNonQuery("insert into Person (Name) values (?)", strName);
db.Commit();

// These helpers are static and take no db argument, so they work on the shared instance.
Console.WriteLine("GetMaxID: {0}", Sqlite.GetMaxID("Person"));
Console.WriteLine("GetRecordID(Bob): {0}", Sqlite.GetRecordID("Person", "Name", "Bob"));
// Carol was just inserted, so this prints True. Dave never was, so the next line prints False.
Console.WriteLine("IsExistToAdd(Carol): {0}", Sqlite.IsExistToAdd("Person", "Name", "Carol"));
Console.WriteLine("IsExistToAdd(Dave): {0}", Sqlite.IsExistToAdd("Person", "Name", "Dave"));
foreach (System.Data.DataRow row in db.ExecuteForTable("select ID, Name from Person").Rows)
    Console.WriteLine("{0} {1}", row["ID"], row["Name"]);
db.CloseDb();
return 0;
