/*
 * A daily run is due when there was no earlier attempt, or when the last one came before the
 * latest 01:00 in the zone.
 */
using System;

namespace Zalvilia;

public static class DailySchedule
{
    public static bool IsDue(DateTimeOffset now, DateTimeOffset? lastAttempt, TimeZoneInfo zone)
    {
        var localNow = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        var due = localNow.Date.AddHours(1);
        // At 00:30 local time, today's 01:00 is still ahead, so yesterday's 01:00 is the boundary.
        if (localNow < due)
            due = due.AddDays(-1);
        return lastAttempt is not { } last || TimeZoneInfo.ConvertTime(last, zone).DateTime < due;
    }
}
