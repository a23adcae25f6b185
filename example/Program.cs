/*
 * Seeds sample databases on the first run, then calls each reading method of DataAccess and prints
 * counts and end points. CreateSample must run first, because every query reads the databases it
 * fills. Tags from ExampleTags are grouped by component and built into a ComponentsDict. The
 * yearly, forecast and revised-forecast reads fill that set, which is then cloned so live points
 * merge into the copy only. All sample times hang off the static Hour.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ETTrendData;

namespace ETTrendData.Example
{
    /// <summary>
    /// Creates a small sample on the SQL Server named in App.config where it is not there yet, then
    /// runs each job of the library and prints counts and the first and last point of each series.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Must contain exactly "database=master;": Execute swaps that text to reach other
        /// databases, and Replace is case-sensitive, so another spelling keeps every statement on
        /// the configured database.
        /// </summary>
        static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["ETSNAPSHOT"].ConnectionString;
        /// <summary>
        /// UTC now cut to the hour, e.g. 14:37 gives 14:00 today; since databases are only filled
        /// when created, later runs keep the first run's times.
        /// </summary>
        static readonly DateTime Hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
        /// <summary>
        /// The two sample tags of VarType Real; only they get history, averages and forecasts.
        /// </summary>
        static readonly int[] RealTags = { 1, 3 };

        static void Main()
        {
            CreateSample();
            DataAccess access = new DataAccess();

            List<TagDataSQL> tags = access.GetTags("ExampleTags", null);
            Console.WriteLine("GetTags: " + tags.Count + " tags, " + access.GetTags("ExampleTags", new[] { "Voltage" }).Count + " with VarName Voltage");
            Dictionary<string, ComponentWithTags> components = new Dictionary<string, ComponentWithTags>();
            foreach (TagDataSQL tag in tags)
            {
                if (components.ContainsKey(tag.ComponentName))
                    components[tag.ComponentName].TagsList.Add(tag);
                else
                    components.Add(tag.ComponentName, new ComponentWithTags(tag));
            }
            foreach (ComponentWithTags component in components.Values)
                Console.WriteLine("  " + component.ComponentName + ": " + string.Join(", ", component.TagsList.Select(t => t.TAGID + " " + t.VarName + " (" + t.VarType + ")")));
            Console.WriteLine("GetForecastedTags: " + string.Join(", ", access.GetForecastedTags("ExampleForecast", "ExampleTags").Select(t => t.TAGID)));

            Dictionary<string, int> filters = ComponentData.GetAllClassificationConfig();
            Console.WriteLine("Classification filters: " + string.Join(", ", filters.Select(f => f.Key + " = " + f.Value)));
            ComponentsDict set = new ComponentsDict();
            foreach (ComponentWithTags component in components.Values)
            {
                // Throws KeyNotFoundException if the classification configuration has no Voltage
                // entry; all components share that one filter ID.
                ComponentData data = new ComponentData(component.ComponentName, filters["Voltage"]);
                foreach (TagDataSQL tag in component.TagsList)
                    data.AddMeasurement(new MeasurementData { TAGID = tag.TAGID, TagName = tag.VarName, DataType = tag.VarType, IOType = tag.IOType, DBID = tag.DBID });
                set.Add(data.Name, data);
                Console.WriteLine("  " + data.Name + " under Voltage: " + data.showClassification + " \"" + data.ClassificationString + "\"");
            }

            access.GetYearlyTagData(ref set, false, DateTime.Now);
            PrintSet("GetYearlyTagData monthly", set);
            access.GetYearlyTagData(ref set, true, DateTime.Now);
            PrintSet("GetYearlyTagData yearly", set);
            Print("GetForecastTagData(1)", access.GetForecastTagData(1));
            Print("GetRevTagData(1)", access.GetRevTagData(1));

            ComponentsDict live = (ComponentsDict)set.Clone();
            foreach (ComponentData component in live.Values)
                foreach (MeasurementData measurement in component.Measurements.Values)
                    measurement.Merge(new MeasurementData { Values = access.GetLiveTagData(measurement.lastTimeScanned, measurement.TAGID, "ExampleLive") });
            PrintSet("GetLiveTagData merged into a clone", live);

            DataHelper.SetScanRangeRT();
            Console.WriteLine("Real-time window: " + DataHelper.RealRimeTimewindow + " days");
        }

        static void PrintSet(string label, ComponentsDict set)
        {
            foreach (ComponentData component in set.Values)
                foreach (MeasurementData measurement in component.Measurements.Values)
                    Print(label + " " + component.Name + " " + measurement.TagName + " (" + measurement.DataType + ")", measurement.Values);
        }

        static void Print(string label, ValuesContainer values)
        {
            Console.Write(label + ": " + values.Count + " points");
            // An empty series prints only its count, since values[0] and Last() need a point.
            if (values.Count > 0)
                Console.Write(", " + values[0].Time + " = " + values[0].Value + " to " + values.Last().Time + " = " + values.Last().Value);
            Console.WriteLine();
        }

        static void CreateSample()
        {
            if (CreateDatabase("ExampleTags"))
            {
                string[] rows = { "1|Bus1|DB1|Voltage|Real|Input|B1V", "2|Bus1|DB1|Breaker|Status|Input|B1S", "3|Gen1|DB2|Power|Real|Output|G1P", "4|Lamp1|DB2|Voltage|Int|Input|L1V" };
                foreach (string row in rows)
                    Execute("ExampleTags", "INSERT INTO dbo.Tags VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", row.Split('|').Select((f, i) => i == 0 ? (object)int.Parse(f) : f).ToArray());
            }
            // Every 10 minutes over the three hours up to Hour, so 19 rows per tag. minutes / 30
            // truncates toward zero and % keeps the sign, so minutes -50 gives step -1 and value
            // 100 + -1 = 99 for tag 1.
            if (CreateDatabase("ExampleLive"))
                foreach (int tag in RealTags)
                    for (int minutes = -180; minutes <= 0; minutes += 10)
                        Execute("ExampleLive", "INSERT INTO dbo.HistoryTags VALUES (@p0, @p1, @p2)", tag, Hour.AddMinutes(minutes), Value(tag, minutes / 30));
            if (CreateDatabase("ExampleForecast"))
                Execute("ExampleForecast", "INSERT INTO dbo.TagForecast VALUES (@p0, @p1, @p2)", 1, Hour, 1f);

            // The month databases of now and of seven days ahead: past hourly averages and the
            // coming forecasts, each row in the database of its own month.
            HashSet<string> months = new HashSet<string>(new[] { Hour, Hour.AddDays(7) }.Select(MonthDatabase).Distinct().Where(CreateDatabase));
            // Hours -48 to 168 around Hour: past hours become HourlyAvg rows, and from Hour on
            // only hours 1, 7, 13 and so on get a forecast and a revised one 0.5 higher. A row is
            // skipped unless its month database was created in this run; the set above calls
            // CreateDatabase once per distinct month name.
            foreach (int tag in RealTags)
                for (int hours = -48; hours <= 7 * 24; hours++)
                {
                    string db = MonthDatabase(Hour.AddHours(hours));
                    if (!months.Contains(db))
                        continue;
                    if (hours < 0)
                        Average(db, "HourlyAvg", tag, Hour.AddHours(hours), Value(tag, hours));
                    else if (hours % 6 == 1)
                    {
                        Execute(db, "INSERT INTO dbo.TagForecast VALUES (@p0, @p1, @p2)", tag, Hour.AddHours(hours), Value(tag, hours));
                        Execute(db, "INSERT INTO dbo.TagRevForecast VALUES (@p0, @p1, @p2)", tag, Hour.AddHours(hours), Value(tag, hours) + 0.5f);
                    }
                }

            // One row per tag and day from 1 January to the day before Hour's date, so none on 1
            // January; 1 February is day 32, so tag 3 gets 300 + 32 % 7 = 304.
            string year = "ETAvg" + Hour.Year;
            if (CreateDatabase(year))
                foreach (int tag in RealTags)
                    for (DateTime day = new DateTime(Hour.Year, 1, 1); day < Hour.Date; day = day.AddDays(1))
                        Average(year, "DailyAvg", tag, day, Value(tag, day.DayOfYear));
        }

        static string MonthDatabase(DateTime time)
        {
            // The month is not zero-padded: January 2024 gives ETMonthAvg20241.
            return "ETMonthAvg" + time.Year + time.Month;
        }

        static float Value(int tag, int step)
        {
            return tag * 100 + step % 7;
        }

        static void Average(string db, string table, int tag, DateTime time, float value)
        {
            Execute(db, "INSERT INTO dbo." + table + " VALUES (@p0, @p1, @p2, @p3, @p4)", tag, time, value, value - 2, value + 2);
        }

        /// <summary>Creates the database with the shipped schema; false when it is there already.</summary>
        static bool CreateDatabase(string name)
        {
            try
            {
                // Any SqlException, not only one for an existing database, makes the method answer
                // false and skip the schema and the seeding.
                Execute("master", "CREATE DATABASE " + name);
            }
            catch (SqlException)
            {
                return false;
            }
            // Schema.sql from the program folder runs as one batch in the new database.
            Execute(name, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
            return true;
        }

        static void Execute(string db, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString.Replace("database=master;", "database=" + db + ";")))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                // Values bind to @p0, @p1 and so on in argument order; AddWithValue takes each SQL
                // type from the CLR value.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
