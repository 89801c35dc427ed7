// Stand-in for two members of the sqlite-net build XBook was written against, which the package
// sqlite-net-pcl lacks; written over the package's own API.
using System;
using System.Data;

namespace SQLite
{
    public static class SQLiteConnectionExtras
    {
        /// <summary>Runs the query with its ? parameters bound; integer columns come back as int where they fit.</summary>
        public static DataTable Query(this SQLiteConnection conn, string sql, object[] args)
        {
            var table = new DataTable();
            var stmt = SQLite3.Prepare2(conn.Handle, sql);
            try
            {
                for (int i = 0; i < args.Length; i++) Bind(stmt, i + 1, args[i]);
                int columns = SQLite3.ColumnCount(stmt);
                for (int i = 0; i < columns; i++) table.Columns.Add(SQLite3.ColumnName16(stmt, i), typeof(object));
                SQLite3.Result step;
                while ((step = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    var row = new object[columns];
                    for (int i = 0; i < columns; i++) row[i] = Column(stmt, i);
                    table.Rows.Add(row);
                }
                if (step != SQLite3.Result.Done) throw SQLiteException.New(step, SQLite3.GetErrmsg(conn.Handle));
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
            return table;
        }

        /// <summary>The query's first value; result tells whether the query ran.</summary>
        public static T Scalar<T>(this SQLiteConnection conn, string sql, out bool result, params object[] args)
        {
            try
            {
                T value = conn.ExecuteScalar<T>(sql, args);
                result = true;
                return value;
            }
            catch (Exception)
            {
                result = false;
                return default(T);
            }
        }

        static void Bind(SQLitePCL.sqlite3_stmt stmt, int index, object value)
        {
            if (value == null) SQLite3.BindNull(stmt, index);
            else if (value is string) SQLite3.BindText(stmt, index, (string)value, -1, new IntPtr(-1));
            else if (value is bool) SQLite3.BindInt(stmt, index, (bool)value ? 1 : 0);
            else if (value is float || value is double || value is decimal) SQLite3.BindDouble(stmt, index, Convert.ToDouble(value));
            else SQLite3.BindInt64(stmt, index, Convert.ToInt64(value));
        }

        static object Column(SQLitePCL.sqlite3_stmt stmt, int index)
        {
            switch (SQLite3.ColumnType(stmt, index))
            {
                case SQLite3.ColType.Integer:
                    long value = SQLite3.ColumnInt64(stmt, index);
                    return value >= int.MinValue && value <= int.MaxValue ? (object)(int)value : value;
                case SQLite3.ColType.Float: return SQLite3.ColumnDouble(stmt, index);
                case SQLite3.ColType.Text: return SQLite3.ColumnString(stmt, index);
                case SQLite3.ColType.Blob: return SQLite3.ColumnByteArray(stmt, index);
                default: return DBNull.Value;
            }
        }
    }
}
