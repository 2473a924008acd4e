/*
 * Holds display values for one piece of art: an offset, a zoom defaulting to 1, an illustrator
 * string and two flags for overlaid text.
 */
namespace EvlaRix
{
    /// <summary>絵の見せ方の設定</summary>
    public class ArtSettings
    {
        public float Ox, Oy;                               // 絵の位置のずれ
        public float Zoom = 1;                             // 拡大率
        public string Illustrator = "";                   // 絵師
        public bool Flavor = true;                        // 絵の上に味の文を重ねる
        public bool DarkText;                             // 短い説明の文を黒で出す
    }
}
