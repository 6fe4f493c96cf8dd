namespace SnipQueue.Services;

internal enum FilenameFormat { Default, YearMonthDay, DayMonthYear, MonthDayYear, Custom }
