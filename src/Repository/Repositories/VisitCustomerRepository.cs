/*
 * Each Search call opens its own connection, creates Visits if it is missing, runs one paged query
 * and maps each row to a VisitCustomerModel. A side of a visit counts as missing when its time is
 * NULL or empty, and any other time is parsed back into a DateTime. The class keeps no state
 * between calls.
 */
using Microsoft.Data.Sqlite;
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Models;
using System;
using System.Globalization;
using System.IO;

namespace ObdeNix.ALPR.Repository.Repositories
{
    /// <summary>
    /// The visits that the recognition engine writes, in the SQLite file alpr.db beside the
    /// program. Times are stored as "yyyy-MM-dd HH:mm:ss" text, and an empty time is a side of
    /// the visit that has not happened yet.
    /// </summary>
    public class VisitCustomerRepository
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// BaseDirectory ties the file to the program folder, not the working directory.
        /// </summary>
        private static readonly string ConnectionString = "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alpr.db");

        /// <summary>
        /// The visits whose entry or exit falls between FromTime and ToTime, newest first, page
        /// pageIndex (from 0) of pageSize rows.
        /// </summary>
        public PaginationData<VisitCustomerModel> Search(SearchVisitCustHistoryParams searchParams, int pageIndex, int pageSize)
        {
            PaginationData<VisitCustomerModel> result = new PaginationData<VisitCustomerModel>();
            using (SqliteConnection connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                SqliteCommand createCommand = connection.CreateCommand();
                // This runs on every search, so a new database file yields an empty page, not an
                // error.
                createCommand.CommandText = "CREATE TABLE IF NOT EXISTS Visits (Id INTEGER PRIMARY KEY, LicensePlate TEXT, NotFoundPlate INTEGER NOT NULL DEFAULT 0, " +
                    "InTime TEXT, InCameraName TEXT, OutTime TEXT, OutCameraName TEXT, CustomerName TEXT)";
                createCommand.ExecuteNonQuery();

                SqliteCommand command = connection.CreateCommand();
                // The times are compared as text. This orders correctly because the format is
                // fixed-width with the largest unit first: "2026-01-02 08:00:00" falls within
                // "2026-01-02 00:00:00" and "2026-01-02 23:59:59". NULL and empty times never
                // match. NULLIF lets COALESCE sort an empty OutTime by InTime.
                command.CommandText = "SELECT LicensePlate, NotFoundPlate, InTime, InCameraName, OutTime, OutCameraName, CustomerName FROM Visits " +
                    "WHERE InTime BETWEEN @fromTime AND @toTime OR OutTime BETWEEN @fromTime AND @toTime " +
                    "ORDER BY COALESCE(NULLIF(OutTime, ''), InTime) DESC LIMIT @pageSize OFFSET @offset";
                // InvariantCulture keeps the parameters in the stored format whatever the machine
                // culture.
                command.Parameters.AddWithValue("@fromTime", searchParams.FromTime.ToString(TimeFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@toTime", searchParams.ToTime.ToString(TimeFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@pageSize", pageSize);
                // A pageIndex of 2 with a pageSize of 20 skips 40 rows.
                command.Parameters.AddWithValue("@offset", pageIndex * pageSize);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The as cast yields null for a database NULL, so NULL and empty text are
                        // treated alike.
                        bool hasIn = !string.IsNullOrEmpty(reader["InTime"] as string);
                        bool hasOut = !string.IsNullOrEmpty(reader["OutTime"] as string);
                        // The ordinals follow the SELECT list, and NotFoundPlate is NOT NULL. A
                        // non-empty time that does not parse throws out of Search.
                        result.Items.Add(new VisitCustomerModel
                        {
                            LicensePlate = reader["LicensePlate"] as string,
                            NotFoundPlate = reader.GetBoolean(1),
                            HasIn = hasIn,
                            InTime = hasIn ? reader.GetDateTime(2) : DateTime.MinValue,
                            InCameraName = reader["InCameraName"] as string,
                            HasOut = hasOut,
                            OutTime = hasOut ? reader.GetDateTime(4) : DateTime.MinValue,
                            OutCameraName = reader["OutCameraName"] as string,
                            CustomerName = reader["CustomerName"] as string
                        });
                    }
                }
            }

            return result;
        }
    }
}
