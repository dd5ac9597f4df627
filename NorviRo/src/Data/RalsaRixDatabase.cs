/*
 * Static helpers over a sqlite-net connection. They open RalsaRix.db in the user's documents
 * folder and wrap scalar queries, commands and transactions. The overloads without a connection
 * argument use App.Database, so they work only after App has set it. Every helper takes finished
 * SQL text, so values must be embedded with QuotedSQLString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SQLite;

namespace com.ralsarix.ralsarix
{
    public static class RalsaRixDatabase
    {
        public static SQLiteConnection GetDataBase()
        {
            return new SQLiteConnection(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalsaRix.db"));
        }

        public static List<LocationDetail> GetLocations()
        {
            // Rows come back in Id order. Coordinates are written with the invariant culture so
            // the decimal separator stays a dot on any device locale; for example, 6.9271 and
            // 79.8612 give "6.9271,79.8612".
            return App.Database.Query<Locations>("Select * From Locations Order By Id").Select(t => new LocationDetail
            {
                locationId = t.LocationId,
                locationName = t.LocationName,
                locationCoordinates = t.Latitude.ToString(CultureInfo.InvariantCulture) + "," + t.Longitude.ToString(CultureInfo.InvariantCulture)
            }).ToList();
        }

        /// <summary>
        /// Gives null when the query returns no row.
        /// </summary>
        public static int? ExecuteInt(string sql) { return App.Database.ExecuteScalar<int?>(sql); }
        public static string ExecuteString(string sql) { return ExecuteString(App.Database, sql); }
        public static byte[] ExecuteByteArray(string sql) { return App.Database.ExecuteScalar<byte[]>(sql); }
        public static List<int> ExecuteIntList(string sql) { return App.Database.QueryScalars<int>(sql); }
        public static void ExecuteNonQuery(string sql) { ExecuteNonQuery(App.Database, sql); }
        public static void BeginTrans() { BeginTrans(App.Database); }
        public static void CommitTrans() { CommitTrans(App.Database); }
        public static void RollbackTrans() { RollbackTrans(App.Database); }

        public static string ExecuteString(SQLiteConnection database, string sql) { return database.ExecuteScalar<string>(sql); }
        public static void ExecuteNonQuery(SQLiteConnection database, string sql) { database.Execute(sql); }
        public static void BeginTrans(SQLiteConnection database) { database.BeginTransaction(); }
        public static void CommitTrans(SQLiteConnection database) { database.Commit(); }
        public static void RollbackTrans(SQLiteConnection database) { database.Rollback(); }

        /// <summary>
        /// Doubles each single quote so the text can sit inside an SQL string literal; null stays
        /// null.
        /// </summary>
        public static string EscapeSQLString(string s) { return s?.Replace("'", "''"); }
        /// <summary>
        /// For example, O'Neil gives 'O''Neil', and null gives the unquoted keyword null, which
        /// stores SQL NULL.
        /// </summary>
        public static string QuotedSQLString(string s) { return s == null ? "null" : "'" + EscapeSQLString(s) + "'"; }
        /// <summary>
        /// Gives two uppercase hex digits per byte.
        /// </summary>
        public static string ByteArrayToHex(byte[] bytes) { return Convert.ToHexString(bytes); }
    }
}
