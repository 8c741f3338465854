/*
 * Immutable value naming which day to look up: either a relative kind, or an absolute date that
 * only the AbsoluteDate factory fills in.
 */
using System;

/// <summary>
/// 天気を調べる日の指定
/// </summary>
public readonly struct WeatherDaySpec
{
    public WeatherDayKind Kind { get; }

    public DateTime AbsoluteDateJst { get; }

    /// <summary>
    /// Private, so instances come only from the factories or from default.
    /// </summary>
    WeatherDaySpec(WeatherDayKind kind, DateTime absoluteDateJst)
    {
        Kind = kind;
        // The time of day is always stripped, and every kind other than AbsoluteDate stores
        // default(DateTime).
        AbsoluteDateJst = absoluteDateJst.Date;
    }

    public static WeatherDaySpec Today() => new WeatherDaySpec(WeatherDayKind.Today, default);

    public static WeatherDaySpec Tomorrow() => new WeatherDaySpec(WeatherDayKind.Tomorrow, default);

    public static WeatherDaySpec DayAfterTomorrow() => new WeatherDaySpec(WeatherDayKind.DayAfterTomorrow, default);

    public static WeatherDaySpec Week() => new WeatherDaySpec(WeatherDayKind.Week, default);

    public static WeatherDaySpec Yesterday() => new WeatherDaySpec(WeatherDayKind.Yesterday, default);

    public static WeatherDaySpec AbsoluteDate(DateTime dateJst) => new WeatherDaySpec(WeatherDayKind.AbsoluteDate, dateJst.Date);
}
