/*=======================================
 数据库连接和操作的基类
 用于管理数据库连接和DB操作
=========================================*/

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Data.SQLite;

namespace ZalneNex.Db
{
    /// <summary>
    /// Wraps one SQLite connection and at most one open transaction per instance, and mirrors them
    /// into the static Connection and Trans fields. The static helpers near the end always work
    /// through m_instance, so whichever instance is registered there decides which database they
    /// query.
    /// </summary>
    public class Sqlite
    {
		/// <summary>
        /// 单例数据库连接管理
        /// </summary>
		protected static Sqlite m_instance = null; // 单例
	   
		/// <summary>
        /// 与数据库的连接和管理
        /// </summary>
		public SQLiteConnection m_instanceConnection = new SQLiteConnection(); // db connection

		/// <summary>
        /// 间接的和数据库进行操作的通道(conn),用于直接操作SQlite对象.
        /// </summary>
		public static SQLiteConnection Connection;

        /// <summary>
        /// 进行数据库事务过程中的私有类变量
        /// </summary>
		public SQLiteTransaction m_instanceTrans = null;

        /// <summary>
        /// 进行数据库事务过程中的静态变量
        /// </summary>
		public static SQLiteTransaction Trans = null;

		/// <summary>
        /// 构造与数据库连接管理对象
        /// </summary>
		public Sqlite()
		{
			// Constructing with no argument registers this object as the shared instance and
			// publishes its connection, so the most recently constructed default instance is the
			// one the static helpers use.
			m_instance = this;
            Connection = m_instanceConnection;
		}

        /// <summary>
        /// 带参数的构造与数据库连接管理对象
        /// </summary>
        /// <param name="conn">数据库连接</param>
        public Sqlite(SQLiteConnection conn)
        {
            // Only the static Connection is replaced here; m_instance keeps whatever was
            // registered before, so this instance reaches the static helpers only through
            // SetInstance or the Instance setter.
            Connection = conn;
            m_instanceConnection = conn;
        }

        /// <summary>
        /// 静态属性:唯一性实例连接
        /// </summary>
		public static Sqlite Instance
		{
			get
			{
				// The result of new is discarded because the default constructor assigns
				// m_instance itself; the first read therefore creates an instance whose connection
				// is not yet opened.
				if(m_instance == null)
					new Sqlite();
				return m_instance;
			}
			set
			{
				m_instance = value;
			}
		}

		/// <summary>
        /// 数据库是否处于开启
        /// </summary>
		public virtual bool IsOpened
		{
			get
			{
				// Only the Open state counts; Closed, Broken or Connecting all make every execute
				// and helper method skip the database.
				return m_instanceConnection.State == ConnectionState.Open;
			}
		}

		/// <summary>
        /// 数据库是否处于启动事务状态
        /// </summary>
		public virtual bool IsInTrans
		{
			get
			{
                // Reads the instance field rather than the static Trans, so a transaction begun
                // through another instance is not attached to this instance's commands.
                return m_instanceTrans != null;
			}
		}

		/// <summary>
        /// 打开or新建数据库
        /// </summary>
        /// <param name="strPath">数据库的名称 包括路径</param>
        /// <returns>bool型</returns>
		public virtual bool OpenDb(string strPath)
		{
            // Closing first means a repeated OpenDb switches to the new file instead of keeping
            // the old one open.
            m_instanceConnection.Close();

            // strPath is inserted as is; for "app.db" the string begins "Data
            // Source=app.db;New=False;". Synchronous=Off makes SQLite skip waiting for disk sync
            // after writes.
            string strConnection = string.Format("Data Source={0};New=False;Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3", strPath);
            m_instanceConnection.ConnectionString = strConnection;
			try
			{
                m_instanceConnection.Open();
			}
			catch(Exception err)
			{
                // Open failures are shown with the connection string as context and turned into
                // false, so callers must check the return value rather than catch.
                PublicFunc.ShowExceptionErr(err, System.Reflection.MethodBase.GetCurrentMethod(), strConnection);
                return false;
			}
			return true;
		}

