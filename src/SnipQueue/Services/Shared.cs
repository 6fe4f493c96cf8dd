/*
 * Enumerations shared by services for filename formats, website results and onboarding outcomes.
 */
namespace SnipQueue.Services;

internal enum FilenameFormat { Default, YearMonthDay, DayMonthYear, MonthDayYear, Custom }

internal enum WebsiteResultKind { Success, Rejected, Unavailable }

internal enum Onboarding { None, First, Updated }
