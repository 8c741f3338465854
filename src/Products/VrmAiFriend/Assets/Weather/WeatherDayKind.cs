/// <summary>天気予報で指定された日の種類。</summary>
public enum WeatherDayKind
{
    Today,
    Tomorrow,
    DayAfterTomorrow,
    Yesterday,
    Week,
    AbsoluteDate,
}
