/*
 * Keeps monthly usage counters for print jobs and delivered jobs in a local SQL Server Compact
 * database, and reads them back for statistics. Each log call runs a count query and then either
 * updates the matching row, adding one job and the page count, or inserts a new row that starts at
 * one job. Rows are keyed by year and month for printed jobs, and by year, month and device id for
 * delivered jobs. A static lock per table serializes these read-then-write steps within the
 * process, and the update also checks the row's Optimist version column.
 */
namespace Ralvirix.Telnezo.Common.DLNA.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using Ralvirix.Telnezo.Common.DLNA.DataAccess;

    /// <summary>
    /// Log management
    /// </summary>
    internal class LogManager : SqlCeDbManager
    {
        /// <summary>
        /// Log Print statistics sync
        /// </summary>
        private static volatile object _syncPrinted = new object();

        /// <summary>
        /// Log delivery statistics sync
        /// </summary>
        private static volatile object _syncDelivered = new object();

        /// <summary>
        /// init DB connection
        /// </summary>
        public LogManager()
        {
            // The database file lives in the per-user local application data folder, under the
            // vendor, product and settings subfolders named by the constants.
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            appDataFolder = Path.Combine(appDataFolder, Constants.PATH_VENDOR_NAME, Constants.PATH_PRODUCT_NAME, Constants.PATH_SETTINGS_NAME);
            appDataFolder = Path.Combine(appDataFolder, Constants.PATH_DATABASE_NAME);
            // Only the data source is set here; the inherited query helpers use this connection
            // string for every call.
            this.ConnectionString = string.Format("Data Source={0};", appDataFolder);
        }

        /// <summary>
        /// record print time
        /// </summary>
        /// <param name="printedDate">printed date</param>
        /// <param name="numberOfPages">page count</param>
        public void LogPrinted(DateTime printedDate, uint numberOfPages)
        {
            // While inserting, block until the type is completed.
            lock (_syncPrinted)
            {
                // Acquire the amount of the same data
                string countSql = "select count(*) from "
                                + "UtilizeAnalisysPrinted "
                                + "where PrintedYear = @Year and PrintedMonth = @Month";

                var countParams = new Dictionary<string, object>();
                countParams.Add("@Year", printedDate.Year);
                countParams.Add("@Month", printedDate.Month);

                // The count and the later insert or update run inside the static lock, so two
                // callers in this process cannot both see zero rows for one month and both insert.
                // The scalar result is unboxed straight to int.
                int countResult = (int)this.ExecuteScalar(countSql, countParams);
                // Any count above zero takes the update path; only zero takes the insert path.
                if (0 < countResult)
                {
                    // If there is already data, update.
                    // In consideration of the optimistic locking
                    // Get to optimist.
                    string optimistSql = "select Optimist from "
                                        + "UtilizeAnalisysPrinted with (updlock) "
                                        + "where PrintedYear = @Year and PrintedMonth = @Month";

                    var optimistParams = new Dictionary<string, object>();
                    optimistParams.Add("@Year", printedDate.Year);
                    optimistParams.Add("@Month", printedDate.Month);

                    // The current Optimist value is read under an update lock hint so the update
                    // below can be matched against that exact version.
                    object optimist = this.ExecuteScalar(optimistSql, optimistParams);

                    // Update
                    string updateSql = "update UtilizeAnalisysPrinted set NumberOfJobs = NumberOfJobs + 1, "
                                + "NumberOfPages = NumberOfPages + @Pages, Optimist = Optimist + 1 "
                                + "where PrintedYear = @Year and PrintedMonth = @Month and Optimist = @Optimist";
                    var updateParams = new Dictionary<string, object>();
                    updateParams.Add("@Pages", numberOfPages);
                    updateParams.Add("@Year", printedDate.Year);
                    updateParams.Add("@Month", printedDate.Month);
                    updateParams.Add("@Optimist", optimist);
                    // The update changes the row only while Optimist still equals the value just
                    // read, and then raises it by one. For example, a 4-page job in a month with
                    // no row inserts jobs 1, pages 4, Optimist 0. A later 6-page job in that month
                    // reads Optimist 0 and updates the row to jobs 2, pages 10, Optimist 1.
                    this.ExecuteNonQuery(updateSql, updateParams);
                }
                else
                {
                    // If there is no data, insert.
                    string insSql = "insert into "
                                + "UtilizeAnalisysPrinted "
                                + "values ( @Year, @Month, 1, @Pages, 0 )";
                    // The insert values are positional (year, month, a job count of 1, the pages,
                    // then 0), so they must follow the table's column order.
                    var insParams = new Dictionary<string, object>();
                    insParams.Add("@Year", printedDate.Year);
                    insParams.Add("@Month", printedDate.Month);
                    insParams.Add("@Pages", numberOfPages);
                    this.ExecuteNonQuery(insSql, insParams);
                }
            }
        }

        /// <summary>
        /// record destribution time
        /// </summary>
        /// <param name="deliveredDate">Delivered date</param>
        /// <param name="deviceId">Device Uuid</param>
        /// <param name="numberOfPages">page count</param>
        public void LogDelivered(DateTime deliveredDate, string deviceId, uint numberOfPages)
        {
            // While inserting, block until the type is completed.
            lock (_syncDelivered)
            {
                // Acquire the amount of the same data
                string countSql = "select count(*) from "
                                + "UtilizeAnalisysDelivered "
                                + "where DeliveredYear = @Year and DeliveredMonth = @Month and DeliveredDeviceId = @DeviceId";

                var countParams = new Dictionary<string, object>();
                countParams.Add("@Year", deliveredDate.Year);
                countParams.Add("@Month", deliveredDate.Month);
                countParams.Add("@DeviceId", deviceId);

                // Counting includes the device id, so each device has its own row per month; two
                // devices in the same month produce two rows.
                int countResult = (int)this.ExecuteScalar(countSql, countParams);
                if (0 < countResult)
                {
                    // If there is already data, update.
                    // In consideration of the optimistic locking
                    // Get to optimist.
                    string optimistSql = "select Optimist from "
                                        + "UtilizeAnalisysDelivered with (updlock) "
                                        + "where DeliveredYear = @Year and DeliveredMonth = @Month and DeliveredDeviceId = @DeviceId";

                    var optimistParams = new Dictionary<string, object>();
                    optimistParams.Add("@Year", deliveredDate.Year);
                    optimistParams.Add("@Month", deliveredDate.Month);
                    optimistParams.Add("@DeviceId", deviceId);

                    // Same version read as for printed jobs, narrowed to this device's row.
                    object optimist = this.ExecuteScalar(optimistSql, optimistParams);

                    // Update
                    string updateSql = "update UtilizeAnalisysDelivered set NumberOfJobs = NumberOfJobs + 1, "
                                + "NumberOfPages = NumberOfPages + @Pages, Optimist = Optimist + 1 "
                                + "where DeliveredYear = @Year and DeliveredMonth = @Month and DeliveredDeviceId = @DeviceId and Optimist = @Optimist";
                    var updateParams = new Dictionary<string, object>();
                    updateParams.Add("@Pages", numberOfPages);
                    updateParams.Add("@Year", deliveredDate.Year);
                    updateParams.Add("@Month", deliveredDate.Month);
                    updateParams.Add("@DeviceId", deviceId);
                    updateParams.Add("@Optimist", optimist);
                    // The increment applies only while Optimist still matches the value read
                    // above.
                    this.ExecuteNonQuery(updateSql, updateParams);
                }
                else
                {
                    // If there is no data, insert.
                    string insSql = "insert into "
                                + "UtilizeAnalisysDelivered "
                                + "values ( @Year, @Month, @DeviceId, 1, @Pages, 0 )";
                    // Positional insert: year, month, device id, one job, the page count and a
                    // starting Optimist of 0.
                    var insParams = new Dictionary<string, object>();
                    insParams.Add("@Year", deliveredDate.Year);
                    insParams.Add("@Month", deliveredDate.Month);
                    insParams.Add("@DeviceId", deviceId);
                    insParams.Add("@Pages", numberOfPages);
                    this.ExecuteNonQuery(insSql, insParams);
                }
            }
        }

        /// <summary>
        /// Get print statistics Data
        /// </summary>
        /// <returns>Print statistics data</returns>
        public List<LogUtilizeAnalisysPrinted> GetAnalysisDataPrinted()
        {
            string query = "select PrintedYear, PrintedMonth, NumberOfJobs, NumberOfPages, Optimist from UtilizeAnalisysPrinted order by PrintedYear, PrintedMonth";
            // The mapper fills one entity from the current reader row; SelectEntityList calls it
            // once per row. Columns are looked up by name, so the order in the select list does
            // not matter to it.
            Action<IDataReader, LogUtilizeAnalisysPrinted> mapper = delegate(IDataReader r, LogUtilizeAnalisysPrinted en)
            {
                en.PrintedYear = r.GetInt32(r.GetOrdinal("PrintedYear"));
                en.PrintedMonth = r.GetInt32(r.GetOrdinal("PrintedMonth"));
                en.NumberOfJobs = r.GetInt32(r.GetOrdinal("NumberOfJobs"));
                // The page count is stored from a uint parameter but read back as a 32-bit signed
                // integer.
                en.NumberOfPages = r.GetInt32(r.GetOrdinal("NumberOfPages"));
                en.Optimist = r.GetInt32(r.GetOrdinal("Optimist"));
            };

            // No parameters are needed; the rows come back in year, then month order.
            return base.SelectEntityList<LogUtilizeAnalisysPrinted>(query, null, mapper);
        }

        /// <summary>
        /// Get delivered statistics Data
        /// </summary>
        /// <returns>Delivered statistics data</returns>
        public List<LogUtilizeAnalisysDelivered> GetAnalysisDataDelivered()
        {
            // Sorting by year, month and device id groups each month's per-device rows together.
            string query = "select DeliveredYear, DeliveredMonth, DeliveredDeviceId, NumberOfJobs, NumberOfPages, Optimist from UtilizeAnalisysDelivered order by DeliveredYear, DeliveredMonth, DeliveredDeviceId";
            Action<IDataReader, LogUtilizeAnalisysDelivered> mapper = delegate(IDataReader r, LogUtilizeAnalisysDelivered en)
            {
                en.DeliveredYear = r.GetInt32(r.GetOrdinal("DeliveredYear"));
                en.DeliveredMonth = r.GetInt32(r.GetOrdinal("DeliveredMonth"));
                // The device id is read as a string, matching the string passed to LogDelivered.
                en.DeliveredDeviceId = r.GetString(r.GetOrdinal("DeliveredDeviceId"));
                en.NumberOfJobs = r.GetInt32(r.GetOrdinal("NumberOfJobs"));
                en.NumberOfPages = r.GetInt32(r.GetOrdinal("NumberOfPages"));
                en.Optimist = r.GetInt32(r.GetOrdinal("Optimist"));
            };

            // Returns one entity per stored month and device combination.
            return base.SelectEntityList<LogUtilizeAnalisysDelivered>(query, null, mapper);
        }
    }
}
