/*
 * Wraps the system SQLite library through P/Invoke to open one database file and run parameterized
 * SQL against it. SqliteDatabase owns the connection handle, and each Prepare call creates a
 * SqliteStatement that binds its arguments, is stepped row by row and must be disposed to finalize
 * it. Execute, QueryString and InTransaction are all built on that prepare, step and dispose cycle
 * over the shared handle. Failures reported by native calls surface as IOException, usually
 * carrying the SQLite result code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Feedback {
internal sealed class SqliteDatabase : IDisposable {
    private const string SqliteLibrary = "winsqlite3.dll";
    /// <summary>
    /// Connection handle, zero once closed; Dispose checks for zero so a second call does nothing.
    /// </summary>
    private IntPtr handle;
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int OpenV2(byte[] fileName, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_close_v2", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int CloseV2(IntPtr db);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int BusyTimeout(IntPtr db, int milliseconds);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int PrepareV2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int FinalizeStatement(IntPtr statement);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int StepStatement(IntPtr statement);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_bind_text", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int BindText(IntPtr statement, int index, byte[] text, int length, IntPtr destructor);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_bind_int64", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int BindInt64(IntPtr statement, int index, long value);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_column_text16", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern IntPtr ColumnText16(IntPtr statement, int column);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_column_bytes16", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ColumnBytes16(IntPtr statement, int column);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ColumnBytes(IntPtr statement, int column);
    [DllImport(SqliteLibrary, EntryPoint = "sqlite3_column_type", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ColumnType(IntPtr statement, int column);
    internal SqliteDatabase(string path) {
        // The path is made absolute before the parent folder is created and the file is checked.
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An existing database file that is a reparse point, such as a symbolic link, is refused
        // so the file cannot be redirected elsewhere.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("任务数据库不可重定向");
        int result = OpenV2(ToUtf8Z(path), out handle, 0x00010006, IntPtr.Zero);
        // Dispose runs before throwing because a failed open can still leave a handle that must be
        // closed.
        if (result != 0) { Dispose(); throw new IOException("无法打开任务数据库（" + result + "）"); }
        // Lock contention makes SQLite retry for up to 3000 ms before a statement fails as busy.
        BusyTimeout(handle, 3000);
        try {
            // WAL journaling, full syncs and foreign key enforcement apply to this connection
            // only, so they are set on every open; a failure closes the handle before rethrowing.
            this.Execute("PRAGMA journal_mode=WAL");
            this.Execute("PRAGMA synchronous=FULL");
            this.Execute("PRAGMA foreign_keys=ON");
        } catch {
            Dispose();
            throw;
        }
    }

    private static byte[] ToUtf8Z(string text) {
        // SQLite takes NUL-terminated UTF-8, so a zero terminator is appended before encoding.
        return Encoding.UTF8.GetBytes(text + "\0");
    }

    internal SqliteStatement Prepare(string sql, params object[] args) {
        return new SqliteStatement(handle, sql, args);
    }

    internal void Execute(string sql, params object[] args) {
        // Steps until the statement reports done and ignores any rows it returns.
        using (SqliteStatement statement = this.Prepare(sql, args)) while (statement.Step()) {}
    }

    internal string QueryString(string sql, params object[] args) {
        // Returns column 0 of the first row, or null when the query yields no rows.
        using (SqliteStatement statement = this.Prepare(sql, args)) return statement.Step() ? statement.GetText(0) : null;
    }

    internal void InTransaction(Action action) {
        // BEGIN IMMEDIATE takes the write lock at once, so lock contention shows up here rather
        // than partway through the action.
        this.Execute("BEGIN IMMEDIATE");
        try { action(); this.Execute("COMMIT"); } catch {
            // A failing ROLLBACK that raises IOException is ignored so the exception from the
            // action or COMMIT is the one rethrown.
            try { this.Execute("ROLLBACK"); } catch (IOException) {}
            throw;
        }
    }

    public void Dispose() {
        if (handle != IntPtr.Zero) {
            CloseV2(handle);
            handle = IntPtr.Zero;
        }
    }

    internal sealed class SqliteStatement : IDisposable {
        private IntPtr statement;
        internal SqliteStatement(IntPtr db, string sql, object[] args) {
            int result = SqliteDatabase.PrepareV2(db, SqliteDatabase.ToUtf8Z(sql), -1, out statement, IntPtr.Zero);
            if (result != 0) throw new IOException("任务数据库语句准备失败（" + result + "）");
            try {
                for (int index = 0; index < args.Length; index++) {
                    byte[] text = args[index] as string != null ? SqliteDatabase.ToUtf8Z((string)args[index]) : null;
                    // Parameters are numbered from 1 in SQLite, hence index + 1. Strings bind as
                    // text with length text.Length - 1 so the appended NUL is left out. The -1
                    // destructor tells SQLite to take its own copy of the bytes. Every other
                    // argument goes through Convert.ToInt64 and binds as a 64-bit integer.
                    result = text == null ? SqliteDatabase.BindInt64(statement, index + 1, Convert.ToInt64(args[index])) : SqliteDatabase.BindText(statement, index + 1, text, text.Length - 1, new IntPtr(-1));
                    if (result != 0) throw new IOException("任务数据库参数写入失败");
                }
            } catch { Dispose(); throw; }
        }

        internal bool Step() {
            int result = SqliteDatabase.StepStatement(statement);
            // SQLite returns 100 when a row is ready and 101 when the statement has finished; any
            // other code is thrown as an error.
            if (result == 100) return true;
            if (result == 101) return false;
            throw new IOException("任务数据库操作失败（" + result + "）");
        }

        internal bool IsNull(int column) { return SqliteDatabase.ColumnType(statement, column) == 5; }

        internal string GetText(int column) {
            // The UTF-8 byte size is checked first, so an empty or NULL value returns "" without
            // any conversion, and anything above 64 MiB is rejected.
            int size = SqliteDatabase.ColumnBytes(statement, column);
            if (size == 0) return "";
            if (size > 67108864) throw new IOException("任务记录过大");
            IntPtr text = SqliteDatabase.ColumnText16(statement, column);
            // The UTF-16 size is read after ColumnText16 so it reflects the converted text. An odd
            // count cannot be whole UTF-16 characters. For "ab" this gives 4 bytes, which yields 2
            // chars.
            int bytes = SqliteDatabase.ColumnBytes16(statement, column);
            if (text == IntPtr.Zero || (bytes & 1) != 0) throw new IOException("任务文本读取失败");
            return Marshal.PtrToStringUni(text, bytes / 2);
        }

        public void Dispose() {
            if (statement != IntPtr.Zero) {
                SqliteDatabase.FinalizeStatement(statement);
                statement = IntPtr.Zero;
            }
        }
    }
}
}
