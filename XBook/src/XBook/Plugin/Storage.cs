/*
 * Gives pages SQLite access. IxvarioSqlConnection wraps one connection. Most databases are copied
 * from disk into memory, while paths containing xxtebook are opened on disk. Storage keeps two
 * static maps with shared keys: Connections holds the wrapper and Databases holds that wrapper's
 * handle. Pages receive the handle as a number or inside a reply string and pass it back to pick
 * the connection. openDatabase and openBookDatabase answer synchronously; executeSql and
 * executeSqlExt run a query asynchronously and return rows as JSON to cordova or websql callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using LitJson;
using System.Runtime.InteropServices;
using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Plugin
{
    /// <summary>
    /// Wraps one SQLite connection plus an unmanaged ANSI copy of the database path. The copy's
    /// address serves as the numeric handle that pages use to name the database, and it differs
    /// from the handle of every other live wrapper.
    /// </summary>
    public class IxvarioSqlConnection
    {
        private SQLiteConnection _conn;

        public SQLiteConnection conn
        {
            set
            {
                if (value != _conn) _conn = value;
            }
            get
            {
                return _conn;
            }
        }

        IntPtr handle = IntPtr.Zero;

        public IntPtr Handle
        {
            set
            {
                if (value != handle) handle = value;
            }
            get
            {
                return handle;
            }
        }

        public IxvarioSqlConnection(string databasePath)
        {
            handle = Marshal.StringToHGlobalAnsi(databasePath);
            // Paths containing xxtebook are opened on disk directly, so writes reach the file.
            if (databasePath.Contains("xxtebook"))
            {
                _conn = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;");
                _conn.Open();
            }
            else
            {
                // The whole disk database is copied into a new in-memory one; the page count of -1
                // copies every page in one step. The disk connection is then closed, so later
                // writes change only the in-memory copy and this class does not write them back to
                // the file.
                if (_conn == null)
                {
                    _conn = new SQLiteConnection("Data Source=:memory:;Version=3;");
                    SQLiteConnection diskDB = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;");
                    diskDB.Open();
                    _conn.Open();
                    diskDB.BackupDatabase(_conn, "main", "main", -1, null, 0);
                    diskDB.Close();
                }
            }
        }

        /// <summary>
        /// The path copy is freed only when the garbage collector finalizes the wrapper; the
        /// connection itself is not closed here.
        /// </summary>
        ~IxvarioSqlConnection()
        {
            _conn = null;
            Marshal.FreeHGlobal(handle);
        }

        /// <summary>
        /// Each arg becomes an unnamed parameter, bound in order to the query's ? placeholders. The
        /// adapter then fills a new DataTable with every result row; a query that returns no rows
        /// yields an empty table.
        /// </summary>
        public DataTable Query(string query, params object[] args)
        {
            DataTable dataTable = new DataTable();
            using (SQLiteCommand sqliteCommand = this._conn.CreateCommand())
            {
                sqliteCommand.CommandText = query;
                sqliteCommand.Connection = this._conn;
                foreach (object arg in args)
                    sqliteCommand.Parameters.Add(new SQLiteParameter { Value = arg });
                using (SQLiteDataAdapter sqliteDataAdapter = new SQLiteDataAdapter(sqliteCommand))
                    sqliteDataAdapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// Runs a statement with no parameters, so any values must already be embedded in sql, as
        /// ReadPlugin does with quote doubling.
        /// </summary>
        public void Execute(string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, this._conn))
            {
                command.Connection = this._conn;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The unboxing cast needs the exact type the provider returns, so asking for int when it
        /// returns long throws. An empty result gives null, which only a reference or nullable T
        /// accepts.
        /// </summary>
        public T Scalar<T>(string query)
        {
            using (SQLiteCommand sqliteCommand = this._conn.CreateCommand())
            {
                sqliteCommand.CommandText = query;
                sqliteCommand.Connection = this._conn;
                sqliteCommand.CommandType = CommandType.Text;
                return (T)sqliteCommand.ExecuteScalar();
            }
        }
    }

    public class Storage : PluginBase
    {

        /// <summary>
        /// openDatabase adds to both maps and openBookDatabase fills both, but openBookDB adds only
        /// to Connections, so a key can have a connection without a handle.
        /// </summary>
        private static Dictionary<string, IxvarioSqlConnection> Connections = new Dictionary<string, IxvarioSqlConnection>();
        private static Dictionary<string, IntPtr> Databases = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Returns the cached wrapper or null and never opens one. A null key makes ContainsKey
        /// throw, and the catch turns that into null.
        /// </summary>
        public static IxvarioSqlConnection GetBookDB(string bookid)
        {
            try
            {
                if (Connections.ContainsKey(bookid))
                {
                    return Connections[bookid];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Acts only on keys present in Databases, so a connection cached only in Connections, as
        /// openBookDB leaves it, stays open. Any failure is ignored.
        /// </summary>
        public static void CloseBookDB(string bookid)
        {
            try
            {
                if (Databases.ContainsKey(bookid))
                {
                    IxvarioSqlConnection connection = Connections[bookid];
                    Connections.Remove(bookid);
                    Databases.Remove(bookid);
                    connection.conn.Close();
                    connection.conn.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// With name "notes": bookid "0" gives WWWPath/content/notes.db, a null or empty bookid
        /// gives AppPath/notes.db, and "b12" gives BooksDBPath/b12.db, where the name is ignored.
        /// </summary>
        public static string GetDbFile(string name, string bookid = null)
        {
            if (bookid == "0")
            {
                return FileSystem.Combine(FileSystem.WWWPath, "content/" + name + ".db");
            }
            else if (string.IsNullOrEmpty(bookid))
            {
                return FileSystem.Combine(FileSystem.AppPath, name + ".db");
            }
            else
            {
                return FileSystem.Combine(FileSystem.BooksDBPath, bookid + ".db");
            }
        }

        /// <summary>
        /// Reuses the wrapper cached for bookid, or opens and caches a new one. Any error, such as
        /// an unreadable file, yields null, and no handle is recorded in Databases.
        /// </summary>
        public static IxvarioSqlConnection openBookDB(string name, string bookid)
        {
            try
            {
                IxvarioSqlConnection connection = GetBookDB(bookid);
                if (connection == null)
                {
                    connection = new IxvarioSqlConnection(GetDbFile(name,bookid));
                    Connections.Add(bookid, connection);
                }
                return connection;
            }
            catch { }
            return null;
        }


        /// <summary>The values the page gives for the query's placeholders.</summary>
        private static object[] QueryArgs(JsonData values)
        {
            // A missing or non-array value binds no parameters.
            if (values == null || !values.IsArray) return new object[0];
            // Each JSON item becomes a value for binding: strings, doubles and booleans as
            // themselves, null as null, and any other item cast to long. For example, ["a", 2.5,
            // true] gives "a", 2.5 and true.
            return ((System.Collections.IList)values).Cast<JsonData>().Select(v => v == null ? null
                : v.IsString ? (string)v : v.IsDouble ? (double)v : v.IsBoolean ? (bool)v : (object)(long)v).ToArray();
        }

        /// <summary>
        /// Expects exactly four arguments, the first naming a database file under AppPath. An
        /// already opened name returns its existing handle. A new name is opened, cached under that
        /// name in both maps, and its handle returned as a double. Any other input gives undefined.
        /// </summary>
        [Async(false)]
        public CefV8Value openDatabase(PluginTaskInfo info)
        {
            var data = JsonMapper.ToObject(info.Args);
            if (data.IsArray && data.Count == 4)
            {
                string dbname = data[0].ToString();
                if (Databases.ContainsKey(dbname))
                {
                    return CefV8Value.CreateDouble(Databases[dbname].ToInt64());
                }
                else
                {
                    IxvarioSqlConnection connection = new IxvarioSqlConnection(GetDbFile(dbname));
                    Connections.Add(dbname, connection);
                    Databases.Add(dbname, connection.Handle);
                    return CefV8Value.CreateDouble(connection.Handle.ToInt64());
                }
            }
            return CefV8Value.CreateUndefined();
        }

        [Async(false)]
        public CefV8Value openBookDatabase(PluginTaskInfo info)
        {
            var data = JsonMapper.ToObject(info.Args);
            // Five arguments are expected. The first is the database name and the fifth is the
            // book id, and the book id, not the name, keys both maps.
            if (data.IsArray && data.Count == 5)
            {
                string dbname = data[0].ToString();
                string bookid = data[4].ToString();

                if (Databases.ContainsKey(bookid))
                {
                    // The reply is length-prefixed, and the number counts the characters from S01
                    // to the end. For callback id cb1 and handle 123456, the count is 5 + 3 + 6 +
                    // 1 = 15, giving "15 S01 cb1 n123456".
                    return CefV8Value.CreateString(string.Format((5 + info.CallbackID.Length + Databases[bookid].ToInt64().ToString().Length + 1)
                        + " S01 {0} n{1}", info.CallbackID, Databases[bookid].ToInt64()));
                }
                else
                {
                    string dbfile = GetDbFile(dbname, bookid);

                    // A connection already cached by openBookDB is reused here and given its
                    // handle entry.
                    IxvarioSqlConnection connection = GetBookDB(bookid);
                    if (connection == null)
                    {
                        connection = new IxvarioSqlConnection(dbfile);
                        Connections.Add(bookid, connection);
                    }
                    Databases[bookid] = connection.Handle;
                    return CefV8Value.CreateString(string.Format((5 + info.CallbackID.Length + connection.Handle.ToInt64().ToString().Length + 1)
                        + " S01 {0} n{1}", info.CallbackID, connection.Handle.ToInt64()));
                }
            }
            return CefV8Value.CreateUndefined();
        }


        /// <summary>
        /// Runs one query for a page, with arguments [database, sql, values, execid]. A string
        /// database is a book id looked up directly, and a number is a handle matched back to its
        /// key in Databases. Handle-addressed databases reply through the cordova success callback
        /// with {id, data}; book databases reply with the bare row array through the storage
        /// module's completeQuery.
        /// </summary>
        [Async(true)]
        public void executeSql(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                System.Console.WriteLine("context is invalid");
                return;
            }
            info.Context.Enter();
            CefV8Value val; CefV8Exception ex;

            string msg = "read data error";
            try
            {

                var data = JsonMapper.ToObject(info.Args);
                if (data.IsArray && data.Count == 4)
                {
                    msg = "args ok";
                    IntPtr dbptr = IntPtr.Zero;
                    string bookid = null;
                    string dbname = null;
                    string query = "";
                    string execid = "";

                    if (data[0] != null)
                    {
                        if (data[0].IsString)
                        {
                            bookid = data[0].ToString();
                            // An unknown book id throws KeyNotFoundException here. That lands in
                            // the catch and ends in an error callback carrying msg args ok.
                            dbptr = Databases[bookid];
                            dbname = bookid;
                        }
                        else if (data[0].IsDouble || data[0].IsInt || data[0].IsLong)
                        {
                            // Handles may arrive as JSON doubles. A handle with no matching entry
                            // leaves dbname null and fails the check below.
                            dbptr = new IntPtr(data[0].IsDouble ? (long)(double)data[0] : (long)data[0]);
                            dbname = Databases.FirstOrDefault(d => d.Value == dbptr).Key;
                        }
                    }
                    if (data[1] != null)
                    {
                        if (data[1].IsString)
                        {
                            query = data[1].ToString();
                        }
                        else if (data[1].IsArray && data[1].Count > 0)
                        {
                            // An sql given as an array uses its first item.
                            query = data[1][0].ToString();
                        }
                    }


                    if (data[3] != null)
                    {
                        execid = data[3].ToString();
                    }

                    if (dbptr != System.IntPtr.Zero && !string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(execid) && dbname != null && Connections.ContainsKey(dbname))
                    {
                        msg = "args checked";
                        IxvarioSqlConnection db = Connections[dbname];
                        JsonWriter jsonWriter = new JsonWriter();
                        // The {id, data: [...]} wrapper is written only for handle-addressed
                        // databases; book queries get the bare array.
                        if (string.IsNullOrEmpty(bookid))
                        {
                            jsonWriter.WriteObjectStart();
                            jsonWriter.Write(execid, "id");
                            jsonWriter.WritePropertyName("data");
                        }
                        jsonWriter.WriteArrayStart();
                        DataTable dt = db.Query(query, QueryArgs(data[2]));
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                jsonWriter.WriteObjectStart();
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    // Each row becomes an object keyed by column name. Nulls,
                                    // strings, ints, floats, longs and doubles are written, and a
                                    // cell of any other type, such as a byte array, is left out of
                                    // the object.
                                    object cell = dt.Rows[i][j];
                                    if (cell == null || cell is DBNull)
                                    {
                                        jsonWriter.Write((string)null, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is string)
                                    {
                                        jsonWriter.Write((string)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is int)
                                    {
                                        jsonWriter.Write((int)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is float)
                                    {
                                        jsonWriter.Write((double)((float)cell), dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is long)
                                    {
                                        jsonWriter.Write((long)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is double)
                                    {
                                        jsonWriter.Write((double)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                }
                                jsonWriter.WriteObjectEnd();
                            }
                        }
                        jsonWriter.WriteArrayEnd();
                        msg = "data ok";
                        if (string.IsNullOrEmpty(bookid))
                        {
                            jsonWriter.WriteObjectEnd();
                            // The writer is formatted into the script through ToString, so its
                            // JSON text appears unquoted as an object literal.
                            info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", new object[]
                            {
                        info.CallbackID,
                        Result.OK,
                        jsonWriter
                            }), string.Empty, 0, out val, out ex);
                        }
                        else
                        {
                            info.Context.TryEval(string.Format("window.cordova.require('cordova/plugin/android/storage').completeQuery('{0}',{1});", new object[]
                            {
                        execid,
                        jsonWriter
                            }), string.Empty, 0, out val, out ex);
                        }

                        info.Context.Exit();
                        return;
                    }
                    // Reached when the handle, sql, execid or cached connection is missing.
                    // Handle-addressed calls fail through cordova, and book calls fail through
                    // failQuery with the message first and execid second.
                    if (string.IsNullOrEmpty(bookid))
                    {
                        info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
                        {
                                info.CallbackID,
                                Result.NOT_FOUND_ERR,
                                "参数错误"
                        }), string.Empty, 0, out val, out ex);
                    }
                    else
                    {
                        info.Context.TryEval(string.Format("window.cordova.require('cordova/plugin/android/storage').failQuery('{0}','{1}');", new object[]
                        {
                            "参数错误",
                            execid
                        }), string.Empty, 0, out val, out ex);
                    }
                    info.Context.Exit();
                    return;
                }
            }
            catch (Exception ex2)
            {
                // Exceptions are logged and, like an argument array of the wrong length, end in
                // the cordova error below carrying msg, which shows the last stage reached.
                Log.log("Storage:Error!" + ex2.Message + "|message:" + msg + "\r\n", "_plugin.txt");
            }
            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
            {
                info.CallbackID,
                Result.NOT_FOUND_ERR,
                msg
            }), string.Empty, 0, out val, out ex);
            info.Context.Exit();
        }

        /// <summary>
        /// Works like executeSql, except that the first argument is always read as text and used as
        /// a key into Connections, so Databases is never consulted. Book replies go to
        /// window.websql, and short cells are written as numbers and byte cells as text.
        /// </summary>
        [Async(true)]
        public void executeSqlExt(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                System.Console.WriteLine("context is invalid");
                return;
            }
            info.Context.Enter();
            CefV8Value val; CefV8Exception ex;

            string msg = "read data error";
            try
            {
                var data = JsonMapper.ToObject(info.Args);
                if (data.IsArray && data.Count == 4)
                {
                    msg = "args ok";
                    string bookid = null;
                    string query = "";
                    string execid = "";
                    bookid = data[0].ToString();

                    if (data[1] != null)
                    {
                        if (data[1].IsString)
                        {
                            query = data[1].ToString();
                        }
                        else if (data[1].IsArray && data[1].Count > 0)
                        {
                            query = data[1][0].ToString();
                        }
                    }
                    if (data[3] != null)
                    {
                        execid = data[3].ToString();
                    }
                    if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(execid) && Connections.ContainsKey(bookid))
                    {
                        msg = "args checked";
                        IxvarioSqlConnection db = Connections[bookid];
                        JsonWriter jsonWriter = new JsonWriter();
                        // bookid is always set from the first argument here, so only an empty key
                        // takes the cordova branches.
                        if (string.IsNullOrEmpty(bookid))
                        {
                            jsonWriter.WriteObjectStart();
                            jsonWriter.Write(execid, "id");
                            jsonWriter.WritePropertyName("data");
                        }
                        jsonWriter.WriteArrayStart();
                        DataTable dt = db.Query(query, QueryArgs(data[2]));
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                jsonWriter.WriteObjectStart();
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    object cell = dt.Rows[i][j];
                                    if (cell == null || cell is DBNull)
                                    {
                                        jsonWriter.Write((string)null, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is string)
                                    {
                                        jsonWriter.Write((string)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is float)
                                    {
                                        jsonWriter.Write((double)((float)cell), dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is long)
                                    {
                                        jsonWriter.Write((long)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is int)
                                    {
                                        jsonWriter.Write((int)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is short)
                                    {
                                        jsonWriter.Write((int)((short)cell), dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is byte)
                                    {
                                        jsonWriter.Write(((byte)cell).ToString(), dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                    if (cell is double)
                                    {
                                        jsonWriter.Write((double)cell, dt.Columns[j].ColumnName);
                                        continue;
                                    }
                                }
                                jsonWriter.WriteObjectEnd();
                            }
                        }
                        jsonWriter.WriteArrayEnd();
                        msg = "data ok";
                        if (string.IsNullOrEmpty(bookid))
                        {
                            jsonWriter.WriteObjectEnd();
                            info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", new object[]
                            {
                        info.CallbackID,
                        Result.OK,
                        jsonWriter
                            }), string.Empty, 0, out val, out ex);
                        }
                        else
                        {
                            info.Context.TryEval(string.Format("window.websql.completeQuery('{0}',{1});", new object[]
                            {
                        execid,
                        jsonWriter
                            }), string.Empty, 0, out val, out ex);
                        }

                        info.Context.Exit();
                        return;
                    }
                    if (string.IsNullOrEmpty(bookid))
                    {
                        info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", new object[]
                        {
                                info.CallbackID,
                                Result.NOT_FOUND_ERR,
                                "参数错误"
                        }), string.Empty, 0, out val, out ex);
                    }
                    else
                    {
                        info.Context.TryEval(string.Format("window.websql.failQuery('{0}','{1}');", new object[]
                        {
                            "参数错误",
                            execid
                        }), string.Empty, 0, out val, out ex);
                    }
                    info.Context.Exit();
                    return;
                }
            }
            catch (Exception ex2)
            {
                Log.log("Storage:Error!" + ex2.Message + "|message:" + msg + "\r\n", "_err.txt");
            }
            // Failures here go to the page's console with the raw arguments instead of a cordova
            // callback, so the caller's callback never fires.
            info.Context.TryEval(string.Format("console.log('Storage:Error!{0}',{1});", new object[]
            {
                msg,info.Args
            }), string.Empty, 0, out val, out ex);
            info.Context.Exit();
        }
    }
}
