/*
 * Hosts the settings interface in a WebView2 control and passes JSON messages between that page
 * and the Moteur. OnLoad gets the shared browser environment, injects ScriptFond, maps the content
 * folder to a virtual host and then navigates to the interface. Incoming messages go to Recevoir,
 * which dispatches on "action" and calls Moteur or Bibliotheque. Each Moteur.Change event, and
 * each request that alters the library, sends a full "etat" snapshot back to the page through
 * EnvoyerEtat. Closing from the title bar only hides the form; Fermer sets a flag so that the next
 * Close really closes it and unsubscribes from Moteur.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FondsEcranFacile;

class FenetrePrincipale : Form
{
    private readonly Moteur moteur;
    private readonly Action quitter;
    private readonly WebView2 vue;
    /// <summary>
    /// Set only by Fermer; while it is false, a close started by the user becomes a Hide.
    /// </summary>
    private bool fermetureVraie;

    /// <summary>
    /// Script ajouté à chaque document, l'interface comme les fonds : window.__fondPause et
    /// window.__fondVolume mettent la page en pause et règlent son volume.
    /// </summary>
    internal const string ScriptFond =
        "(function(){\n" +
        " if (window.__fondPause) return;\n" +
        " var pause=false, attente=[], orig=window.requestAnimationFrame.bind(window), anims=[];\n" +
        " window.requestAnimationFrame=function(cb){ if(pause){ attente.push(cb); return 0; } return orig(cb); };\n" +
        " window.__fondPause=function(p){\n" +
        "  if (p===pause) return; pause=p;\n" +
        "  document.querySelectorAll('video,audio').forEach(function(m){\n" +
        "   if(p){ if(!m.paused){ m.dataset.fp='1'; m.pause(); } }\n" +
        "   else if(m.dataset.fp){ delete m.dataset.fp; m.play().catch(function(){}); }\n" +
        "  });\n" +
        "  try{\n" +
        "   if(p){ anims=document.getAnimations().filter(function(a){return a.playState==='running';}); anims.forEach(function(a){a.pause();}); }\n" +
        "   else { anims.forEach(function(a){a.play();}); anims=[]; }\n" +
        "  }catch(e){}\n" +
        "  if(!p){ var l=attente.splice(0); l.forEach(function(cb){ orig(cb); }); }\n" +
        "  window.dispatchEvent(new CustomEvent('fondpause',{detail:p}));\n" +
        " };\n" +
        " window.__fondVolume=function(v){\n" +
        "  window.__volume=v;\n" +
        "  document.querySelectorAll('video,audio').forEach(function(m){ m.volume=Math.min(1,v/100); m.muted=(v===0); });\n" +
        " };\n" +
        "})();";

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int val, int taille);

    public FenetrePrincipale(Moteur moteur, Action quitter)
    {
        this.moteur = moteur;
        this.quitter = quitter;

        Text = "Fonds d'écran Facile";
        Icon = Contexte.Logo();
        BackColor = Color.FromArgb(15, 16, 24);
        StartPosition = FormStartPosition.CenterScreen;
        // The window is 1280×820 at most, and otherwise 40 pixels smaller than the primary working
        // area; with a 1366×728 working area it opens at 1280×688.
        var ecran = Screen.PrimaryScreen!.WorkingArea;
        Size = new Size(Math.Min(1280, ecran.Width - 40), Math.Min(820, ecran.Height - 40));
        MinimumSize = new Size(820, 560);

        // The control uses the form's dark background colour wherever the page has not painted.
        vue = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(vue);

        // Removed again only in the real-close branch of OnFormClosing; until OnLoad has created
        // the core, Envoyer drops what EnvoyerEtat builds.
        moteur.Change += EnvoyerEtat;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int sombre = 1;
        // Setting a DWM attribute needs the native handle, so it is done here rather than in the
        // constructor, and it runs again if the handle is recreated.
        DwmSetWindowAttribute(Handle, 20, ref sombre, sizeof(int));
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var env = await Moteur.Environnement();
        // The core must exist before settings, the folder mapping and the script are applied. The
        // script is registered before Navigate, so it also runs in the interface page.
        await vue.EnsureCoreWebView2Async(env);

        var wv = vue.CoreWebView2;
        wv.Settings.AreDefaultContextMenusEnabled = false;
        wv.Settings.AreDevToolsEnabled = false;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.IsZoomControlEnabled = false;
        wv.SetVirtualHostNameToFolderMapping(Dossiers.Hote, Dossiers.Contenu,
            CoreWebView2HostResourceAccessKind.Allow);
        await wv.AddScriptToExecuteOnDocumentCreatedAsync(ScriptFond);

        wv.WebMessageReceived += async (_, a) => await Recevoir(a.WebMessageAsJson);
        // A page never gets a new window. Its link goes to the default browser only if it is an
        // absolute http or https address, and any exception from starting it is swallowed.
        wv.NewWindowRequested += (_, a) =>
        {
            a.Handled = true;
            try { OuvrirLien(a.Uri); }
            catch { }
        };

        wv.Navigate(Dossiers.Adresse("interface/index.html"));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // La croix masque la fenêtre : le fond continue
        if (!fermetureVraie && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            // A real close, or any close not started by the user such as a shutdown, drops the
            // subscription so that Moteur stops calling into this form.
            moteur.Change -= EnvoyerEtat;
            base.OnFormClosing(e);
        }
    }

    public void Fermer()
    {
        // The flag is set before Close so that OnFormClosing takes the real-close branch.
        fermetureVraie = true;
        Close();
    }

    private void Envoyer(object o)
    {
        // Messages sent before the core exists or after disposal are silently dropped.
        if (vue.CoreWebView2 == null || IsDisposed) return;
        vue.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o));
    }

    private void EnvoyerEtat()
    {
        if (IsDisposed) return;
        var fonds = new Dictionary<string, object?>();
        foreach (var s in Screen.AllScreens)
        {
            var id = Moteur.IdEcran(s);
            var c = moteur.ChoixPour(id);
            // Screens with no choice are sent as null. Etats only holds screens that Surveiller
            // saw with a window, so a missing entry is reported as "actif".
            fonds[id] = c == null ? null : new { c.Fond, c.Valeurs, etat = moteur.Etats.GetValueOrDefault(id, "actif") };
        }
        var r = moteur.Reglages;
        Envoyer(new
        {
            message = "etat",
            version = Application.ProductVersion.Split('+')[0],
            fonds = Bibliotheque.Lister(),
            ecrans = Moteur.Ecrans(),
            affectations = fonds,
            memeFondPartout = r.MemeFondPartout,
            pause = moteur.PauseManuelle,
            options = new
            {
                pauseApplis = r.PauseApplis,
                pauseBatterie = r.PauseBatterie,
                volume = r.Volume,
                ips = r.Ips,
                demarrage = Moteur.DemarrageWindows,
                bienvenueVue = r.BienvenueVue
            }
        });
    }

    async Task Recevoir(string json)
    {
        JsonObject o;
        // Invalid JSON or a non-object is ignored without a reply. Unknown or missing actions do
        // nothing, and any exception from a handler below is returned to the page as an "erreur"
        // message.
        try { o = JsonNode.Parse(json)!.AsObject(); } catch { return; }
        try
        {
            switch ((string?)o["action"])
            {
                case "etat":
                    EnvoyerEtat();
                    break;

                case "appliquer":
                {
                    // Each non-null value keeps its JSON text: a number 5 becomes "5" and true
                    // becomes "true". A missing "ecran" means all screens.
                    var valeurs = new Dictionary<string, string>();
                    if (o["valeurs"] is JsonObject jo)
                        foreach (var (cle, v) in jo)
                            if (v != null) valeurs[cle] = v.ToString();
                    await moteur.Appliquer((string?)o["ecran"] ?? "tous", (string?)o["fond"]!, valeurs);
                    break;
                }

                case "retirer":
                    await moteur.Retirer((string?)o["ecran"] ?? "tous");
                    break;

                case "pause":
                    // A missing or null valeur resumes playback.
                    moteur.BasculerPause((bool?)o["valeur"] ?? false);
                    break;

                case "options":
                {
                    // The page reads camelCase names in "etat", but here it must send PascalCase
                    // names, except for demarrage. Demarrage goes to the registry at once, outside
                    // the callback. Volume is clamped to 0–100 and Ips to 10–144, so Ips 200 is
                    // stored as 144. A value of the wrong type throws inside the callback. Fields
                    // set before it keep their new values in memory, but Options never reaches
                    // Ecrire.
                    var opts = o["options"]!.AsObject();
                    if (opts["demarrage"] is JsonNode dem) Moteur.DemarrageWindows = (bool)dem;
                    await moteur.Options(r =>
                    {
                        if (opts["PauseApplis"] is { } np) r.PauseApplis = (bool)np;
                        if (opts["PauseBatterie"] is { } nb) r.PauseBatterie = (bool)nb;
                        if (opts["Volume"] is { } nv) r.Volume = Math.Clamp((int)nv, 0, 100);
                        if (opts["Ips"] is { } ni) r.Ips = Math.Clamp((int)ni, 10, 144);
                        if (opts["BienvenueVue"] is { } nx) r.BienvenueVue = (bool)nx;
                    });
                    break;
                }

                case "ajouterFichier":
                    AjouterFichier();
                    break;

                case "ajouterWeb":
                {
                    var url = ((string?)o["url"] ?? "").Trim();
                    if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out _))
                    {
                        Envoyer(new { message = "erreur", texte = "Cette adresse n'est pas valide." });
                        break;
                    }
                    var id = Bibliotheque.AjouterWeb(url, (string?)o["titre"]);
                    // The full state goes out before "ajoute", so the page already lists the new
                    // entry when it receives its id.
                    EnvoyerEtat();
                    Envoyer(new { message = "ajoute", id });
                    break;
                }

                case "supprimer":
                {
                    var fond = (string?)o["fond"]!;
                    // Every assignment using this background is removed and the windows are
                    // rebuilt before the library entry is deleted.
                    await moteur.Oublier(fond);
                    Bibliotheque.Supprimer(fond);
                    EnvoyerEtat();
                    break;
                }

                case "lien":
                    OuvrirLien((string?)o["url"]);
                    break;

                case "quitter":
                    quitter();
                    break;
            }
        }
        catch (Exception ex)
        {
            Envoyer(new { message = "erreur", texte = ex.Message });
        }
    }

    private static void OuvrirLien(string? adresse)
    {
        // Only absolute http or https addresses are opened, through the shell. Null and any other
        // scheme are ignored.
        if (Uri.TryCreate(adresse, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    }

    private void AjouterFichier()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choisir une image, une vidéo ou une page web",
            Filter = "Fonds d'écran|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.mp4;*.webm;*.mov;*.m4v;*.mkv;*.html;*.htm" +
                     "|Images|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp" +
                     "|Vidéos|*.mp4;*.webm;*.mov;*.m4v;*.mkv" +
                     "|Pages web|*.html;*.htm",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Each selected file is added, but dernier keeps only the last file's result. The "ajoute"
        // message names that file and is skipped if its result is null.
        string? dernier = null;
        foreach (var chemin in dlg.FileNames)
        {
            dernier = Bibliotheque.AjouterFichier(chemin);
        }
        EnvoyerEtat();
        if (dernier != null) Envoyer(new { message = "ajoute", id = dernier });
    }
}
