namespace EvlaRix
{
    /// <summary>
    /// GameScreen3D.GraveAndOrbs.cs と GameScreen3D.Overlay.cs が using static で読み込む。
    /// 両ファイルが使う名前はほかにある（Hover は EvlaRix.Hover、霊力の置き場の画面位置は
    /// GameScreen3D.AvatarCenter）ので、中身は持たない。
    /// </summary>
    public static class UIKit { }
}
