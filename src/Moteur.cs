/*
 * Keeps one background window for each screen that has a chosen background, in step with Reglages,
 * the screen layout and the power and foreground conditions. Demarrer gets the shared WebView2
 * environment, builds the windows with Reconstruire and starts a one-second timer that calls
 * Surveiller. Reconstruire does nothing until Demarrer has set env. Appliquer, Retirer, Oublier,
 * Options and BasculerPause change Reglages or the pause flag, save where settings changed, and
 * rebuild or re-check the windows. Display changes and Explorer restarts restart a 1.5 s timer, so
 * that a burst of events leads to a single rebuild.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FondsEcranFacile;

class Moteur : IDisposable
{
    public Reglages Reglages { get; } = Reglages.Lire();
    public bool PauseManuelle { get; private set; }
    /// <summary>
    /// Cleared and refilled by each Surveiller run. Keys are screen ids that have a window; values
    /// are "pause", "batterie", "couvert" or "actif".
    /// </summary>
    public Dictionary<string, string> Etats { get; } = new();
    public event Action? Change;

    /// <summary>
    /// Keyed by IdEcran, with at most one window per screen.
    /// </summary>
    private readonly Dictionary<string, FenetreFond> fenetres = new();
    private CoreWebView2Environment? env;
    private readonly System.Windows.Forms.Timer surveillance = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer reconstruire = new() { Interval = 1500 };
    private readonly Control invoqueur;
    private readonly EventHandler changementAffichage;

    /// <summary>
    /// Static, so the form and the engine await the same task.
    /// </summary>
    private static Task<CoreWebView2Environment>? envPartage;

    public Moteur(Control invoqueur)
    {
        this.invoqueur = invoqueur;
        surveillance.Tick += (_, _) => Surveiller();
        reconstruire.Tick += async (_, _) => { reconstruire.Stop(); await Reconstruire(); };
        // SystemEvents raises on its own thread; BeginInvoke moves the restart onto the UI thread,
        // and restarting the timer merges several quick changes into one rebuild 1.5 s after the
        // last. The handler is kept so that Dispose can remove it from the static event.
        changementAffichage = (_, _) =>
            invoqueur.BeginInvoke(() => { reconstruire.Stop(); reconstruire.Start(); });
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += changementAffichage;
    }

    /// Un seul processus navigateur pour tous les fonds et pour l'interface :
    /// évite d'en démarrer un par fond, donc un démarrage plus rapide.
    public static Task<CoreWebView2Environment> Environnement(string? dossier = null)
    {
        // A call with a folder always creates a separate environment and never replaces the shared
        // one. If creating the shared one fails, later calls get the same failed task. The flags
        // allow autoplay without a user gesture and turn off native occlusion tracking and
        // background timer throttling.
        if (envPartage != null && dossier == null) return envPartage;
        var options = new CoreWebView2EnvironmentOptions(
            "--autoplay-policy=no-user-gesture-required " +
            "--disable-features=CalculateNativeWinOcclusion " +
            "--disable-background-timer-throttling");
        var tache = CoreWebView2Environment.CreateAsync(null, dossier ?? Dossiers.WebView, options);
        if (dossier == null) envPartage = tache;
        return tache;
    }

    public async Task Demarrer()
    {
        // Env must be set first, because Reconstruire returns immediately without it. Monitoring
        // starts only once the windows exist.
        env = await Environnement();
        await Reconstruire();
        surveillance.Start();
    }

    // ---- écrans -----------------------------------------------------------

    public static string IdEcran(Screen s) => s.DeviceName.TrimStart('\\', '.');

    /// <summary>
    /// Screens are numbered from 1 in Screen.AllScreens order, so a primary screen listed second is
    /// "Écran 2 (principal)". l and h are full bounds, not the working area.
    /// </summary>
    public static IEnumerable<object> Ecrans() =>
        Screen.AllScreens.Select((s, i) => new
        {
            id = IdEcran(s),
            nom = $"Écran {i + 1}" + (s.Primary ? " (principal)" : ""),
            l = s.Bounds.Width,
            h = s.Bounds.Height,
            principal = s.Primary
        });

    // ---- fenêtres de fond -------------------------------------------------

    public async Task Reconstruire()
    {
        // The first pass closes the windows whose screen is gone or no longer has a choice. The
        // second pass reuses or creates a window for each connected screen whose choice yields an
        // address.
        if (env == null) return;
        var hote = Bureau.Trouver();
        var reelsParId = Screen.AllScreens.ToDictionary(IdEcran);

        // The keys are copied because entries are removed inside the loop.
        foreach (var id in fenetres.Keys.ToList())
            if (!reelsParId.ContainsKey(id) || Choix(id) == null)
            {
                fenetres[id].Close();
                fenetres[id].Dispose();
                fenetres.Remove(id);
            }

        foreach (var (id, ecran) in reelsParId)
        {
            var c = Choix(id);
            if (c == null) continue;
            var adresse = Bibliotheque.Adresse(c.Fond, c.Valeurs, Reglages);
            // When Bibliotheque gives no address, the screen is skipped and any existing window
            // there is left as it was.
            if (adresse == null) continue;

            if (fenetres.TryGetValue(id, out var f))
            {
                // A window is reattached only when its screen's bounds changed, but it receives
                // the address on every pass.
                if (f.Zone != ecran.Bounds) f.Rattacher(hote, ecran.Bounds);
                f.Ouvrir(adresse);
            }
            else
            {
                f = new FenetreFond(id, ecran.Bounds);
                fenetres[id] = f; // ouverte tout de suite : la surveillance peut déjà mettre en pause
                // Volume and address are given before Preparer, which receives env and the desktop
                // host found at the start of this pass.
                f.Volume(Reglages.Volume);
                f.Ouvrir(adresse);
                await f.Preparer(env, hote);
            }
        }

        Bureau.Trouver(); // le Bureau a peut-être redémarré entre-temps
        // New windows get their pause state right away instead of at the next tick.
        Surveiller();
        Change?.Invoke();
    }

    /// Le réglage qui vaut pour un écran : le sien, ou celui de tous les écrans.
    private Reglages.Choix? Choix(string ecranId)
    {
        // In shared mode only the "tous" entry counts, even if per-screen entries remain. In
        // per-screen mode "tous" is ignored. An entry with an empty Fond counts as no choice.
        if (Reglages.MemeFondPartout)
            return Reglages.Ecrans.TryGetValue("tous", out var tous) && !string.IsNullOrEmpty(tous.Fond)
                ? tous : null;
        return Reglages.Ecrans.TryGetValue(ecranId, out var c) && !string.IsNullOrEmpty(c.Fond)
            ? c : null;
    }

    public Reglages.Choix? ChoixPour(string ecranId) => Choix(ecranId);

    public async Task Appliquer(string ecran, string fond, Dictionary<string, string> valeurs)
    {
        if (ecran == "tous")
        {
            Reglages.MemeFondPartout = true;
            Reglages.Ecrans["tous"] = new Reglages.Choix { Fond = fond, Valeurs = valeurs };
        }
        else
        {
            // Leaving shared mode copies "tous", with its own copy of Valeurs, to each connected
            // screen that has no entry yet. With two screens on "A", applying "B" to DISPLAY2
            // leaves DISPLAY1 on A. Applying to "tous" keeps per-screen entries, which are unused
            // while shared mode lasts.
            if (Reglages.MemeFondPartout && Reglages.Ecrans.TryGetValue("tous", out var tous))
                foreach (var s in Screen.AllScreens)
                    Reglages.Ecrans.TryAdd(IdEcran(s), new Reglages.Choix
                    {
                        Fond = tous.Fond,
                        Valeurs = new Dictionary<string, string>(tous.Valeurs)
                    });
            Reglages.MemeFondPartout = false;
            Reglages.Ecrans[ecran] = new Reglages.Choix { Fond = fond, Valeurs = valeurs };
        }
        Reglages.Ecrire();
        await Reconstruire();
    }

    public async Task Retirer(string ecran)
    {
        // "tous" clears every entry and returns to shared mode. Removing a single screen does not
        // change the mode, so in shared mode it changes nothing on screen. Windows' own wallpaper
        // is redrawn after the windows have closed.
        if (ecran == "tous")
        {
            Reglages.Ecrans.Clear();
            Reglages.MemeFondPartout = true;
        }
        else Reglages.Ecrans.Remove(ecran);
        Reglages.Ecrire();
        await Reconstruire();
        Bureau.RedessinerFondWindows();
    }

    public async Task Oublier(string fond)
    {
        // Removes every entry that uses this background, "tous" included. The keys are collected
        // first because the dictionary changes inside the loop.
        foreach (var id in Reglages.Ecrans.Where(p => p.Value.Fond == fond).Select(p => p.Key).ToList())
            Reglages.Ecrans.Remove(id);
        Reglages.Ecrire();
        await Reconstruire();
        Bureau.RedessinerFondWindows();
    }

    public async Task Options(Action<Reglages> changer)
    {
        // The old Ips is kept so that a rebuild happens only when it changed. Volume goes straight
        // to the existing windows, and the pause conditions are checked again.
        int ips = Reglages.Ips;
        changer(Reglages);
        Reglages.Ecrire();
        foreach (var f in fenetres.Values) f.Volume(Reglages.Volume);
        if (ips != Reglages.Ips) await Reconstruire();
        Surveiller();
        Change?.Invoke();
    }

    public void BasculerPause(bool p)
    {
        PauseManuelle = p;
        Surveiller();
        Change?.Invoke();
    }

    // ---- économie d'énergie -----------------------------------------------

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Gauche, Haut, Droite, Bas; }

    /// Constamment sur le Bureau, donc jamais des « applications en cours ».
    private static readonly HashSet<string> ClassesBureau = new()
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "SHELLDLL_DefView", ""
    };

    /// Met en pause chaque fond individuellement (les autres continuent).
    // Les raisons d'être arrêté : manuelle, batterie, couvert (une appli en plein écran).
    // Elles sont communiquées au fond et à l'interface ; la première qui correspond l'emporte.
    private void Surveiller()
    {
        // Battery pause applies only when the power line is Offline; an Unknown status does not
        // count.
        bool batterie = Reglages.PauseBatterie && SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline;
        string? couvert = null;

        // Only the foreground window is examined, so at most one screen is "couvert" in each pass.
        // Minimised windows, desktop and taskbar classes, and this process's own windows are
        // skipped. Screen.FromRectangle picks the screen the window overlaps most.
        if (Reglages.PauseApplis)
        {
            var h = GetForegroundWindow();
            if (h != IntPtr.Zero && !IsIconic(h))
            {
                var classe = new StringBuilder(64);
                GetClassName(h, classe, 64);
                GetWindowThreadProcessId(h, out var pid);
                if (!ClassesBureau.Contains(classe.ToString())
                    && pid != Environment.ProcessId
                    && GetWindowRect(h, out var r))
                {
                    // A window at 0,0,1920,1080 on a 1920×1080 screen covers it. One ending at
                    // 1040 covers it only if it is maximised.
                    var zone = Rectangle.FromLTRB(r.Gauche, r.Haut, r.Droite, r.Bas);
                    var ecran = Screen.FromRectangle(zone);
                    var e = ecran.Bounds;
                    // Il faut recouvrir l'écran en entier, en bas aussi, sauf fenêtre agrandie.
                    if (zone.Left <= e.Left && zone.Top <= e.Top && zone.Right >= e.Right && zone.Bottom >= e.Bottom
                        || IsZoomed(h))
                        couvert = IdEcran(ecran);
                }
            }
        }

        Etats.Clear();
        foreach (var (id, f) in fenetres)
        {
            // The first match wins: manual pause, then battery, then covered. A screen that is
            // covered while on battery is reported "batterie".
            string etat = PauseManuelle ? "pause"
                        : batterie ? "batterie"
                        : id == couvert ? "couvert"
                        : "actif";
            Etats[id] = etat;
            f.Pause(etat != "actif");
        }
    }

    // ---- démarrage de Windows ---------------------------------------------

    const string CleRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string NomRun = "Fonds d'écran Facile";

    public static bool DemarrageWindows
    {
        // Only the presence of the value is checked, not its path. The setter stores the quoted
        // executable path followed by /cache. Deleting with false does not throw when the value is
        // already absent.
        get { using var k = Registry.CurrentUser.OpenSubKey(CleRun); return k?.GetValue(NomRun) != null; }
        set
        {
            using var k = Registry.CurrentUser.OpenSubKey(CleRun, true)!;
            if (value) k.SetValue(NomRun, $"\"{Environment.ProcessPath}\" /cache");
            else k.DeleteValue(NomRun, false);
        }
    }

    // ---- Explorateur redémarré --------------------------------------------

    public void ExplorateurRedemarre()
    {
        // Windows are dropped at once; the rebuild waits for the same 1.5 s timer used for display
        // changes.
        foreach (var f in fenetres.Values) { f.Close(); f.Dispose(); }
        fenetres.Clear();
        reconstruire.Stop();
        reconstruire.Start();
    }

    public void Dispose()
    {
        // The handler must come off the static event, otherwise SystemEvents keeps this Moteur
        // referenced. Windows' wallpaper is redrawn once all the background windows are closed.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= changementAffichage;
        surveillance.Stop();
        reconstruire.Stop();
        foreach (var f in fenetres.Values) { f.Close(); f.Dispose(); }
        fenetres.Clear();
        Bureau.RedessinerFondWindows();
    }
}
