/*
 * Checks how JmaForecastParser reads a trimmed forecast document that holds a short-term block and
 * a weekly block. One test pulls out a single day by date, and the other lists every weekly day.
 * Both pass the same detailed area code and prefecture code, and both expect the 11:00 JST report
 * time.
 */
using System;
using Xunit;

public class WeatherTests
{
    // 気象庁 forecast/130000.json の形（短期予報 + 週間予報）を縮めたもの。
    const string Forecast = @"[
 {""publishingOffice"":""気象庁"",""reportDatetime"":""2025-07-21T11:00:00+09:00"",""timeSeries"":[
  {""timeDefines"":[""2025-07-21T11:00:00+09:00"",""2025-07-22T00:00:00+09:00"",""2025-07-23T00:00:00+09:00""],
   ""areas"":[{""area"":{""name"":""東京地方"",""code"":""130010""},""weatherCodes"":[""101"",""200"",""300""],""weathers"":[""晴れ　夜　くもり"",""くもり　時々　晴れ"",""雨""],""winds"":[""南の風"",""南の風"",""北の風""]},
              {""area"":{""name"":""伊豆諸島北部"",""code"":""130020""},""weatherCodes"":[""300"",""300"",""300""],""weathers"":[""雨"",""雨"",""雨""]}]},
  {""timeDefines"":[""2025-07-21T12:00:00+09:00"",""2025-07-21T18:00:00+09:00"",""2025-07-22T00:00:00+09:00"",""2025-07-22T06:00:00+09:00"",""2025-07-22T12:00:00+09:00"",""2025-07-22T18:00:00+09:00""],
   ""areas"":[{""area"":{""name"":""東京地方"",""code"":""130010""},""pops"":[""10"",""30"",""20"",""40"",""60"",""50""]}]},
  {""timeDefines"":[""2025-07-21T09:00:00+09:00"",""2025-07-22T00:00:00+09:00"",""2025-07-22T09:00:00+09:00""],
   ""areas"":[{""area"":{""name"":""東京"",""code"":""44132""},""temps"":[""33"",""26"",""31""]}]}]},
 {""publishingOffice"":""気象庁"",""reportDatetime"":""2025-07-21T11:00:00+09:00"",""timeSeries"":[
  {""timeDefines"":[""2025-07-22T00:00:00+09:00"",""2025-07-23T00:00:00+09:00"",""2025-07-24T00:00:00+09:00"",""2025-07-25T00:00:00+09:00""],
   ""areas"":[{""area"":{""name"":""東京都"",""code"":""130000""},""weatherCodes"":[""200"",""300"",""101"",""100""],""pops"":["""",""70"",""20"",""10""],""reliabilities"":["""","""",""A"",""B""]}]},
  {""timeDefines"":[""2025-07-22T00:00:00+09:00"",""2025-07-23T00:00:00+09:00"",""2025-07-24T00:00:00+09:00"",""2025-07-25T00:00:00+09:00""],
   ""areas"":[{""area"":{""name"":""東京"",""code"":""44132""},""tempsMin"":["""",""25"",""24"",""25""],""tempsMax"":["""",""30"",""32"",""33""]}]}],
  ""tempAverage"":{""areas"":[{""area"":{""name"":""東京"",""code"":""44132""},""min"":""23.6"",""max"":""31.0""}]}}
]";

    [Fact]
    public void DailyForecastComesFromShortTermThenWeekly()
    {
        // The 22nd is covered by the short-term block. Its full-width spaces come back as
        // half-width spaces. The rain chance of 60 is the highest of that day's values 20, 40, 60
        // and 50. The temperatures 26 and 31 are the midnight and 09:00 readings.
        Assert.True(JmaForecastParser.TryExtractDailyForecast(Forecast, "130010", "130000", new DateTime(2025, 7, 22), out var tomorrow, out _));
        Assert.Equal(("くもり 時々 晴れ", "200", 60, 26, 31), (tomorrow.WeatherText, tomorrow.WeatherCode, tomorrow.PopPercent, tomorrow.TempMinC, tomorrow.TempMaxC));
        Assert.Equal(new DateTimeOffset(2025, 7, 21, 11, 0, 0, TimeSpan.FromHours(9)), tomorrow.ReportDatetime);

        // The 25th lies only in the weekly block, so the code, rain chance, minimum and maximum
        // come from its last column: 100, 10, 25 and 33.
        Assert.True(JmaForecastParser.TryExtractDailyForecast(Forecast, "130010", "130000", new DateTime(2025, 7, 25), out var later, out _));
        Assert.Equal(("100", 10, 25, 33), (later.WeatherCode, later.PopPercent, later.TempMinC, later.TempMaxC));

        // A date in neither block fails with this fixed message, and text that is not JSON fails
        // as well.
        Assert.False(JmaForecastParser.TryExtractDailyForecast(Forecast, "130010", "130000", new DateTime(2025, 8, 10), out _, out var error));
        Assert.Equal("date out of range or area missing", error);
        Assert.False(JmaForecastParser.TryExtractDailyForecast("<html>", "130010", "130000", new DateTime(2025, 7, 22), out _, out _));
    }

    [Fact]
    public void WeeklyForecastListsEachDayWithShortLabels()
    {
        // Days are listed from the 22nd, which again takes the short-term text and rain chance.
        // Later days get a short label from the weekly code, such as 101 giving 晴れ時々くもり, and the
        // 23rd is expected to carry no rain chance.
        Assert.True(JmaForecastParser.TryExtractWeeklyForecast(Forecast, "130010", "130000", out var days, out var report, out _));
        Assert.Equal(new DateTimeOffset(2025, 7, 21, 11, 0, 0, TimeSpan.FromHours(9)), report);
        Assert.Equal(new[] { 22, 23, 24, 25 }, days.ConvertAll(d => d.DateJst.Day));
        Assert.Equal(new[] { "くもり 時々 晴れ", "雨", "晴れ時々くもり", "晴れ" }, days.ConvertAll(d => d.WeatherText));
        Assert.Equal(new int?[] { 60, null, 20, 10 }, days.ConvertAll(d => d.PopPercent));
    }
}
