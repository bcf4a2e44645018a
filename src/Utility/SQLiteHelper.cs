/*
 * Runs SQL against SQLite through ADO.NET. The target is a user.db file in the application's base
 * directory by default, or a connection string, open connection or transaction that the caller
 * supplies. Most execute methods pass through PrepareCommand, which opens the connection if
 * needed, sets the text and any transaction, and attaches the parameters; each method clears the
 * command's parameters after it runs. Overloads that take a connection string own their
 * connection, while those taking a connection or transaction leave it open for the caller. Rows
 * become objects through a ConvertToModelHandler, which defaults to reflection by column name, and
 * ExecutePage adds paging based on COUNT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.IO;

public class SQLiteHelper
{
    /// <summary>
    /// 数据库连接字符串
    /// </summary>
    public static string ConnectionString = $@"Data Source={Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user.db")}";
    /// <summary>
    /// 把DataRow转换成Entity的委托
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="dr">IDataReader对象</param>
    /// <returns>对象实体</returns>
    public delegate T ConvertToModelHandler<T>(IDataReader dr);
    /// <summary>
    /// 默认转换方法，需要T的属性与数据库字段名相同，不区分大小写
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="dr">IDataReader对象</param>
    /// <returns>对象实体</returns>
    public static T DefaultConvertToModelHandler<T>(IDataReader dr)
    {
        // T must be creatable by Activator, for example through a public parameterless
        // constructor, or CreateInstance throws before any row data is read.
        Type t = typeof(T);
        T ent = (T)Activator.CreateInstance(t);
        PropertyInfo[] pis = t.GetProperties();
        // The set holds the reader's column names in lower case, so a property named UserName
        // matches a column named username. Properties with no matching column are skipped and keep
        // the value the constructor gave them.
        HashSet<string> set = new HashSet<string>();
        for (int i = 0; i < dr.FieldCount; i++)
        {
            set.Add(dr.GetName(i).ToLower());
        }
        foreach (PropertyInfo pi in pis)
        {
            object value = null;
            if (set.Contains(pi.Name.ToLower()))
            {
                // The indexer is called with the property's own spelling, not the column's
                // spelling.
                object temp = dr[pi.Name];
                // A SQL NULL is written to the property as null, and the loop moves on to the next
                // property without any conversion.
                if (temp == null || temp == DBNull.Value)
                {
                    pi.SetValue(ent, value, null);
                    continue;
                }

                if (pi.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts either a member name or a number in text form, so a
                    // stored 1 or a stored "Active" both parse. Text that matches no member
                    // throws.
                    value = Enum.Parse(pi.PropertyType, temp.ToString());
                }
                else if (pi.PropertyType.FullName.Contains("System.Nullable"))
                {
                    // The NullableConverter is tried first. When it cannot convert from the raw
                    // type, the value is converted to the underlying type instead. For example,
                    // SQLite returns an INTEGER 5 as Int64; for an int? property the converter
                    // declines Int64, so ChangeType(5L, int) gives 5. If neither path applies, the
                    // property gets null.
                    NullableConverter nullableConverter = new NullableConverter(pi.PropertyType);
                    if (nullableConverter.CanConvertFrom(temp.GetType()))
                        value = nullableConverter.ConvertFrom(temp);
                    else if (temp is IConvertible)
                        value = Convert.ChangeType(temp, nullableConverter.UnderlyingType);
                }
                else
                {
                    // For other types Convert.ChangeType does the work. An Int64 too large for an
                    // int property throws OverflowException, and a source value that is not
                    // IConvertible throws InvalidCastException.
                    value = Convert.ChangeType(temp, pi.PropertyType);
                }


                pi.SetValue(ent, value, null);
            }
        }
        return ent;
    }

    #region 同步执行
    #region ExecuteNonQuery
    /// <summary>
    /// 执行SQL语句，返回影响的记录数
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>影响的记录数</returns>
    public static int ExecuteNonQuery(string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        // The using block disposes the connection when the method returns or throws, so nothing
        // stays open after the call.
        using (SQLiteConnection conn = new SQLiteConnection(ConnectionString))
        {
            PrepareCommand(cmd, conn, null, cmdText, commandParameters);
            int val = cmd.ExecuteNonQuery();
            // Clearing detaches the caller's parameter objects from this command once it has run.
            cmd.Parameters.Clear();
            return val;
        }
    }
    /// <summary>
    /// 执行SQL语句，返回影响的记录数
    /// </summary>
    /// <param name="connectionString">连接字符串</param>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>影响的记录数</returns>
    public static int ExecuteNonQuery(string connectionString, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        using (SQLiteConnection conn = new SQLiteConnection(connectionString))
        {
            PrepareCommand(cmd, conn, null, cmdText, commandParameters);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            return val;
        }
    }
    /// <summary>
    /// 执行SQL语句，返回影响的记录数
    /// </summary>
    /// <param name="connection">已经存在的数据库连接</param>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>影响的记录数</returns>
    public static int ExecuteNonQuery(SQLiteConnection connection, string cmdText, List<SQLiteParameter> commandParameters)
    {
        // The caller's connection is opened if it is closed, but it is never closed here, so the
        // caller keeps ownership of it.
        SQLiteCommand cmd = new SQLiteCommand();

        PrepareCommand(cmd, connection, null, cmdText, commandParameters);
        int val = cmd.ExecuteNonQuery();
        cmd.Parameters.Clear();
        return val;
    }
    /// <summary>
    /// 执行SQL语句，返回影响的记录数
    /// </summary>
    /// <param name="trans">已经存在的事务</param>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>影响的记录数</returns>
    public static int ExecuteNonQuery(SQLiteTransaction trans, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        // The command runs on the transaction's own connection and inside that transaction. A null
        // transaction throws when its Connection is read, and committing or rolling back is left
        // to the caller.
        PrepareCommand(cmd, trans.Connection, trans, cmdText, commandParameters);
        int val = cmd.ExecuteNonQuery();
        cmd.Parameters.Clear();
        return val;
    }
    #endregion

    #region ExecuteList
    /// <summary>
    /// 执行SQL语句，返回对象集合
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <param name="convertHandler">Dr2Ent的适配器</param>
    /// <returns>对象集合</returns>
    public static List<T> ExecuteList<T>(string cmdText, List<SQLiteParameter> commandParameters, ConvertToModelHandler<T> convertHandler)
    {
        // A null handler falls back to the default reflection mapping, so the caller only needs to
        // supply one for custom column handling.
        if (convertHandler == null)
            convertHandler = new ConvertToModelHandler<T>(DefaultConvertToModelHandler<T>);

        List<T> list = new List<T>();

        // The reader was opened with CloseConnection, so disposing it at the end of this block
        // also closes the connection it owns. A query with no rows returns an empty list.
        using (SQLiteDataReader reader = ExecuteReader(ConnectionString, cmdText, commandParameters))
        {
            while (reader.Read())
            {
                list.Add(convertHandler(reader));
            }
        }
        return list;
    }
    #endregion

    #region ExecuteEntity
    /// <summary>
    /// 执行SQL语句，返回对象
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <param name="convertHandler">Dr2Ent的适配器</param>
    /// <returns>对象实体</returns>
    public static T ExecuteEntity<T>(string cmdText, List<SQLiteParameter> commandParameters, ConvertToModelHandler<T> convertHandler)
    {
        if (convertHandler == null)
            convertHandler = new ConvertToModelHandler<T>(DefaultConvertToModelHandler<T>);

        List<T> list = new List<T>();
        using (SQLiteDataReader reader = ExecuteReader(ConnectionString, cmdText, commandParameters))
        {
            // Only the first row is converted, and any further rows are ignored.
            if (reader.Read())
            {
                list.Add(convertHandler(reader));
            }
        }

        if (list.Count > 0)
            return list[0];
        // When there are no rows, the result is default(T), which is null for a reference type.
        return default(T);
    }
    #endregion

    #region ExecuteReader
    /// <summary>
    /// 执行SQL语句，返回SQLiteDataReader
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>SQLiteDataReader实例</returns>
    public static SQLiteDataReader ExecuteReader(string cmdText, List<SQLiteParameter> commandParameters)
    {
        return ExecuteReader(ConnectionString, cmdText, commandParameters);
    }
    /// <summary>
    /// 执行SQL语句，返回SQLiteDataReader
    /// </summary>
    /// <param name="connectionString">连接字符串</param>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>SQLiteDataReader实例</returns>
    public static SQLiteDataReader ExecuteReader(string connectionString, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();
        // The connection is not in a using block because the returned reader must outlive this
        // method. CommandBehavior.CloseConnection hands the closing of the connection to the
        // reader, so the caller must dispose the reader.
        SQLiteConnection conn = new SQLiteConnection(connectionString);
        try
        {
            PrepareCommand(cmd, conn, null, cmdText, commandParameters);
            SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            cmd.Parameters.Clear();
            return reader;
        }
        catch
        {
            // If anything fails before a reader exists, nothing else would close the connection,
            // so it is closed here and the original exception is rethrown.
            conn.Close();
            throw;
        }
    }
    /// <summary>
    /// 执行SQL语句，返回SQLiteDataReader，不关闭连接
    /// 此方法不建议使用注意连接的关闭
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>SQLiteDataReader实例</returns>
    public static SQLiteDataReader ExecuteReader(SQLiteConnection connection, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        PrepareCommand(cmd, connection, null, cmdText, commandParameters);
        // No CloseConnection flag is used here, so the caller's connection stays open even after
        // the reader is closed.
        SQLiteDataReader reader = cmd.ExecuteReader();
        cmd.Parameters.Clear();
        return reader;
    }
    #endregion

    #region ExecuteScalar
    /// <summary>
    /// 执行SQL语句，返回记录集中第一行第一列,忽略其他行与列
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>记录集中第一行第一列</returns>
    public static object ExecuteScalar(string cmdText, List<SQLiteParameter> commandParameters)
    {
        return ExecuteScalar(ConnectionString, cmdText, commandParameters);
    }

    /// <summary>
    /// 执行SQL语句，返回记录集中第一行第一列,忽略其他行与列
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>记录集中第一行第一列</returns>
    public static object ExecuteScalar(string connectionString, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();
        using (SQLiteConnection conn = new SQLiteConnection(connectionString))
        {
            PrepareCommand(cmd, conn, null, cmdText, commandParameters);
            // ExecuteScalar returns the first column of the first row, null when there are no
            // rows, or DBNull.Value when that cell is NULL.
            object val = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            return val;
        }
    }

    /// <summary>
    /// 执行SQL语句，返回记录集中第一行第一列,忽略其他行与列
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>记录集中第一行第一列</returns>
    public static object ExecuteScalar(SQLiteConnection connection, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        PrepareCommand(cmd, connection, null, cmdText, commandParameters);
        object val = cmd.ExecuteScalar();
        cmd.Parameters.Clear();
        return val;
    }

    /// <summary>
    /// 执行SQL语句，返回记录集中第一行第一列,忽略其他行与列
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>记录集中第一行第一列</returns>
    public static object ExecuteScalar(SQLiteTransaction trans, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        PrepareCommand(cmd, trans.Connection, trans, cmdText, commandParameters);
        object val = cmd.ExecuteScalar();
        cmd.Parameters.Clear();
        return val;
    }
    #endregion

    #region ExecuteTable
    /// <summary>
    /// 执行SQL语句，返回DataTable
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>DataTable</returns>
    public static DataTable ExecuteTable(string cmdText, List<SQLiteParameter> commandParameters)
    {
        return ExecuteTable(ConnectionString, cmdText, commandParameters);
    }
    /// <summary>
    /// 执行SQL语句，返回DataTable
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>DataTable</returns>
    public static DataTable ExecuteTable(string connectionString, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();
        using (SQLiteConnection conn = new SQLiteConnection(connectionString))
        {
            PrepareCommand(cmd, conn, null, cmdText, commandParameters);
            SQLiteDataAdapter adapter = new SQLiteDataAdapter();
            adapter.SelectCommand = cmd;
            DataSet ds = new DataSet();
            // The adapter fills a DataSet under the table name "Result", and that same name is
            // used to return the table. The table is disconnected from the database, so it can
            // still be used after the connection is disposed.
            adapter.Fill(ds, "Result");
            cmd.Parameters.Clear();
            return ds.Tables["Result"];
        }
    }
    /// <summary>
    /// 执行SQL语句，返回DataTable
    /// </summary>
    /// <param name="cmdText">T-SQL语句</param>
    /// <param name="commandParameters">参数对应数组</param>
    /// <returns>DataTable</returns>
    public static DataTable ExecuteTable(SQLiteConnection connection, string cmdText, List<SQLiteParameter> commandParameters)
    {
        SQLiteCommand cmd = new SQLiteCommand();

        PrepareCommand(cmd, connection, null, cmdText, commandParameters);
        SQLiteDataAdapter adapter = new SQLiteDataAdapter();
        adapter.SelectCommand = cmd;
        DataSet ds = new DataSet();
        // Because the connection was already open before Fill, the adapter leaves it open
        // afterwards.
        adapter.Fill(ds, "Result");
        cmd.Parameters.Clear();
        return ds.Tables["Result"];
    }
    #endregion

    #region ExecutePage
    /// <summary>
    /// 执行SQL语句，返回DataTable
    /// </summary>
    /// <param name="allFields">查询字段，* 或者, | WMS_Locations.*, WMS_LocationTypes.LocationTypeName 等</param>
    /// <param name="tablesAndWhere">表与Where 语句，| WMS_Locations LEFT JOIN WMS_LocationTypes ON WMS_Locations.LocationTypeNo = WMS_LocationTypes.LocationTypeNo</param>
    /// <param name="orderFields">排序字段，是order by 后的条件，| LocationCode</param>
    /// <param name="pageIndex">分页的页号</param>
    /// <param name="pageSize">分页的大小</param>
    /// <param name="recordCount">返回查询的记录数</param>
    /// <param name="pageCount">返回查询的总页数</param>
    /// <param name="commandParameters">参数字段</param>
    /// <returns></returns>
    public static List<T> ExecutePage<T>(string allFields, string tablesAndWhere, string orderFields, int pageIndex, int pageSize, out int recordCount, out int pageCount, ConvertToModelHandler<T> getModelHandler, List<SQLiteParameter> commandParameters)
    {

        // The page is fully read into a list inside the inner call, so disposing this connection
        // on return loses no data.
        using (SQLiteConnection conn = new SQLiteConnection(ConnectionString))
        {
            conn.Open();
            return ExecutePage(conn, allFields, tablesAndWhere, orderFields, pageIndex, pageSize, out recordCount, out pageCount, getModelHandler, commandParameters);
        }
    }

    /// <summary>
    /// 执行SQL语句，返回DataTable
    /// </summary>
    /// <param name="allFields">查询字段，* 或者, | WMS_Locations.*, WMS_LocationTypes.LocationTypeName 等</param>
    /// <param name="tablesAndWhere">表与Where 语句，| WMS_Locations LEFT JOIN WMS_LocationTypes ON WMS_Locations.LocationTypeNo = WMS_LocationTypes.LocationTypeNo</param>
    /// <param name="orderFields">排序字段，是order by 后的条件，| LocationCode</param>
    /// <param name="pageIndex">分页的页号</param>
    /// <param name="pageSize">分页的大小</param>
    /// <param name="recordCount">返回查询的记录数</param>
    /// <param name="pageCount">返回查询的总页数</param>
    /// <param name="commandParameters">参数字段</param>
    /// <returns></returns>
    public static List<T> ExecutePage<T>(SQLiteConnection connection, string allFields, string tablesAndWhere, string orderFields, int pageIndex, int pageSize, out int recordCount, out int pageCount, SQLiteHelper.ConvertToModelHandler<T> getModelHandler, List<SQLiteParameter> commandParameters)
    {
        if (getModelHandler == null)
            getModelHandler = new ConvertToModelHandler<T>(DefaultConvertToModelHandler<T>);
        recordCount = 0;
        pageCount = 0;

        // A pageSize of zero or less returns an empty list with both counts at zero. This return
        // also prevents the division by pageSize below.
        if (pageSize <= 0)
            return new List<T>();

        if (connection.State != ConnectionState.Open)
            connection.Open();

        // The count wraps the same select, source and ordering as a subquery, so the count matches
        // the rows the page query can reach.
        string strCount = $@"SELECT COUNT(*) FROM (SELECT {allFields} FROM {tablesAndWhere} ORDER BY {orderFields}) AS T";

        SQLiteCommand cmd = new SQLiteCommand(strCount, connection);
        // Null items in the parameter list are skipped rather than added to the command.
        if (commandParameters != null)
        {
            foreach (SQLiteParameter item in commandParameters)
            {
                if (item != null)
                    cmd.Parameters.Add(item);
            }
        }

        recordCount = int.Parse(cmd.ExecuteScalar().ToString());

        // This is a ceiling division. For example, 25 records at 10 per page gives 25 / 10 + 1 = 3
        // pages, while 20 records gives exactly 2.
        if (recordCount % pageSize == 0)
        {
            pageCount = recordCount / pageSize;
        }
        else
        {
            pageCount = recordCount / pageSize + 1;
        }

        // Out-of-range page numbers are clamped. Asking for page 5 of 3 returns page 3. With no
        // records pageCount is 0, so pageIndex first becomes 0 and then 1, which gives an offset
        // of 0 and an empty list.
        if (pageIndex > pageCount)
            pageIndex = pageCount;
        if (pageIndex < 1)
            pageIndex = 1;

        // The offset is zero-based. Page 3 with a page size of 10 gives (3 - 1) * 10 = 20.
        int beginIndex = (pageIndex - 1) * pageSize;

        StringBuilder strSql = new StringBuilder();
        // In SQLite, LIMIT offset,count with the values above reads as LIMIT 20,10, which returns
        // the 21st to 30th rows in the given order.
        strSql.AppendFormat("SELECT {0} FROM {1} ORDER BY {2} LIMIT {3},{4}", allFields, tablesAndWhere, orderFields, beginIndex, pageSize);

        // The same command object is reused, so the parameters added for the count query also bind
        // the placeholders in the page query.
        cmd.CommandText = strSql.ToString();
        List<T> list = new List<T>();
        using (SQLiteDataReader reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                list.Add(getModelHandler(reader));
            }
        }
        cmd.Parameters.Clear();
        return list;
    }
    #endregion

    /// <summary>
    /// The connection is opened here when it is not already open, which lets the owning overloads
    /// pass in a new, closed connection. A transaction is attached only when one is given.
    /// </summary>
    private static void PrepareCommand(SQLiteCommand cmd, SQLiteConnection conn, SQLiteTransaction trans, string cmdText, List<SQLiteParameter> cmdParms)
    {
        if (conn.State != ConnectionState.Open)
            conn.Open();

        cmd.Connection = conn;
        cmd.CommandText = cmdText;

        if (trans != null)
            cmd.Transaction = trans;

        if (cmdParms != null)
        {
            foreach (SQLiteParameter parm in cmdParms)
            {
                cmd.Parameters.Add(parm);
            }
        }
    }

    #endregion
}
