using System.Text.Json.Nodes;

namespace FondsEcranFacile.Tests;

/// <summary>Chaque travail du programme, lancé par son Main et mené par les messages de sa page.</summary>
public class TravauxTests
{
    const string Interface = "navigate https://fonds.facile/interface/index.html";
    const string Vagues = "navigate https://fonds.facile/fonds/vagues/index.html?";
    const string Ecran = "Display 0";

    /// <summary>
    /// Builds the message that applies a background; ecran "tous" targets every display, and
    /// valeurs is inserted as raw JSON.
    /// </summary>
    static string Appliquer(string fond, string valeurs = "{}", string ecran = "tous") =>
        $"{{\"action\":\"appliquer\",\"ecran\":\"{ecran}\",\"fond\":\"{fond}\",\"valeurs\":{valeurs}}}";

    [Fact]
    public void Demarrage_extrait_le_contenu_montre_les_reglages_et_ouvre_la_fenetre()
    {
        using var p = new Programme("{\"Ips\":30,\"Ecrans\":{\"tous\":{\"Fond\":\"vagues\",\"Valeurs\":{\"couleur\":\"#00ff00\"}}}}");
        // %23 is the encoded #, so the color #00ff00 shows as %2300ff00, and ips comes from Ips in
        // the settings.
        p.Attendre(Vagues + "couleur=%2300ff00&ips=30");
        p.Attendre(Interface);
        Assert.True(File.Exists(Path.Combine(Dossiers.Contenu, "interface", "index.html")));
        Assert.True(File.Exists(Path.Combine(Dossiers.Contenu, "fonds", "vagues", "info.json")));
        Assert.Single(Programme.Fenetres<FenetreFond>());
    }

    [Fact]
    public void Un_second_lancement_montre_la_fenetre_du_premier()
    {
        using var p = new Programme("{}", "/cache");
        // Waits for the named event the first instance opens; launched with /cache, that instance
        // has no main window yet.
        Programme.Attendre(() => EventWaitHandle.TryOpenExisting("FondsEcranFacile-montrer", out var s) ? s : null);
        Assert.Empty(Programme.Fenetres<FenetrePrincipale>());
        // This second launch should only signal the first one, which then shows its window and
        // navigates to the interface.
        Programme.Main();
        p.Attendre(Interface);
    }

    [Fact]
    public void Etat_decrit_les_fonds_les_ecrans_et_les_options()
    {
        using var p = new Programme("{\"Volume\":25}");
        p.Envoyer("{\"action\":\"etat\"}");
        var etat = p.Message("etat");
        var vagues = etat["fonds"]!.AsArray().Single(f => (string?)f!["id"] == "vagues")!;
        Assert.Equal("Vagues", (string?)vagues["titre"]);
        Assert.Equal("couleur", (string?)vagues["parametres"]![0]!["nom"]);
        Assert.False((bool)vagues["perso"]!);
        Assert.Equal(Ecran, (string?)etat["ecrans"]![0]!["id"]);
        // With no background chosen, the display has no assignment.
        Assert.Null(etat["affectations"]![Ecran]);
        Assert.Equal(25, (int)etat["options"]!["volume"]!);
        Assert.False((bool)etat["options"]!["bienvenueVue"]!);
        Assert.Equal("1.0.0", (string?)etat["version"]);
    }

    [Fact]
    public void Appliquer_a_tous_puis_a_un_ecran_est_gardé_au_redemarrage()
    {
        using (var p = new Programme())
        {
            p.Envoyer(Appliquer("vagues", "{\"couleur\":\"#ff0000\"}"));
            // Without Ips in the settings, the page gets ips=60.
            p.Attendre(Vagues + "couleur=%23ff0000&ips=60");
            // A choice made for "tous" counts as the same background everywhere until one display
            // gets its own.
            Assert.True((bool)p.Message("etat")["memeFondPartout"]!);
            p.Envoyer(Appliquer("vagues", "{\"couleur\":\"#0000ff\"}", Ecran));
            p.Attendre(Vagues + "couleur=%230000ff&ips=60");
            var etat = p.Message("etat");
            Assert.False((bool)etat["memeFondPartout"]!);
            Assert.Equal("#0000ff", (string?)etat["affectations"]![Ecran]!["Valeurs"]!["couleur"]);
        }
        // The settings file written by the first run starts the second one, so the per-display
        // choice must survive.
        var reglages = File.ReadAllText(Path.Combine(Dossiers.Base, "reglages.json"));
        using (var p = new Programme(reglages))
            p.Attendre(Vagues + "couleur=%230000ff&ips=60");
    }

