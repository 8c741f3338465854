// Stand-in for UnityEngine.GUIUtility (Unity 6): only the clipboard, kept in memory (there is no desktop clipboard).
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
