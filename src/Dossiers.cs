using System;
using System.IO;
using System.Reflection;

namespace FondsEcranFacile;

/// <summary>Emplacements des données de l'application et extraction du contenu intégré.</summary>
internal static class Dossiers
{
    /// <summary>Domaine utilisé par le moteur d'affichage pour servir les fichiers locaux.</summary>
    public const string Hote = "fonds.facile";

    /// <summary>Dossier de données, sous LocalAppData.</summary>
    public static readonly string Base = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fonds d'écran Facile");

    public static string Contenu => Path.Combine(Base, "contenu");
    public static string MesFonds => Path.Combine(Contenu, "mes-fonds");

    /// <summary>Profil du moteur d'affichage.</summary>
    public static string WebView => Path.Combine(Base, "WebView2");

    /// <summary>Adresse d'un fichier du dossier contenu.</summary>
    public static string Adresse(string chemin) => $"https://{Hote}/{chemin}";

    /// <summary>
    /// Crée le dossier de données et (ré)extrait les fichiers intégrés.
    /// L'extraction n'a lieu qu'au changement de version.
    /// </summary>
    public static void Preparer()
    {
        Directory.CreateDirectory(Base);
        Directory.CreateDirectory(MesFonds);

        var versionCourante = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
        var marque = Path.Combine(Base, "version.txt");
        // The interface folder is also checked, so a deleted content folder is extracted again
        // even when the version matches.
        if (File.Exists(marque) && File.ReadAllText(marque) == versionCourante
            && Directory.Exists(Path.Combine(Contenu, "interface")))
        {
            return;
        }

        // Ce que le programme gère lui-même (interface, fonds intégrés) est remplacé ; les
        // fonds importés par l'utilisateur sont conservés.
        foreach (var dossier in new[] { "interface", "fonds" })
        {
            var chemin = Path.Combine(Contenu, dossier);
            // Deletion errors are ignored; the extraction then overwrites files one by one.
            try { if (Directory.Exists(chemin)) { Directory.Delete(chemin, true); } } catch { }
        }

        var assembly = Assembly.GetExecutingAssembly();
        foreach (var ressource in assembly.GetManifestResourceNames())
        {
            // Only resources named with the "contenu/" prefix are extracted; any other embedded
            // resource, such as the logo, is skipped.
            if (!ressource.StartsWith("contenu/", StringComparison.Ordinal)) { continue; }
            // Backslashes are normalised first, e.g. "contenu/fonds\a\index.html" gives
            // "fonds/a/index.html".
            var relatif = ressource["contenu/".Length..].Replace('\\', '/');
            var cible = Path.Combine(Contenu, relatif.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            using var src = assembly.GetManifestResourceStream(ressource)!;
            using var dst = File.Create(cible);
            src.CopyTo(dst);
        }
        // The marker is written last, so an interrupted extraction is repeated on the next start.
        File.WriteAllText(marque, versionCourante);
    }
}