    [Fact]
    public void Retirer_ferme_la_fenetre_de_fond()
    {
        using var p = new Programme("{\"Ecrans\":{\"tous\":{\"Fond\":\"vagues\"}}}");
        p.Attendre(Vagues);
        p.Envoyer("{\"action\":\"retirer\"}");
        Assert.Null(p.Message("etat")["affectations"]![Ecran]);
        Assert.Empty(Programme.Fenetres<FenetreFond>());
    }

    [Fact]
    public void La_pause_manuelle_arrete_le_fond_une_fois_puis_le_reprend()
    {
        using var p = new Programme("{\"Ecrans\":{\"tous\":{\"Fond\":\"vagues\"}}}");
        p.Attendre(Vagues);
        p.Envoyer("{\"action\":\"pause\",\"valeur\":true}");
        Assert.Equal("pause", (string?)p.Message("etat")["affectations"]![Ecran]!["etat"]);
        p.Attendre("script window.__fondPause(true)");
        // Waits long enough for a repeated pause to show; the pause script must be sent once, not
        // on every tick.
        Thread.Sleep(2500);
        Assert.Equal(1, p.Compter("script window.__fondPause(true)"));
        p.Envoyer("{\"action\":\"pause\",\"valeur\":false}");
        p.Attendre("script window.__fondPause(false)");
    }

    [Fact]
    public void Les_options_bornent_volume_et_frequence_et_ecrivent_le_demarrage()
    {
        using var p = new Programme("{\"Ecrans\":{\"tous\":{\"Fond\":\"vagues\"}}}");
        p.Attendre(Vagues + "ips=60");
        p.Envoyer("{\"action\":\"options\",\"options\":{\"Volume\":150,\"Ips\":5,\"demarrage\":true,\"BienvenueVue\":true}}");
        p.Attendre("script window.__fondVolume(100)");
        // Ips 5 is raised to 10 and Volume 150 lowered to 100.
        p.Attendre(Vagues + "ips=10");
        var options = p.Message("etat")["options"]!;
        Assert.True((bool)options["demarrage"]!);
        Assert.True((bool)options["bienvenueVue"]!);
        Assert.True(Moteur.DemarrageWindows);
        // The saved file holds the bounded volume, in indented JSON.
        Assert.Contains("\"Volume\": 100", File.ReadAllText(Path.Combine(Dossiers.Base, "reglages.json")));
        p.Envoyer("{\"action\":\"options\",\"options\":{\"demarrage\":false}}");
        p.Message("etat");
        Assert.False(Moteur.DemarrageWindows);
    }

    [Fact]
    public void Une_image_ajoutee_est_listee_et_s_applique()
    {
        // The title comes from the file name without extension, space included.
        var image = Path.Combine(Path.GetTempPath(), "Mon Chat.png");
        using (var b = new Bitmap(4, 4)) b.Save(image);
        var id = Bibliotheque.AjouterFichier(image);
        // The added image is copied as fond.png and shown by a generated page.
        Assert.Contains("<img src=\"fond.png\">", File.ReadAllText(Path.Combine(Dossiers.MesFonds, id, "index.html")));

        using var p = new Programme();
        p.Envoyer("{\"action\":\"etat\"}");
        var fond = p.Message("etat")["fonds"]!.AsArray().Single(f => (string?)f!["id"] == id)!;
        Assert.Equal("Mon Chat", (string?)fond["titre"]);
        Assert.True((bool)fond["perso"]!);
        p.Envoyer(Appliquer(id));
        p.Attendre($"navigate https://fonds.facile/mes-fonds/{id}/index.html?ips=60");
    }

