/*
 * Decides whether a password must be changed, from its last change time, a maximum age in days and
 * a reference time.
 */
using System;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 密码过期纯规则。
/// </summary>
public static class PasswordExpiryRules
{
    /// <summary>
    /// 判断密码是否已经过期。
    /// </summary>
    /// <param name="passwordChangedTime">上一次改密时间；为空表示永久未改过。</param>
    /// <param name="maxAgeDays">最大存活天数；小于等于 0 表示禁用强制改密。</param>
    /// <param name="now">判定基准时间。</param>
    public static bool IsExpired(DateTime? passwordChangedTime, int maxAgeDays, DateTime now)
    {
        if (maxAgeDays <= 0)
        {
            return false;
        }

        if (passwordChangedTime == null)
        {
            return true;
        }

        // The comparison is strict: with maxAgeDays 90, an age of exactly 90 days is still valid,
        // while 90 days and one second is expired.
        return now - passwordChangedTime.Value > TimeSpan.FromDays(maxAgeDays);
    }
}
