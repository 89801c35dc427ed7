using System;

namespace SQLite
{
    /// <summary>
    /// Represents an exception thrown by SQLite.net.
    /// </summary>
    public class SQLiteException : Exception
    {
        /// <summary>
        /// An error code log.
        /// </summary>
        public SQLite3.Result Result { get; private set; }

        /// <summary>
        /// Constructor with an exception type.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="message"></param>
        protected SQLiteException (SQLite3.Result r,string message) : base (message)
        {
            Result = r;
        }

        /// <summary>
        /// Object-oriented constructor.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static SQLiteException New (SQLite3.Result r, string message)
        {
            // Use this factory, since the constructor is protected. Result keeps the
            // SQLite3.Result code alongside the message.
            return new SQLiteException (r, message);
        }

    }
}
