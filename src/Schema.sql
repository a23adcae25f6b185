-- The tables ETTrendData reads. Each database holds the tables of its kind: the tag database
-- dbo.Tags, the live database dbo.HistoryTags, a forecast database dbo.TagForecast, the month
-- databases ETMonthAvg<year><month> dbo.HourlyAvg, dbo.TagForecast and dbo.TagRevForecast, the
-- year databases ETAvg<year> dbo.DailyAvg. AtTime is UTC. Columns are read by position.
CREATE TABLE dbo.Tags (TAGID int NOT NULL, ComponentName nvarchar(100), DBID nvarchar(100), VarName nvarchar(100), VarType nvarchar(50), IOType nvarchar(50), DCSTag nvarchar(100));
CREATE TABLE dbo.HistoryTags (TAGID int NOT NULL, AtTime datetime NOT NULL, FlValue real);
CREATE TABLE dbo.TagForecast (TAGID int NOT NULL, AtTime datetime NOT NULL, FlValue real);
CREATE TABLE dbo.TagRevForecast (TAGID int NOT NULL, AtTime datetime NOT NULL, FlValue real);
CREATE TABLE dbo.HourlyAvg (TAGID int NOT NULL, AtTime datetime NOT NULL, FlValueAvg real, FlValueMin real, FlValueMax real);
CREATE TABLE dbo.DailyAvg (TAGID int NOT NULL, AtTime datetime NOT NULL, FlValueAvg real, FlValueMin real, FlValueMax real);
