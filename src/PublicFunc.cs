/*=======================================
 公共函数
 用于显示数据库操作中的异常
=========================================*/

using System;
using System.Reflection;

namespace ZalneNex.Db
{
    /// <summary>
    /// Helpers shared by the database code.
    /// </summary>
    public static class PublicFunc
    {
        /// <summary>
        /// 显示异常信息(写入标准错误流,不引发异常)
        /// </summary>
        /// <param name="err">异常</param>
        /// <param name="method">发生异常的方法</param>
        /// <param name="strText">相关的SQL语句或连接字符串</param>
        public static void ShowExceptionErr(Exception err, MethodBase method, string strText)
        {
            // Only the type's short name is printed, without its namespace. For example, an error
            // in method Open of class Db with text T prints "Db.Open: <message> [T]".
            Console.Error.WriteLine("{0}.{1}: {2} [{3}]", method.DeclaringType.Name, method.Name, err.Message, strText);
        }
    }
}
