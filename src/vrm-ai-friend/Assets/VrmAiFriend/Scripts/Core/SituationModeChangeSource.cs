/// <summary>状況モードを変更した経路（メニュー操作か Function Calling か）。</summary>
public enum SituationModeChangeSource
{
    Menu,
    FunctionCalling,
}