    [Fact]
    public void Une_page_web_valide_est_ajoutee_et_une_adresse_invalide_refusee()
    {
        using var p = new Programme();
        // An address with no host is refused with this text.
        p.Envoyer("{\"action\":\"ajouterWeb\",\"url\":\"http://\"}");
        Assert.Equal("Cette adresse n'est pas valide.", (string?)p.Message("erreur")["texte"]);

        // An address without scheme gets https, and the host becomes the title.
        p.Envoyer("{\"action\":\"ajouterWeb\",\"url\":\"example.org/page\"}");
        var id = (string)p.Message("ajoute")["id"]!;
        var etat = p.Message("etat");
        var fond = etat["fonds"]!.AsArray().Single(f => (string?)f!["id"] == id)!;
        Assert.Equal("example.org", (string?)fond["titre"]);
        Assert.Equal("https://example.org/page", (string?)fond["url"]);
        p.Envoyer(Appliquer(id));
        p.Attendre("navigate https://example.org/page");

        // Un titre déjà pris par un fond intégré donne un autre id.
        p.Envoyer("{\"action\":\"ajouterWeb\",\"url\":\"https://example.org\",\"titre\":\"Vagues\"}");
        Assert.NotEqual("vagues", (string?)p.Message("ajoute")["id"]);
    }

    [Fact]
    public void Supprimer_libere_les_ecrans_puis_efface_le_fond()
    {
        var id = Bibliotheque.AjouterWeb("https://example.org/a-supprimer", "À supprimer");
        using var p = new Programme($"{{\"Ecrans\":{{\"tous\":{{\"Fond\":\"{id}\"}}}}}}");
        p.Attendre("navigate https://example.org/a-supprimer");
        p.Envoyer($"{{\"action\":\"supprimer\",\"fond\":\"{id}\"}}");
        var etat = p.Message("etat");
        Assert.Null(etat["affectations"]![Ecran]);
        Assert.Empty(Programme.Fenetres<FenetreFond>());
        Assert.False(Directory.Exists(Path.Combine(Dossiers.MesFonds, id)));
        p.Envoyer("{\"action\":\"etat\"}");
        Assert.DoesNotContain(p.Message("etat")["fonds"]!.AsArray(), f => (string?)f!["id"] == id);
    }

    [Fact]
    public void La_croix_cache_la_fenetre_et_quitter_termine_le_programme()
    {
        using (var p = new Programme())
        {
            var f = p.Fenetre;
            // Close must run on the window's thread; the cross only hides the main window.
            f.Invoke(new Action(f.Close));
            Assert.False(f.IsDisposed);
            Assert.False(f.Visible);
        }
        // Disposing the program quits it, so no form remains open.
        Assert.Empty(Programme.Fenetres<Form>());
    }

    [Fact]
    public void Apercus_ecrit_un_apercu_jpeg_pour_chaque_fond()
    {
        var contenu = Path.Combine(Path.GetTempPath(), "apercus-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(contenu, "fonds", "vagues"));
        foreach (var f in new[] { "index.html", "info.json" })
            File.Copy(Path.Combine(Dossiers.Contenu, "fonds", "vagues", f), Path.Combine(contenu, "fonds", "vagues", f));
        // A folder without info.json is not a background and gets no preview.
        Directory.CreateDirectory(Path.Combine(contenu, "fonds", "sans-info"));

        Assert.True(Programme.Lancer("/apercus", contenu).Wait(30000));
        var apercu = File.ReadAllBytes(Path.Combine(contenu, "fonds", "vagues", "apercu.jpg"));
        // A JPEG file starts with the bytes FF D8.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, apercu.Take(2));
        Assert.False(File.Exists(Path.Combine(contenu, "fonds", "sans-info", "apercu.jpg")));
    }
}
