using System;
using System.Runtime.InteropServices;

namespace FondsEcranFacile;

/// <summary>
/// Manipulation du bureau Windows : on insère une fenêtre entre l'image du fond
/// et les icônes.
///  - Ancienne disposition : la fenêtre des icônes (SHELLDLL_DefView) est dans une
///    fenêtre de haut niveau, et le WorkerW qui la suit sert d'hôte.
///  - Nouvelle disposition : SHELLDLL_DefView est enfant de Progman. La fenêtre,
///    en couche et entièrement opaque, devient enfant de Progman et se place juste
///    sous les icônes ; le WorkerW passe tout au fond.
/// </summary>
internal static class Bureau
{
    /// <summary>Trouve l'hôte et la fenêtre d'icônes.</summary>
    public static Hote Trouver()
    {
        var progman = FindWindow("Progman", null);
        // 0x052C : demande à Progman de créer un WorkerW derrière les icônes.
        SendMessageTimeout(progman, 0x052C, new IntPtr(13), new IntPtr(1), 0, 1000, out _);
        SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);

        var defView = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
        // A DefView directly under Progman identifies the new layout.
        if (defView != IntPtr.Zero)
        {
            var workerW = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            return new Hote(progman, defView, workerW, Nouveau: true);
        }

        // Ancienne disposition : le WorkerW qui suit la fenêtre des icônes sert d'hôte.
        IntPtr worker = IntPtr.Zero, icones = IntPtr.Zero;
        // Every top-level window is visited without stopping early, so if several hold a DefView
        // the last one found wins.
        EnumWindows((haut, _) =>
        {
            var iconesLoc = FindWindowEx(haut, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (iconesLoc != IntPtr.Zero)
            {
                icones = iconesLoc;
                // Searching from the null parent after "haut" returns the WorkerW that follows it
                // in z-order.
                worker = FindWindowEx(IntPtr.Zero, haut, "WorkerW", null);
            }
            return true;
        }, IntPtr.Zero);
        // Falls back to Progman when no WorkerW exists, so Parent is never zero as long as Progman
        // was found.
        return new Hote(worker != IntPtr.Zero ? worker : progman, icones, worker, Nouveau: false);
    }

    public static void Attacher(IntPtr fenetre, Hote hote, System.Drawing.Rectangle ecran)
    {
        // Fenêtre intégrée (enfant).
        var style = GetWindowLongPtr(fenetre, GWL_STYLE).ToInt64();
        // WS_POPUP is cleared before WS_CHILD is added, because a window cannot be both popup and
        // child.
        style = (style & ~WS_POPUP) | WS_CHILD;
        SetWindowLongPtr(fenetre, GWL_STYLE, new IntPtr(style));

        if (hote.Nouveau)
        {
            // Fenêtre en couche, entièrement opaque.
            var ex = GetWindowLongPtr(fenetre, GWL_EXSTYLE).ToInt64() | WS_EX_LAYERED;
            SetWindowLongPtr(fenetre, GWL_EXSTYLE, new IntPtr(ex));
            // Alpha 255 keeps the layered window fully opaque; layering is applied only on the new
            // layout.
            SetLayeredWindowAttributes(fenetre, 0, 255, LWA_ALPHA);
        }

        SetParent(fenetre, hote.Parent);

        // Convertit le rectangle de l'écran en coordonnées client de l'hôte.
        var r = new RECT { Gauche = ecran.Left, Haut = ecran.Top, Droite = ecran.Right, Bas = ecran.Bottom };
        // Passing 2 maps the rectangle's two corners, turning screen coordinates into the host's
        // client coordinates, e.g. a screen at x=1920 on a host at x=0 stays at 1920.
        MapWindowPoints(IntPtr.Zero, hote.Parent, ref r, 2);

        if (hote.Nouveau && hote.Icones != IntPtr.Zero)
        {
            // Nouvelle disposition : la fenêtre se place juste sous les icônes,
            // et le WorkerW passe tout au fond.
            SetWindowPos(fenetre, hote.Icones, r.Gauche, r.Haut, r.Droite - r.Gauche, r.Bas - r.Haut,
                SWP_NOACTIVATE | SWP_SHOWWINDOW);

            if (hote.WorkerW != IntPtr.Zero)
            {
                // The WorkerW moves behind everything so it cannot cover the wallpaper.
                SetWindowPos(hote.WorkerW, HWND_BOTTOM, 0, 0, 0, 0,
                    SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
            }
        }
        else
        {
            // Old layout: the WorkerW already sits behind the icons, so the z-order is left
            // untouched.
            SetWindowPos(fenetre, IntPtr.Zero, r.Gauche, r.Haut, r.Droite - r.Gauche, r.Bas - r.Haut,
                SWP_NOACTIVATE | SWP_NOZORDER | SWP_SHOWWINDOW);
        }
    }

    /// <summary>
    /// Relance le rendu du fond : remet le papier peint configuré (s'il y en a un),
    /// ce qui force Windows à redessiner toute sa couche de fond.
    /// </summary>
    public static void RedessinerFondWindows()
    {
        try
        {
            using var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            var chemin = cle?.GetValue("WallPaper") as string ?? "";
            // Without a configured path, an empty string is passed on.
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, chemin, 0);
        }
        catch { }
    }

    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const long WS_CHILD = 0x40000000, WS_POPUP = 0x80000000, WS_EX_LAYERED = 0x00080000;
    private const uint SWP_NOACTIVATE = 0x0010, SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;
    private const uint SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001;
    private const uint LWA_ALPHA = 2;
    private static readonly IntPtr HWND_BOTTOM = new(1);

    /// <summary>
    /// Icones and WorkerW may be zero; Nouveau selects the placement logic in Attacher.
    /// </summary>
    public record Hote(IntPtr Parent, IntPtr Icones, IntPtr WorkerW, bool Nouveau)
    {
        /// <summary>L'hôte est toujours une fenêtre existante (Windows peut le retirer).</summary>
        public bool Valide => Parent != IntPtr.Zero && IsWindow(Parent);
    }

    private delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string classe, string nom);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr apres, string classe, string nom);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l,
        uint flags, uint delai, out IntPtr res);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc f, IntPtr l);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr enfant, IntPtr parent);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr apres, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr h, int i);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr h, uint cle, byte alpha, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Gauche, Haut, Droite, Bas; }

    [DllImport("user32.dll")]
    private static extern int MapWindowPoints(IntPtr de, IntPtr vers, ref RECT pts, int n);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint action, uint p, string v, uint flags);

    private const uint SPI_SETDESKWALLPAPER = 0x0014;

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr h);
}
