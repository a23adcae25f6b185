/*
 * Reads tag definitions and time series from SQL Server databases and loads them into the
 * component tree. DataAccess is the outward face: each call creates a SqlData, runs one query
 * method and then calls Dispose. SqlData keeps one connection at a time. Its connection string
 * comes once per process from a helper assembly beside this one and is then reused with its
 * database name rewritten, so switching to a monthly or yearly archive database means
 * SetupDatabaseParams followed by ConnectToDatabase. Failures are caught, written to an XML error
 * file when logging is on, and end as null or empty results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml;

namespace ETTrendData
{
    [Serializable]
    public class ComponentWithTags
    {
        public string ComponentName;
        public List<TagDataSQL> TagsList;

        public ComponentWithTags() { }
        /// <summary>
        /// Seeds the list with the given tag and copies its component name.
        /// </summary>
        public ComponentWithTags(TagDataSQL Tag)
        {
            ComponentName = Tag.ComponentName;
            TagsList = new List<TagDataSQL>();
            TagsList.Add(Tag);
        }
    }

    /// <summary>
    /// Filled by position from the first seven columns of dbo.Tags: TAGID, component name, DBID,
    /// VarName, VarType, IOType and DCSTag, in that order, so the table's column order must match.
    /// </summary>
    [Serializable]
    public class TagDataSQL
    {
        public int TAGID;
        public string ComponentName;
        public string DBID;
        public string VarName;
        public string VarType;
        public string DCSTag;
        public string IOType;
    }

    public class DataAccess
    {
        /// <summary>
        /// Returns null instead of a list when the connection could not be opened or the query
        /// failed; with no filter strings every row of dbo.Tags is returned.
        /// </summary>
        public List<TagDataSQL> GetTags(string dataBaseName, string[] filterStrs)
        {
            SqlData tagsData = new SqlData(dataBaseName);
            tagsData.FilterStrings = filterStrs;
            List<TagDataSQL> returnList = tagsData.GetTagsList();
            tagsData.Dispose();

            return returnList;
        }

        /// <summary>
        /// Works in two steps against two databases: distinct tag ids from the forecast table in
        /// the first, then their definitions from dbo.Tags in the second. If the first step fails
        /// the result is an empty list, while a failure in the second step gives null.
        /// </summary>
        public List<TagDataSQL> GetForecastedTags(string forecastedDataBaseName, string allTagsDatabase)
        {
            SqlData forecastedTagsData = new SqlData(forecastedDataBaseName);
            Hashtable forecastedTags = forecastedTagsData.GetForecastedTags();
            forecastedTagsData.Dispose();

            List<TagDataSQL> returnList = new List<TagDataSQL>();
            if (forecastedTags != null)
            {
                SqlData allTagsData = new SqlData(allTagsDatabase);
                returnList = allTagsData.GetForecastedTagsList(forecastedTags);
                allTagsData.Dispose();

                forecastedTags.Clear();
                forecastedTags = null;
            }

            return returnList;
        }

        /// <summary>
        /// The parameterless SqlData starts with no connection; GetYearlyTagsData connects to each
        /// month or year database as it goes.
        /// </summary>
        public void GetYearlyTagData(ref ComponentsDict tagData, bool Yearly, DateTime leftAxisTime)
        {
            SqlData tagsData = new SqlData();
            tagsData.GetYearlyTagsData(ref tagData, Yearly, leftAxisTime);
            tagsData.Dispose();
        }

        public ValuesContainer GetRevTagData(int tagId)
        {
            SqlData SQLData = new SqlData();

            string dbRevForecastTable = "dbo.TagRevForecast";
            ValuesContainer values = SQLData.GetTagRevForecastData(tagId, dbRevForecastTable);
            SQLData.Dispose();
            return values;
        }

        public ValuesContainer GetForecastTagData(int tagId)
        {
            SqlData SQLData = new SqlData();

            string dbForecastTable = "dbo.TagForecast";
            ValuesContainer values = SQLData.GetTagRevForecastData(tagId, dbForecastTable);
            SQLData.Dispose();
            return values;
        }

        /// <summary>
        /// Returns samples from dbo.HistoryTags at or after lastUpdateTime for one tag, with
        /// repeated values collapsed by AddNew.
        /// </summary>
        public ValuesContainer GetLiveTagData(DateTime lastUpdateTime, int tagId, string dataBaseName)
        {
            SqlData tagLiveData = new SqlData(dataBaseName);
            ValuesContainer tagValues  = tagLiveData.GetTagLiveData(lastUpdateTime, tagId);
            tagLiveData.Dispose();
            return tagValues; 
        }
    }

    class SqlData
    {
        public string[] FilterStrings { get { return filterStrs; } set { filterStrs = value; } }
        /// <summary>
        /// Filled once per process by SetupDatabaseParams; every instance starts from this string
        /// and rewrites only its database name.
        /// </summary>
        private static string sqlConnectionStringStatic = string.Empty;

        string sqlConnectionString;
        string[] filterStrs;
        private SqlConnection sqlConn;
        /// <summary>
        /// Gates all XML error output; when false, caught failures leave no record.
        /// </summary>
        private bool logging;

        /// <summary>
        /// Builds the connection string and then connects; a failure leaves sqlConn null or closed,
        /// which each query method checks before reading.
        /// </summary>
        public SqlData(string dataBaseName) 
        {
            SetupDatabaseParams(dataBaseName);
            ConnectToDatabase(dataBaseName);
        }
      
        public SqlData() {}

        /// <summary>
        /// The class does not implement IDisposable, so callers invoke this themselves. sqlConn is
        /// not cleared, so later queries on the same instance find it closed and return no data.
        /// </summary>
        public virtual void Dispose()
        {
            if (sqlConn != null)
            {
                sqlConn.Close();
                sqlConn.Dispose();
            }
        }

        /// <summary>
        /// Returns a table keyed 0, 1, 2 and so on by row order, holding each distinct TAGID as a
        /// string; null when the connection is not open or the read fails.
        /// </summary>
        public Hashtable GetForecastedTags()
        {
            try
            {
                if (sqlConn != null && ConnectionState.Open == sqlConn.State)
                {
                    Hashtable returnVal = new Hashtable();
                    string dbForecastedTags = "dbo.TagForecast";
                    SqlCommand readCommand = new SqlCommand("Select Distinct TAGID from " + dbForecastedTags, sqlConn);
                    SqlDataReader readerTagsData = readCommand.ExecuteReader();
                    object[] objData = new object[readerTagsData.FieldCount];
                    int cnt = 0;
                    while (readerTagsData.Read())
                    {
                        readerTagsData.GetValues(objData);
                        returnVal.Add(cnt, objData[0].ToString());
                        cnt++;
                    }
                    readerTagsData.Close();
                    return returnVal;
                }
            }
            catch (System.Exception exc)
            {
                if (logging)
                {
                    XmlDocument xdoc = new XmlDocument();
                    string xmlStr = "<Root><Error>GetForecastedTags - " + exc.Message + "</Error></Root>";
                    xdoc.LoadXml(xmlStr);
                    xdoc.Save("ETTrendErrors.xml");
                }
            }
            return null;
        }

        /// <summary>
        /// An empty table returns an empty list before the connection is touched, a connection that
        /// is not open also gives an empty list, and an exception gives null.
        /// </summary>
        public List<TagDataSQL> GetForecastedTagsList(Hashtable tagsTable)
        {
            List<TagDataSQL> returnVal = new List<TagDataSQL>();
            try
            {
                if (tagsTable.Count <= 0)
                    return returnVal;

                if (sqlConn != null && ConnectionState.Open == sqlConn.State)
                {
                    string dbTags = "dbo.Tags";
                    StringBuilder queryStr = new StringBuilder();
                    queryStr.Append("Select * from " + dbTags + " Where ");

                    SqlCommand readCommand = new SqlCommand();
                    readCommand.Connection = sqlConn;
                    int paramIndex = 0;
                    foreach (string tag in tagsTable.Values)
                    {
                        // Each tag id becomes its own parameter. For two tags the text ends in
                        // TAGID=@tagId0 or TAGID=@tagId1 followed by a dangling or, and the final
                        // four characters, that or with its spaces, are cut below.
                        queryStr.Append("TAGID=@tagId" + paramIndex + " or ");
                        readCommand.Parameters.AddWithValue("@tagId" + paramIndex, tag ?? string.Empty);
                        paramIndex++;
                    }
                    string readStr = queryStr.ToString();
                    if (readStr.Contains(" or "))
                        readStr = readStr.Substring(0, readStr.Length - 4);

                    readCommand.CommandText = readStr;

                    SqlDataReader readerTagsData = readCommand.ExecuteReader();
                    object[] objData = new object[readerTagsData.FieldCount];

                    while (readerTagsData.Read())
                    {
                        readerTagsData.GetValues(objData);

                        TagDataSQL tagData = new TagDataSQL();
                        tagData.TAGID = Convert.ToInt32(objData[0]);
                        tagData.ComponentName = objData[1].ToString().Trim();
                        tagData.DBID = objData[2].ToString().Trim();
                        tagData.VarName = objData[3].ToString().Trim();
                        tagData.VarType = objData[4].ToString().Trim();
                        tagData.IOType = objData[5].ToString().Trim();
                        tagData.DCSTag = objData[6].ToString().Trim();

                        returnVal.Add(tagData);
                    }
                    readerTagsData.Close();
                }
                return returnVal;
            }
            catch(System.Exception exc)
            {
                if (logging)
                {
                    XmlDocument xdoc = new XmlDocument();
                    string xmlStr = "<Root><Error>GetForecastedTagsList - " + exc.Message + "</Error></Root>";
                    xdoc.LoadXml(xmlStr);
                    xdoc.Save("ETTrendErrors.xml");
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null both when the connection is not open and after an error. An error also
        /// shows a message box and closes and clears sqlConn, so this instance cannot query again.
        /// </summary>
        public List<TagDataSQL> GetTagsList()
        {
            List<TagDataSQL> returnVal = new List<TagDataSQL>();
            try
            {
                if (sqlConn != null &&
                    ConnectionState.Open == sqlConn.State)
                {
                    string dbTags = "dbo.Tags";
                    StringBuilder queryStr = new StringBuilder("Select * from " + dbTags);
                    SqlCommand readCommand = new SqlCommand();
                    readCommand.Connection = sqlConn;
                    if (FilterStrings != null && FilterStrings.Length > 0)
                    {
                        // Filter strings are ORed together as parameters, so two strings give
                        // Where( VarName =@varName0 OR VarName =@varName1 ); a null entry is sent
                        // as an empty string.
                        queryStr.Append(" Where( VarName =@varName0");
                        readCommand.Parameters.AddWithValue("@varName0", FilterStrings[0] ?? string.Empty);
                        for (int index = 1; index < FilterStrings.Length; index++)
                        {
                            queryStr.Append(" OR VarName =@varName" + index);
                            readCommand.Parameters.AddWithValue("@varName" + index, FilterStrings[index] ?? string.Empty);
                        }
                        queryStr.Append(" )");
                    }
                    readCommand.CommandText = queryStr.ToString();

                    SqlDataReader readerTagsData = readCommand.ExecuteReader();
                    object[] objData = new object[readerTagsData.FieldCount];

                    while (readerTagsData.Read())
                    {
                        readerTagsData.GetValues(objData);

                        TagDataSQL tagData = new TagDataSQL();
                        tagData.TAGID = Convert.ToInt32(objData[0]);
                        tagData.ComponentName = objData[1].ToString().Trim();
                        tagData.DBID = objData[2].ToString().Trim();
                        tagData.VarName = objData[3].ToString().Trim();
                        tagData.VarType = objData[4].ToString().Trim();
                        tagData.IOType = objData[5].ToString().Trim();
                        tagData.DCSTag = objData[6].ToString().Trim();

                        returnVal.Add(tagData);
                    }
                    readerTagsData.Close();
                    return returnVal;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Failed to get Tags List Data... \n\nError message: " + ex.Message);
                if (logging)
                {
                    XmlDocument xdoc = new XmlDocument();
                    string xmlStr = "<Root><Error>GetTagsList - " + ex.Message + "</Error></Root>";
                    xdoc.LoadXml(xmlStr);
                    xdoc.Save("ETTrendErrors.xml");
                }

                if(sqlConn != null)
                {
                    sqlConn.Close();
                    sqlConn.Dispose();
                    sqlConn = null;
                }
            }
            return null;
        }

        /// <summary>
        /// Covers the start of the current hour through seven days from now. It reads the window
        /// first from the month database of the start and then from that of the end, each chosen by
        /// UTC time, and merges the second read into the first. When both fall in the same month
        /// the second read replaces the first; when the window crosses into the next month, that
        /// month's rows follow the first month's.
        /// </summary>
        public ValuesContainer GetTagRevForecastData(int tagId, string dbRevForecastTable)
        {
            string dbName = "ETMonthAvg";
            DateTime firstDate = DateTime.Now;
            firstDate = new DateTime(firstDate.Year, firstDate.Month, firstDate.Day, firstDate.Hour, 0, 0);
            DateTime lastDate = DateTime.Now.AddDays(7);
            SetupConnectToDatabase(dbName, firstDate.ToUniversalTime());
            ValuesContainer values = GetData(dbRevForecastTable, tagId, firstDate, lastDate);
            SetupConnectToDatabase(dbName, lastDate.ToUniversalTime());
            values.Merge(GetData(dbRevForecastTable, tagId, firstDate, lastDate));
            return values;
        }

        public ValuesContainer GetTagLiveData(DateTime lastUpdateTime, int tagId)
        {
            string dbHistoryTable = "dbo.HistoryTags";
            return GetLiveData(lastUpdateTime, dbHistoryTable, tagId);
        }

        #region Private Methods
        /// <summary>
        /// Query text is built with string.Format: the table name and tag id are inserted directly,
        /// and the time is converted to UTC and written in invariant format rather than the machine
        /// culture before the CAST to smalldatetime. Returned times are converted back to local
        /// time. On error the connection is closed and cleared, and the rows read so far are
        /// returned.
        /// </summary>
        protected ValuesContainer GetLiveData(DateTime lastUpdateDT, string tableName, int tagId)
        {
            ValuesContainer returnData = new ValuesContainer();
            try
            {
                if (sqlConn != null &&
                    ConnectionState.Open == sqlConn.State)
                {
                    DateTime checkDate = lastUpdateDT.ToUniversalTime();
                    SqlCommand readCommand = new SqlCommand(string.Format("Select [AtTime],[FlValue] from {0}" +
                        " where TAGID = {1} AND AtTime >= CAST('{2}' AS smalldatetime) ORDER BY AtTime",
                        tableName, tagId, checkDate.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo)), sqlConn);
                    SqlDataReader readerTagsData = readCommand.ExecuteReader();
                    while (readerTagsData.Read())
                    {
                        returnData.AddNew(new ValuesData(readerTagsData.GetFloat(1), readerTagsData.GetDateTime(0).ToLocalTime()));
                    }
                    readerTagsData.Close();
                }
            }
            catch (System.Exception exc)
            {
                if (logging)
                {
                    XmlDocument xdoc = new XmlDocument();
                    string xmlStr = "<Root><Error>GetRealData - " + exc.Message + "</Error></Root>";
                    xdoc.LoadXml(xmlStr);
                    xdoc.Save("ETTrendErrors.xml");
                }

                if (sqlConn != null)
                {
                    sqlConn.Close();
                    sqlConn.Dispose();
                    sqlConn = null;
                }

            }

            return returnData;
        }

        /// <summary>
        /// Appends average, minimum and maximum rows between the two times, both ends included by
        /// BETWEEN, to the caller's container. It has no catch of its own, so a failed query goes
        /// to the caller.
        /// </summary>
        protected void GetHistoryData(ref ValuesContainer values, string tableName, int tagId, DateTime dTFrom, DateTime dTTo)
        {
            if (sqlConn != null &&
                    ConnectionState.Open == sqlConn.State)
            {
                dTFrom = dTFrom.ToUniversalTime();
                dTTo = dTTo.ToUniversalTime();
                SqlCommand readCommand = new SqlCommand(string.Format(
                    "Select [Attime],[FlValueAvg],[FlValueMin],[FlValueMax] from {0}" +
                    " where TAGID = {1} AND (AtTime BETWEEN CAST('{2}' AS smalldatetime) AND  CAST('{3}' AS smalldatetime)) " +
                    " ORDER BY AtTime",
                    tableName, tagId, dTFrom.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo),
                    dTTo.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo)), sqlConn);
                using (SqlDataReader readerData = readCommand.ExecuteReader())
                {
                    while (readerData.Read())
                    {
                        values.AddNew(new ValuesData(readerData.GetDateTime(0).ToLocalTime(), readerData.GetFloat(1), 
                            readerData.GetFloat(2), readerData.GetFloat(3)));
                    }
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed and the rows read before it are returned, so an empty result
        /// does not tell a missing table apart from a period with no data.
        /// </summary>
        protected ValuesContainer GetData(string tableName, int tagId, DateTime dTFrom, DateTime dTTo)
        {
            ValuesContainer returnData = new ValuesContainer();
            try
            {
                if (sqlConn != null &&
                    ConnectionState.Open == sqlConn.State)
                {
                    DateTime dTFromUniv = dTFrom.ToUniversalTime();
                    DateTime dTToUniv = dTTo.ToUniversalTime();
                    SqlCommand readCommand = new SqlCommand(string.Format(
                        "Select [AtTime],[FlValue] from {0}" +
                        " where TAGID = {1} AND (AtTime BETWEEN CAST('{2}' AS smalldatetime) AND  CAST('{3}' AS smalldatetime)) " +
                        " ORDER BY AtTime",
                        tableName, tagId, dTFromUniv.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo),
                        dTToUniv.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo)), sqlConn);
                    using (SqlDataReader readerTagsData = readCommand.ExecuteReader())
                    {
                        while (readerTagsData.Read())
                        {
                            returnData.AddNew(new ValuesData(readerTagsData.GetFloat(1), readerTagsData.GetDateTime(0).ToLocalTime()));
                        }
                    }
                }
            }
            catch(Exception)
            { }  

            return returnData;
        }

        /// <summary>
        /// values is replaced with a new container through ref, which discards the samples the
        /// measurement held before.
        /// </summary>
        protected void GetYearlyTagData(ref ValuesContainer values, string tableName, int tagId
            , DateTime startingDateTime, DateTime endDateTime, bool Yearly)
        {
            values = new ValuesContainer();
            string dbName = "ETMonthAvg";
            if (Yearly)
                dbName = "ETAvg";

            // One pass per month or year, each reading its own month or year database. The range
            // passed on runs from the current month to the overall end. The month database holds
            // only its own rows, so the results join in time order.
            while (startingDateTime <= endDateTime)
            {
                // Monthly trace: from the first of one month to the first of the month two later
                // gives three passes, one per month database, because the end month passes the <=
                // test too. A database that cannot be reached just skips its pass.
                bool Connected = false;
                if (Yearly)
                    Connected = SetupConnectToDatabaseYear(dbName, startingDateTime);
                else
                    Connected = SetupConnectToDatabase(dbName, startingDateTime);
                if (Connected)
                {
                    try
                    {
                        GetHistoryData(ref values, tableName, tagId, startingDateTime, endDateTime);
                    }
                    catch (Exception)
                    {}
                }
                //Move starting date with one month, or one year in yearly mode
                startingDateTime = Yearly ? startingDateTime.AddYears(1) : startingDateTime.AddMonths(1);

            }
        }

        /// <summary>
        /// Monthly mode loads dbo.HourlyAvg from the first day of the month that lies
        /// NumberofPastDays before leftAxisTime up to the first day of the month after
        /// leftAxisTime. With 30 days and leftAxisTime on day 10, the range runs from the first of
        /// the previous month to the first of the next, so three month databases are visited.
        /// </summary>
        public void GetYearlyTagsData(ref ComponentsDict CompDict, bool Yearly, DateTime leftAxisTime)
        {
            try
            {
                // NumberofPastDays is read from config. If it is missing or not a number, 30 is used.
                string NumberOfDays = ConfigurationManager.AppSettings["NumberofPastDays"];
                int NumberOfDaysInt = 30;
                if (!Int32.TryParse(NumberOfDays, out NumberOfDaysInt))
                    NumberOfDaysInt = 30;
                DateTime startingDateTime = leftAxisTime.AddDays(-NumberOfDaysInt);
                startingDateTime = new DateTime(startingDateTime.Year, startingDateTime.Month, 1, 0, 0, 0);
                DateTime endDateTime = leftAxisTime;
                endDateTime = new DateTime(endDateTime.Year, endDateTime.Month, 1, 0, 0, 0);
                endDateTime = endDateTime.AddMonths(1);
                string tableName = "dbo.HourlyAvg";

                // Yearly mode replaces both bounds with the calendar year of leftAxisTime and
                // reads dbo.DailyAvg.
                if (Yearly)
                {
                    startingDateTime = new DateTime(leftAxisTime.Year, 1, 1, 0, 0, 0);
                    endDateTime = startingDateTime.AddYears(1);
                    tableName = "dbo.DailyAvg";
                }

                foreach (string compName in CompDict.Keys)
                {
                    ComponentData component = CompDict[compName];
                    foreach (string tagKey in component.Measurements.Keys)
                    {
                        MeasurementData measurement = component.Measurements[tagKey];
                        // Only measurements whose DataType is Real are loaded; the others keep
                        // their current samples. Values is replaced through ref, which does not
                        // change the dictionary being enumerated.
                        if (measurement.DataType == "Real")
                            GetYearlyTagData(ref measurement.Values, tableName, measurement.TAGID, startingDateTime, endDateTime, Yearly);
                    }
                }
            }
            catch (Exception)
            {
                // A failure here stops the loop for the remaining components and closes and clears
                // the connection.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                    sqlConn.Dispose();
                    sqlConn = null;
                }
            }
        }

        /// <summary>
        /// The first call in the process loads a helper assembly from this assembly's folder,
        /// choosing the 64-bit file in a 64-bit process, creates its access object by reflection
        /// and stores the connection string it returns. Every call then swaps the database= entry
        /// for the requested name; the pattern matches only lowercase database= followed by letters
        /// or digits and a semicolon, so any other form is left as it is. Any failure sets a
        /// placeholder text and leaves the static string empty, so the next call tries the lookup
        /// again.
        /// </summary>
        protected void SetupDatabaseParams(string dataBaseName)
        {
            try
            {
                if (sqlConnectionStringStatic.Equals(String.Empty))
                {
                    string dll = "\\OtiServerTracker.dll";
                    if (Environment.Is64BitProcess)
                    {
                        dll = "\\OtiServerTracker64.dll";
                    }

                    // dynamic load
                    Assembly ass = Assembly.LoadFile(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + dll);
                    Type typeClass = ass.GetType("OtiServerTracker.DataConsistencyAccess");
                    object tracker = Activator.CreateInstance(typeClass);

                    System.Reflection.MethodInfo method = typeClass.GetMethod("GetConnectionStringSettings");

                    var dataBaseEntity = ass.GetType("OtiServerTracker.DATABASE_ENTITIES").GetField("ETSNAPSHOT").GetValue(null);

                    sqlConnectionStringStatic = ((ConnectionStringSettings)method.Invoke(tracker, new object[] { (uint)1, dataBaseEntity, dataBaseName })).ConnectionString;
                }

                sqlConnectionString = sqlConnectionStringStatic;

                StringBuilder dbStr = new StringBuilder("database=");
                dbStr.Append(dataBaseName);
                dbStr.Append(";");
                sqlConnectionString = Regex.Replace(sqlConnectionString, "database=[0-9a-zA-Z]+;", dbStr.ToString());
            }
            catch (Exception)
            {
                sqlConnectionString = "No connection string";
            }
        }   

        /// <summary>
        /// Reuses sqlConn when it exists with the same string, otherwise closes it. Before opening
        /// the target it connects to master and prints 1 or 0 depending on whether db_id finds the
        /// database. Print output arrives only as an info message, so the handler parses it into
        /// res; 0 means the database is missing, and false is returned without a connection.
        /// </summary>
        protected bool ConnectToDatabase(string DatabaseName)
        {
            try
            {
                if(sqlConn != null)
                {
                    if (sqlConn.ConnectionString == sqlConnectionString)
                        return true;
                    else
                    {
                        sqlConn.Close();
                        sqlConn.Dispose();
                        sqlConn = null;
                    }
                }

                if (sqlConnectionString != null && sqlConnectionString.Length > 0)
                {
                    int res = 0;
                    using (SqlConnection conn = new SqlConnection(Regex.Replace(sqlConnectionString, "database=[0-9a-zA-Z]+;", "database=master;")))
                    {
                        SqlCommand cmd = new SqlCommand("if db_id(@dbName) is not null print 1 else print 0", conn);
                        cmd.Parameters.AddWithValue("@dbName", DatabaseName ?? string.Empty);
                        conn.InfoMessage += new SqlInfoMessageEventHandler((sender, e) =>
                        {
                            Int32.TryParse(e.Errors[0].Message, out res);
                        });

                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }

                    if (res != 0)
                    {
                        sqlConn = new SqlConnection(sqlConnectionString);
                        sqlConn.Open();
                    }
                    else
                        return false;
                }
            }
            catch(System.Exception exc)
            {
                if (logging)
                {
                    XmlDocument xdoc = new XmlDocument();
                    string xmlStr = "<Root><Error>ConnectToDatabase - " + exc.Message + "</Error>";
                    xmlStr += "<ErrorMessage>" + DatabaseName + "</ErrorMessage></Root>";
                    xdoc.LoadXml(xmlStr);
                    xdoc.Save("ETTrendErrors2.xml");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// The database name is the prefix, the year and the month number without zero padding, so
        /// March appends 3 and November 11; the month comes from whatever time the caller passes.
        /// </summary>
        protected bool SetupConnectToDatabase(string dataBaseName, DateTime dt)
        {
            StringBuilder dbNewName = new StringBuilder();
            dbNewName.Append(dataBaseName);
            dbNewName.Append(dt.Year.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo));
            dbNewName.Append(dt.Month.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo));
            SetupDatabaseParams(dbNewName.ToString());

            return ConnectToDatabase(dbNewName.ToString());
        }

        /// <summary>
        /// Yearly databases are named by prefix and year only.
        /// </summary>
        protected bool SetupConnectToDatabaseYear(string dataBaseName, DateTime dt)
        {
            StringBuilder dbNewName = new StringBuilder();
            dbNewName.Append(dataBaseName);
            dbNewName.Append(dt.Year.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo));
            SetupDatabaseParams(dbNewName.ToString());

            return ConnectToDatabase(dbNewName.ToString());
        }
        
        #endregion
    }

    public class DataHelper
    {
        public static int RealRimeTimewindow { get; private set; }
        /// <summary>
        /// Reads the same setting as GetYearlyTagsData but with Convert.ToInt16, so a non-numeric
        /// value throws FormatException and one outside the Int16 range throws OverflowException,
        /// while a missing or empty value gives 30.
        /// </summary>
        public static void SetScanRangeRT()
        {
            string valTxt = ConfigurationManager.AppSettings["NumberofPastDays"];
            if (!string.IsNullOrEmpty(valTxt))
                RealRimeTimewindow = Convert.ToInt16(valTxt);
            else
                RealRimeTimewindow = 30;
        }
    }
}
