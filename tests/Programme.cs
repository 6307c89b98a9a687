using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FondsEcranFacile.Tests;

/// <summary>
/// Lance le programme par son Main, sur le fil d'interface des tests et avec un dossier de données
/// temporaire ; lui passe les messages de la page de l'interface et lit ce que ses vues écrivent.
/// </summary>
sealed class Programme : IDisposable
{
    static readonly Sortie sortie = new();
    static readonly System.Collections.Concurrent.BlockingCollection<Action> travaux = new();
    readonly Task fin;
    Contexte? contexte;
    int marque;

    static Programme()
    {
        // Avant tout accès à Dossiers : le dossier de données. La clé Run, que Windows a toujours,
        // est faite dans le registre de Mono, qui reste celui de l'utilisateur.
        var racine = Path.Combine(Path.GetTempPath(), "fonds-tests-" + Process.GetCurrentProcess().Id);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", racine);
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
        Console.SetOut(sortie);
        var fil = new Thread(() => { foreach (var travail in travaux.GetConsumingEnumerable()) travail(); })
            { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
    }

    /// <summary>Démarre le programme ; ses réglages sont d'abord remplacés par ceux donnés.</summary>
    public Programme(string reglages = "{}", params string[] args)
    {
        var json = JsonNode.Parse(reglages)!.AsObject();
        // Mono n'a pas SystemInformation.PowerStatus : pas de pause sur batterie.
        json["PauseBatterie"] ??= false;
        Directory.CreateDirectory(Dossiers.Base);
        File.WriteAllText(Path.Combine(Dossiers.Base, "reglages.json"), json.ToJsonString());
        marque = sortie.Lignes().Length;
        fin = Lancer(args);
    }

    /// <summary>
    /// Lance Main sur le fil d'interface des tests. Sous Mono, un seul fil doit porter les boucles
    /// de messages successives : la fin d'une boucle est postée à une fenêtre du premier fil.
    /// </summary>
    public static Task Lancer(params string[] args)
    {
        var fini = new TaskCompletionSource<bool>();
        travaux.Add(() =>
        {
            try { Main(args); fini.SetResult(true); }
            catch (Exception e) { fini.SetException(e); }
            // Comme à la fin du processus : le mutex d'instance unique est relâché.
            if (Mutex.TryOpenExisting("FondsEcranFacile-unique", out var mutex))
                using (mutex) try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        });
        return fini.Task;
    }

    public static void Main(params string[] args) =>
        typeof(Contexte).Assembly.EntryPoint!.Invoke(null, new object[] { args });

    public static T Attendre<T>(Func<T?> quoi, int secondes = 15) where T : class
    {
        var fin = DateTime.Now.AddSeconds(secondes);
        while (DateTime.Now < fin)
        {
            try { if (quoi() is T t) return t; } catch (InvalidOperationException) { }
            Thread.Sleep(50);
        }
        throw new TimeoutException("Rien n'est venu.");
    }

    public static List<T> Fenetres<T>() where T : Form =>
        Application.OpenForms.OfType<T>().Where(f => !f.IsDisposed).ToList();

    public FenetrePrincipale Fenetre
    {
        get
        {
            var f = Attendre(() => Fenetres<FenetrePrincipale>().FirstOrDefault(f => Vue(f).CoreWebView2 != null));
            // Le contexte est celui que la fenêtre appelle pour quitter.
            contexte ??= (Contexte)((Action)typeof(FenetrePrincipale)
                .GetField("quitter", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!).Target!;
            return f;
        }
    }

    public static WebView2 Vue(Form f) => f.Controls.OfType<WebView2>().Single();

    /// <summary>Poste un message comme le ferait la page de l'interface.</summary>
    public void Envoyer(string json)
    {
        marque = sortie.Lignes().Length;
        Vue(Fenetre).CoreWebView2.RecevoirDeLaPage(json);
    }

    /// <summary>La première ligne écrite depuis le dernier message qui commence ainsi.</summary>
    public string Attendre(string debut) =>
        Attendre(() => sortie.Lignes().Skip(marque).FirstOrDefault(l => l.StartsWith(debut)));

    /// <summary>Le premier message de ce nom posté à la page depuis le dernier message reçu.</summary>
    public JsonObject Message(string nom) =>
        JsonNode.Parse(Attendre("message {\"message\":\"" + nom + "\"").Substring("message ".Length))!.AsObject();

    public int Compter(string ligne) => sortie.Lignes().Skip(marque).Count(l => l == ligne);

    /// <summary>Quitte comme le bouton Quitter, et attend la fin de Main.</summary>
    public void Dispose()
    {
        if (!fin.IsCompleted && Fenetres<FenetrePrincipale>().Any()) Envoyer("{\"action\":\"quitter\"}");
        Assert.True(fin.Wait(15000), "Le programme ne s'est pas terminé.");
        // Comme à la fin du processus : sa fenêtre cachée disparaît, et le fil qui attend le signal
        // d'un second lancement, réveillé, s'arrête.
        var fini = new TaskCompletionSource<bool>();
        travaux.Add(() => { contexte?.Invoqueur.Dispose(); fini.SetResult(true); });
        fini.Task.Wait();
        if (EventWaitHandle.TryOpenExisting("FondsEcranFacile-montrer", out var signal))
            using (signal) signal.Set();
    }

    sealed class Sortie : TextWriter
    {
        readonly StringBuilder ligne = new();
        readonly List<string> lignes = new();
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char c)
        {
            lock (lignes)
            {
                if (c == '\n') { lignes.Add(ligne.ToString()); ligne.Clear(); }
                else if (c != '\r') ligne.Append(c);
            }
        }

        public string[] Lignes() { lock (lignes) return lignes.ToArray(); }
    }
}