        /// <summary>
        /// 打开or新建加密数据库
        /// </summary>
        /// <param name="strPath">数据库的名称 包括路径</param>
        /// <param name="strPass">数据库的密码</param>
        /// <returns>bool型</returns>
        public virtual bool OpenDb(string strPath, string strPass)
        {
            m_instanceConnection.Close();

            string strConnection = string.Format("Data Source={0};New=False;Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3", strPath);
            m_instanceConnection.ConnectionString = strConnection;
            // The password is set on the still-closed connection so that it applies to the Open
            // call that follows.
            m_instanceConnection.SetPassword(strPass);
            try
            {
                m_instanceConnection.Open();
            }
            catch (Exception err)
            {
                PublicFunc.ShowExceptionErr(err, System.Reflection.MethodBase.GetCurrentMethod(), strConnection);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        /// <returns>bool</returns>
		public virtual bool CloseDb()
		{
			// Returns true whether or not anything was closed, so the result carries no
			// information about the previous state.
			if (m_instanceConnection.State == ConnectionState.Open)
                m_instanceConnection.Close();
            return true;
		}

        /// <summary>
        /// 压缩数据库
        /// </summary>
		public virtual void ShrinkDb()
		{
			// Goes through ExecuteNonQuery, so nothing happens while closed and an error is shown
			// and swallowed; SQLite refuses VACUUM inside an open transaction, so call it outside
			// BeginTrans and Commit.
			ExecuteNonQuery("vacuum;");
		}
		
		/// <summary>
        /// 执行一个命令文本，并返回所影响到的行数
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <param name="pars">SQL语句中的查询参数.用于替换语句中的参数占位符</param>
        /// <returns>int,所影响到的行数</returns>
        public virtual int ExecuteNonQuery(string strSql, params object[] pars)
		{
            // Results: 0 when the connection is not open, -1 after a reported error, otherwise the
            // affected row count. A 0 therefore cannot tell a closed database from a statement
            // that matched no rows.
            if (IsOpened)
            {
                try
                {
                    using SQLiteCommand command = m_instanceConnection.CreateCommand();
                    // Attaching the active transaction makes the statement part of it, so its
                    // change is kept or undone by the later Commit or Rollback.
                    if(IsInTrans)
                        command.Transaction = m_instanceTrans;
                    command.CommandText = strSql;
                    // Only the first element is inspected: if it is an SQLiteParameter, the whole
                    // array is added as parameters. Otherwise each value is wrapped in an unnamed
                    // parameter and bound to the ? placeholders in order; for "update T set Name=?
                    // where ID=?", "a", 5, "a" fills the first and 5 the second. With no values,
                    // nothing is bound.
                    if (pars.Length > 0 && pars[0] is SQLiteParameter)
                        command.Parameters.AddRange(pars);
                    else
                    {
                        foreach (object obj in pars)
                        {
                            SQLiteParameter sp = new SQLiteParameter();
                            sp.Value = obj;
                            command.Parameters.Add(sp);
                        }
                    }
                    return command.ExecuteNonQuery();
                }
                catch (Exception err)
                {
                    PublicFunc.ShowExceptionErr(err, System.Reflection.MethodBase.GetCurrentMethod(), strSql);
                    return -1;
                }
            }
            return 0;
		}
       
        /// <summary>
        /// 执行一个命令文本，并返回所影响到的行数(显示异常后再引发异常)
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <param name="pars">SQL语句中的查询参数.用于替换语句中的参数占位符</param>
        /// <returns>int,所影响到的行数</returns>
        public virtual int ExecuteNonQueryEx(string strSql, params object[] pars)
        {
            // Same binding and transaction handling as ExecuteNonQuery, with the same 0 for a
            // closed connection.
            if (IsOpened)
            {
                try
                {
                    using SQLiteCommand command = m_instanceConnection.CreateCommand();
                    if (IsInTrans)
                        command.Transaction = m_instanceTrans;
                    command.CommandText = strSql;
                    if (pars.Length > 0 && pars[0] is SQLiteParameter)
                        command.Parameters.AddRange(pars);
                    else
                    {
                        foreach (object obj in pars)
                        {
                            SQLiteParameter sp = new SQLiteParameter();
                            sp.Value = obj;
                            command.Parameters.Add(sp);
                        }
                    }
                    return command.ExecuteNonQuery();
                }
                catch (Exception err)
                {
                    PublicFunc.ShowExceptionErr(err, System.Reflection.MethodBase.GetCurrentMethod(), strSql);
                    // After the error is shown, the exception propagates, so the caller can react
                    // to it, for example by rolling back a transaction.
                    throw(err);
                }
            }
            return 0;
        }

        /// <summary>
        /// 执行数据库检索,并返回一个数据表
        /// </summary>
        /// <param name="strSql">SQL查询命令</param>
        /// <returns>DataTable</returns>
        public virtual DataTable ExecuteForTable(string strSql)
        {
            // Takes no parameters, so any values must already be part of strSql. Null is returned
            // both when closed and after a reported error.
            if (IsOpened)
            {
                try
                {
                    using SQLiteDataAdapter adapter = new SQLiteDataAdapter(strSql, m_instanceConnection);
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    return table;
                }
                catch (Exception err)
                {
                    PublicFunc.ShowExceptionErr(err, System.Reflection.MethodBase.GetCurrentMethod(), strSql);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// 执行数据库检索查询,并返回一个对象Object
        /// </summary>
        /// <param name="strSql">SQL查询命令</param>
        /// <param name="pars">SQL查询时的参数,用于替换sql中的占位符</param>
        /// <returns>Object</returns>
        public virtual object ExecuteScale(string strSql, params object[] pars)
        {
            if (IsOpened)
            {
                try
                {
                    using SQLiteCommand command = m_instanceConnection.CreateCommand();
                    if (IsInTrans)
                        command.Transaction = m_instanceTrans;
                    command.CommandText = strSql;
                    if (pars.Length > 0 && pars[0] is SQLiteParameter)
                        command.Parameters.AddRange(pars);
                    else
                    {
                        foreach (object obj in pars)
                        {
                            SQLiteParameter sp = new SQLiteParameter();
                            sp.Value = obj;
                            command.Parameters.Add(sp);
                        }
                    }
                    // ExecuteScalar yields the first column of the first row: null when no row
                    // exists and DBNull when that value is NULL. This is why the static helpers
                    // test the result with "is long" before using it.
                    return command.ExecuteScalar();
                }
                catch (Exception err)
                {
                    PublicFunc.ShowExceptionErr(err, System.Reflection.MethodBase.GetCurrentMethod(), strSql);
                    return null;
                }
            }
            return null;
        }

		// 事务处理=======================================
		/// <summary>
		/// 开始事务
		/// </summary>
		public virtual void BeginTrans()
		{
			// Both fields point at the same transaction until Commit or Rollback clears them.
			// While it is set, IsInTrans causes ExecuteNonQuery, ExecuteNonQueryEx and
			// ExecuteScale to attach it. Exceptions from BeginTransaction, for example on a closed
			// connection, reach the caller.
			m_instanceTrans = m_instanceConnection.BeginTransaction();
            Trans = m_instanceTrans;        // 静态变量
		}
		/// <summary>
		/// 提交事务
		/// </summary>
		public virtual void Commit()
		{
            // Without an active transaction this is a no-op. If Commit throws, the fields are left
            // set, so Rollback can still be called afterwards.
            if (m_instanceTrans == null)
                return;
            m_instanceTrans.Commit();
			m_instanceTrans = null;
            Trans = m_instanceTrans;        // 静态变量
		}
		/// <summary>
		/// 回滚事务
		/// </summary>
		public virtual void Rollback()
		{
            if (m_instanceTrans == null)
                return;
			// Clearing both fields after the rollback makes later commands run outside any
			// transaction again.
			m_instanceTrans.Rollback();
			m_instanceTrans = null;
            Trans = m_instanceTrans;        // 静态变量
		}

        /// <summary>
        /// 对静态变量m_instance进行设置
        /// </summary>
        /// <param name="instance">需要设置的实例</param>
        public static void SetInstance(Sqlite instance)
        {
            // Same effect as the Instance setter, and only m_instance changes; the static
            // Connection keeps its previous value.
            m_instance = instance;
        }

        /// <summary>
        /// 获取自增长型ID最大值
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <returns>long自动增长型</returns>
        public static long GetMaxID(string strTable)
        {
            // The static helpers read m_instance directly instead of going through Instance, so an
            // instance must already be registered by construction, Instance or SetInstance before
            // the first call.
            if (m_instance.IsOpened)
            {
                // For IDs 1, 4 and 7 this returns 7. An empty table makes max return NULL, which
                // arrives as DBNull and gives 0, as do a closed connection and a failed query.
                string strSql = string.Format("select max(ID) from {0}", strTable);
                object obj = m_instance.ExecuteScale(strSql);
                if (obj is long)
                    return (long)obj;
            }
            return 0;
        }

        /// <summary>
        /// 检查指定表中特定名称是否存在(添加用)
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <param name="strField">所检查的列名</param>
        /// <param name="strValue">所检查的列名的值</param>
        /// <returns>bool型</returns>
        public static bool IsExistToAdd(string strTable, string strField, string strValue)
        {
            // The empty string means no extra condition is appended.
            return IsExistToAdd(strTable, strField, strValue, "");
        }

        /// <summary>
        /// 检查指定表中除额外字段外特定名称是否存在(添加用)
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <param name="strField">所检查的列名</param>
        /// <param name="strValue">所检查的列名的值</param>
        /// <param name="strWhere">额外字段</param>
        /// <returns>bool型</returns>
        public static bool IsExistToAdd(string strTable, string strField, string strValue, string strWhere)
        {
            if (m_instance.IsOpened)
            {
                string strOther = "";
                // With strTable "Users", strField "Name" and strWhere "Type=2", the query becomes
                // "select count(1) from Users where Name=? and Type=2". strValue is bound to the
                // placeholder, and the result is true when the count is at least 1.
                if(strWhere != "")
                    strOther = string.Format("and {0}", strWhere);

                string strSql = string.Format("select count(1) from {0} where {1}=? {2}", strTable, strField, strOther);
                object obj = m_instance.ExecuteScale(strSql, strValue);
                if (obj is long)
                    return (long)obj > 0;
            }
            return false;
        }

        /// <summary>
        /// 检查指定表中特定名称是否存在(修改用)
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <param name="nID">修改的id</param>
        /// <param name="strField">所检查的列名</param>
        /// <param name="strValue">所检查的列名的值</param>
        /// <returns>bool型</returns>
        public static bool IsExistToEdit(string strTable, long nID, string strField, string strValue)
        {
            return IsExistToEdit(strTable, nID, strField, strValue, "");
        }

        /// <summary>
        /// 检查指定表中除额外字段外特定名称是否存在(修改用)
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <param name="nID">修改的id</param>
        /// <param name="strField">所检查的列名</param>
        /// <param name="strValue">所检查的列名的值</param>
        /// <param name="strWhere">额外字段</param>
        /// <returns>bool型</returns>
        public static bool IsExistToEdit(string strTable, long nID, string strField, string strValue, string strWhere)
        {
            if (m_instance.IsOpened)
            {
                string strOther = "";
                if (strWhere != "")
                    strOther = string.Format("and {0}", strWhere);

                // Excluding the edited row's own ID lets a record keep its current value without
                // being counted as a duplicate; for nID 5, rows with ID 5 are skipped.
                string strSql = string.Format("select count(1) from {0} where {1}=? and ID <>{2} {3}", strTable, strField, nID, strOther);
                object obj = m_instance.ExecuteScale(strSql, strValue);
                if (obj is long)
                    return (long)obj > 0;
            }
            return false;
        }

        /// <summary>
        /// 根据id删除记录
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="nID">ID</param>
        /// <returns>bool型</returns>
        public static bool DeleteRecordByID(string tableName, long nID)
        {
            if (m_instance.IsOpened)
            {
                string strSql = string.Format("delete from {0} where ID={1}", tableName, nID);
                // True only when at least one row was removed. An error (-1) and a missing row (0)
                // both give false.
                return m_instance.ExecuteNonQuery(strSql) > 0;
            }
            return false;
        }

        /// <summary>
        /// 查询数据库的基本ID值 用于级联使用
        /// </summary>
        /// <param name="strTable">需要取的表名</param>
        /// <param name="strField">字段名</param>
        /// <param name="strText">值</param>
        /// <returns>long型</returns>
        public static long GetRecordID(string strTable, string strField, string strText)
        {
            if (m_instance.IsOpened)
            {
                // Debug.Assert is evaluated only in builds that define DEBUG, so release builds
                // run the query even with empty arguments.
                Debug.Assert(strTable != string.Empty && strField != string.Empty && strText != string.Empty);
                long nID = 0;
                // If several rows match, the first row's ID is returned. No match, a NULL ID, or a
                // non-integer ID all give 0.
                string strSql = string.Format("select ID from {0} where {1}=?", strTable, strField);
                object obj = m_instance.ExecuteScale(strSql, strText);
                if (obj is long)
                    nID = (long)obj;
                return nID;
            }
            return 0;
        }

        /// <summary>
        /// 查询数据库的某个Table中Col不重复的值
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <param name="strField">字段名</param>
        /// <param name="strWhere">条件</param>
        /// <param name="strOther">额外查询</param>
        /// <returns>DataTable,不重复的值所组成的表</returns>
        public static DataTable GetDistinctValue(string strTable, string strField,string strWhere, string strOther)
        {
            if (m_instance.IsOpened)
            {
                Debug.Assert(strTable != string.Empty && strField != string.Empty);
                // For strField "City", strTable "Shop", strWhere "Open=1" and strOther "order by
                // City", the query is "select distinct City from Shop where Open=1 order by City".
                string strSql = string.Format("select distinct {0} from {1} ", strField, strTable);
                if (string.IsNullOrEmpty(strWhere) == false)
                    strSql += string.Format("where {0} ", strWhere);
                // strOther is appended unchanged after the optional where clause, so it must be a
                // valid trailing clause; a null strOther adds nothing.
                strSql += strOther;
                return m_instance.ExecuteForTable(strSql);
            }
            return null;
        }

        /// <summary>
        /// 获得某个表中满足条件的行值
        /// </summary>
        /// <param name="strTable">表名</param>
        /// <param name="strWhere">条件,where语句</param>
        /// <param name="strOther">额外查询</param>
        /// <returns>DataRow</returns>
        public static DataRow GetRowValue(string strTable, string strWhere, string strOther)
        {
            if (m_instance.IsOpened)
            {
                Debug.Assert(strTable != string.Empty);
                string strSql = string.Format("select * from {0} ", strTable);
                if (string.IsNullOrEmpty(strWhere) == false)
                    strSql += string.Format("where {0} ", strWhere);
                strSql += strOther;

                DataTable dataTable = m_instance.ExecuteForTable(strSql);
                // Only the first row is returned, and it stays attached to its DataTable. Null
                // means the connection was closed, the query failed, or no row matched.
                if (dataTable != null && dataTable.Rows.Count > 0)
                    return dataTable.Rows[0];
            }
            return null;
        }
    }// end Sqlite class

}
