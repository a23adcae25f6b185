/*
 * Tests DataAccess and DataHelper against a local SqlServer.dll process that xUnit starts once for
 * the test class through SqlServerFixture and disposes after the last test. Each test builds its
 * own databases with the static Sql helper and then compares what DataAccess reads back. The Sql
 * helper swaps the database name into the ETSNAPSHOT connection string and binds positional
 * @p0..@pN parameters. Rows are written in UTC and expected back in local time. WithoutPastDays
 * repeats a check in a separate AppDomain whose config has no NumberofPastDays entry, to reach the
 * fallback paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using ETTrendData;
using Xunit;

namespace ETTrendData.Tests
{
    /// <summary>
    /// Starts the built SQL Server stand-in on the port that App.config names, with a fresh data
    /// folder, and stops it when the tests are done.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can kill the process it started.
        /// </summary>
        readonly Process server;
        /// <summary>
        /// The Guid "N" format gives 32 hex digits with no hyphens, so each fixture gets its own
        /// folder, which Dispose deletes.
        /// </summary>
        readonly string dataFolder = Path.Combine(Path.GetTempPath(), "ettrend-tests-" + Guid.NewGuid().ToString("N"));

        public SqlServerFixture()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ETSNAPSHOT"].ConnectionString);
            string port = builder.DataSource.Split(',')[1];
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "SqlServer", "bin", "SqlServer.dll");
            // The dll path and the data folder are quoted so paths with spaces stay single
            // arguments; the order is dll, port, folder.
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + dataFolder + "\"") { UseShellExecute = false });
            // Polls by opening a TCP connection until the server accepts one, sleeping 200 ms
            // between tries, about 20 seconds in all.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", int.Parse(port)).Close();
                    break;
                }
                catch (SocketException)
                {
                    // Rethrows once tries pass 100 or the process has died, so a crashed server
                    // fails the fixture at once instead of after the full wait.
                    if (tries > 100 || server.HasExited)
                        throw;
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Drops pooled connections first so none stay open to the process being killed.
            SqlConnection.ClearAllPools();
            server.Kill();
            // Waits for exit so the process has released its files before the folder is removed
            // recursively.
            server.WaitForExit();
            Directory.Delete(dataFolder, true);
        }
    }

    public class DataAccessTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// One instance is shared by every test.
        /// </summary>
        static readonly DataAccess Access = new DataAccess();

        static void Sql(string database, string sql, params object[] values)
        {
            // The swap only takes effect if the string contains "database=master;" exactly;
            // otherwise the command quietly runs against master.
            string connection = ConfigurationManager.ConnectionStrings["ETSNAPSHOT"].ConnectionString.Replace("database=master;", "database=" + database + ";");
            using (SqlConnection conn = new SqlConnection(connection))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                // Values bind in order to @p0, @p1 and so on; AddWithValue infers the SQL type
                // from the CLR type of each value.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        static void CreateDatabase(string name)
        {
            // The name is concatenated because CREATE DATABASE takes no parameter; this throws
            // SqlException if the database already exists.
            Sql("master", "CREATE DATABASE " + name);
            // Schema.sql is read from the output folder and runs as one batch in the new database.
            Sql(name, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
        }

        /// <summary>Puts a forecast row in the month database of its UTC time, creating it when needed.</summary>
        static void MonthRow(string table, int tagId, DateTime utc, float value)
        {
            // Year and month are joined without padding, so March 2024 gives ETMonthAvg20243 and
            // December gives ETMonthAvg202412.
            string db = "ETMonthAvg" + utc.Year + utc.Month;
            // A second row for the same month finds the database already there; that error is
            // ignored.
            try { CreateDatabase(db); } catch (SqlException) { }
            Sql(db, "INSERT INTO dbo." + table + " VALUES (@p0, @p1, @p2)", tagId, utc, value);
        }

        static void Average(string db, string table, int tagId, DateTime utc, float value)
        {
            // The fourth and fifth columns get value - 1 and value + 1; the monthly test reads
            // these back as Min and Max, 1 and 3 for a value of 2.
            Sql(db, "INSERT INTO dbo." + table + " VALUES (@p0, @p1, @p2, @p3, @p4)", tagId, utc, value, value - 1, value + 1);
        }

        /// <summary>
        /// Runs the action in a new domain whose config lacks NumberofPastDays, and returns what it
        /// stored there as "result".
        /// </summary>
        static object WithoutPastDays(CrossAppDomainDelegate action)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            // Drops each NumberofPastDays add element, up to its first '>', from a copy of the
            // current config file.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), "<add key=\"NumberofPastDays\"[^>]*>", ""));
            // Same ApplicationBase so the test assemblies load; only the config differs, and
            // static state such as DataHelper fields starts fresh in that domain.
            AppDomain domain = AppDomain.CreateDomain("WithoutPastDays", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                // The action cannot return a value across the domain boundary, so it stores one
                // with SetData; that value must be serializable, like the float[] and int used
                // here.
                domain.DoCallBack(action);
                return domain.GetData("result");
            }
            finally
            {
                // Unloads before deleting the config file it was created with.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        static void CreateTags()
        {
            // Returns if TagsDb already exists, so the three rows are inserted once per server run
            // whichever test calls this first.
            try { CreateDatabase("TagsDb"); } catch (SqlException) { return; }
            // The first field becomes an int TAGID and the other six stay strings, filling the
            // seven parameters.
            foreach (string row in new[] { "1|Bus1|DB1|Voltage|Real|Input|DCS1", "2|Bus1|DB1|Breaker|Status|Input|DCS2", "3|Gen1|DB2|Power|Real|Output|DCS3" })
                Sql("TagsDb", "INSERT INTO dbo.Tags VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", row.Split('|').Select((f, i) => i == 0 ? (object)int.Parse(f) : f).ToArray());
        }

        /// <summary>
        /// Bus1 gets two measurements with TAGID 1 and DataTypes Real and Status, found later as
        /// "1Real" and "1Status". The Status one carries a value of 42 that the reads must leave
        /// alone.
        /// </summary>
        static ComponentsDict History()
        {
            ComponentsDict dict = new ComponentsDict();
            dict.Add("Bus1", new ComponentData("Bus1", -2));
            dict["Bus1"].AddMeasurement(new MeasurementData { TAGID = 1, TagName = "Voltage", DataType = "Real" });
            MeasurementData status = new MeasurementData { TAGID = 1, TagName = "Voltage", DataType = "Status" };
            status.Values.Add(new ValuesData(42f, DateTime.Now));
            dict["Bus1"].AddMeasurement(status);
            return dict;
        }

        [Fact]
        public void GetTagsReadsAllOrFilteredTagsAndNullForAMissingDatabase()
        {
            CreateTags();
            List<TagDataSQL> all = Access.GetTags("TagsDb", null);
            Assert.Equal(new[] { 1, 2, 3 }, all.Select(t => t.TAGID).ToArray());
            TagDataSQL gen = all[2];
            Assert.Equal(new[] { "Gen1", "DB2", "Power", "Real", "Output", "DCS3" }, new[] { gen.ComponentName, gen.DBID, gen.VarName, gen.VarType, gen.IOType, gen.DCSTag });

            // Filtering by VarName keeps Voltage and Power, which are tags 1 and 3.
            Assert.Equal(new[] { 1, 3 }, Access.GetTags("TagsDb", new[] { "Voltage", "Power" }).Select(t => t.TAGID).ToArray());
            // A missing database gives null here, while GetForecastedTags gives an empty result
            // for the same case.
            Assert.Null(Access.GetTags("NoSuchDb", null));
        }

        [Fact]
        public void ForecastedTagsAreReadFromTheTagDatabase()
        {
            CreateTags();
            CreateDatabase("ForecastDb");
            // Tag 3 goes in twice but must come back once; the order is sorted before comparing,
            // so it is not part of the check.
            foreach (int tagId in new[] { 3, 3, 1 })
                Sql("ForecastDb", "INSERT INTO dbo.TagForecast VALUES (@p0, @p1, @p2)", tagId, DateTime.UtcNow, 1f);
            Assert.Equal(new[] { 1, 3 }, Access.GetForecastedTags("ForecastDb", "TagsDb").Select(t => t.TAGID).OrderBy(i => i).ToArray());
            Assert.Empty(Access.GetForecastedTags("NoSuchDb", "TagsDb"));
        }

        [Fact]
        public void MonthlyHistoryReadsHourlyAveragesOfRealMeasurementsNumberofPastDaysBack()
        {
            foreach (int month in new[] { 1, 2, 3 })
                CreateDatabase("ETMonthAvg2024" + month);
            Average("ETMonthAvg20241", "HourlyAvg", 1, new DateTime(2024, 1, 31, 10, 0, 0), 1f);
            Average("ETMonthAvg20242", "HourlyAvg", 1, new DateTime(2024, 2, 20, 10, 0, 0), 2f);
            Average("ETMonthAvg20243", "HourlyAvg", 1, new DateTime(2024, 3, 5, 10, 0, 0), 3f);
            Average("ETMonthAvg20243", "HourlyAvg", 1, new DateTime(2024, 3, 4, 10, 0, 0), 4f);
            Average("ETMonthAvg20243", "HourlyAvg", 2, new DateTime(2024, 3, 4, 11, 0, 0), 5f);

            ComponentsDict dict = History();
            // The January row falls outside the range, and the tag 2 row is skipped because Bus1
            // only asks for tag 1. The rest come back sorted by time (20 Feb, 4 Mar, 5 Mar), not
            // in insert order.
            Access.GetYearlyTagData(ref dict, false, new DateTime(2024, 3, 10));
            ValuesContainer values = dict["Bus1"].Measurements["1Real"].Values;
            Assert.Equal(new[] { 2f, 4f, 3f }, values.Select(v => v.Value).ToArray());
            Assert.Equal(new DateTime(2024, 2, 20, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), values[0].Time);
            Assert.Equal(new[] { 1f, 3f }, new[] { values[0].Min, values[0].Max });
            // Only the Real measurement is read; the Status value is left as it was.
            Assert.Equal(42f, dict["Bus1"].Measurements["1Status"].Values.Single().Value);

            // Without the setting the range starts 30 days back: 25 March reaches into February.
            Assert.Equal(new[] { 2f, 4f, 3f }, WithoutPastDays(() =>
            {
                // Built fresh because objects from this domain are not shared with the other one.
                ComponentsDict other = History();
                Access.GetYearlyTagData(ref other, false, new DateTime(2024, 3, 25));
                AppDomain.CurrentDomain.SetData("result", other["Bus1"].Measurements["1Real"].Values.Select(v => v.Value).ToArray());
            }));
            // Reuses the dict filled above; the result holds only the new values, so earlier
            // values are replaced rather than appended.
            Access.GetYearlyTagData(ref dict, false, new DateTime(2024, 3, 25));
            Assert.Equal(new[] { 4f, 3f }, dict["Bus1"].Measurements["1Real"].Values.Select(v => v.Value).ToArray());
        }

        [Fact]
        public void YearlyHistoryReadsEachDailyAverageOnce()
        {
            CreateDatabase("ETAvg2023");
            Average("ETAvg2023", "DailyAvg", 1, new DateTime(2023, 12, 31), 9f);
            CreateDatabase("ETAvg2024");
            Average("ETAvg2024", "DailyAvg", 1, new DateTime(2024, 6, 1), 2f);
            Average("ETAvg2024", "DailyAvg", 1, new DateTime(2024, 1, 15), 1f);

            ComponentsDict dict = History();
            // With the yearly flag the read uses DailyAvg in ETAvg2024; the 2023 row is left out
            // and the two 2024 rows come back in date order.
            Access.GetYearlyTagData(ref dict, true, new DateTime(2024, 7, 1));
            ValuesContainer values = dict["Bus1"].Measurements["1Real"].Values;
            Assert.Equal(new[] { 1f, 2f }, values.Select(v => v.Value).ToArray());
            Assert.Equal(new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), values[1].Time);
        }

        [Fact]
        public void ForecastsCoverTheNextSevenDaysAcrossMonthDatabases()
        {
            // The current UTC time truncated to the whole hour.
            DateTime hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
            // Offsets of -1 hour and 8 days fall outside the next seven days, while 1 and 48 hours
            // fall inside; the rows may land in different month databases.
            foreach (int h in new[] { -1, 1, 48, 8 * 24 })
            {
                MonthRow("TagForecast", 7, hour.AddHours(h), h);
                MonthRow("TagRevForecast", 7, hour.AddHours(h), -h);
            }
            // A row for another tag, which must not show up in tag 7's forecast.
            MonthRow("TagForecast", 8, hour.AddHours(2), 5f);

            ValuesContainer forecast = Access.GetForecastTagData(7);
            Assert.Equal(new[] { 1f, 48f }, forecast.Select(v => v.Value).ToArray());
            Assert.Equal(DateTime.SpecifyKind(hour.AddHours(48), DateTimeKind.Utc).ToLocalTime(), forecast[1].Time);
            Assert.Equal(new[] { -1f, -48f }, Access.GetRevTagData(7).Select(v => v.Value).ToArray());
        }

        [Fact]
        public void LiveValuesSinceATimeCollapseRuns()
        {
            DateTime t0 = new DateTime(2024, 5, 1, 10, 0, 0);
            CreateDatabase("LiveDb");
            float[] input = { 1f, 5f, 5f, 5f, 7f };
            for (int i = 0; i < input.Length; i++)
                Sql("LiveDb", "INSERT INTO dbo.HistoryTags VALUES (@p0, @p1, @p2)", 3, t0.AddMinutes(i - 1), input[i]);
            Sql("LiveDb", "INSERT INTO dbo.HistoryTags VALUES (@p0, @p1, @p2)", 4, t0, 6f);

            // The row before t0 drops out. The run of 5s at minutes 0 to 2 keeps only its first
            // and last points, then 7 follows at minute 3; tag 4 is never read.
            ValuesContainer values = Access.GetLiveTagData(DateTime.SpecifyKind(t0, DateTimeKind.Utc).ToLocalTime(), 3, "LiveDb");
            Assert.Equal(new[] { 5f, 5f, 7f }, values.Select(v => v.Value).ToArray());
            Assert.Equal(new[] { 0, 2, 3 }.Select(m => DateTime.SpecifyKind(t0.AddMinutes(m), DateTimeKind.Utc).ToLocalTime()), values.Select(v => v.Time));
        }

        [Fact]
        public void RealTimeWindowComesFromConfigElseThirtyDays()
        {
            DataHelper.SetScanRangeRT();
            // 20 comes from the test App.config.
            Assert.Equal(20, DataHelper.RealRimeTimewindow);
            // With the key removed, the window falls back to 30.
            Assert.Equal(30, WithoutPastDays(() =>
            {
                DataHelper.SetScanRangeRT();
                AppDomain.CurrentDomain.SetData("result", DataHelper.RealRimeTimewindow);
            }));
        }
    }
}
