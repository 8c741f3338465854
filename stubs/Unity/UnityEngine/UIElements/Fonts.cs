// Stand-in for UnityEngine.Font and UnityEngine.TextCore.Text.FontAsset (Unity 6): named font objects loaded by
// Resources from a font file (.ttf / .otf) or a font asset file. No glyphs are read: nothing is drawn.
using System.IO;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public static Font LoadFromResourceFile(string fullPath)
        {
            return UIElements.AssetFiles.HasExtension(fullPath, ".ttf", ".otf") ? new Font(Path.GetFileNameWithoutExtension(fullPath)) : null;
        }
    }
}

namespace UnityEngine.TextCore.Text
{
    /// An Object (not a ScriptableObject) so that Resources loads it through LoadFromResourceFile.
    public class FontAsset : Object
    {
        public static FontAsset LoadFromResourceFile(string fullPath)
        {
            var asset = new FontAsset();
            asset.name = Path.GetFileNameWithoutExtension(fullPath);
            return asset;
        }
    }
}
