using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FondsEcranFacile;

/// <summary>
/// Les fonds : ceux du programme (contenu/fonds) et ceux de l'utilisateur (mes-fonds), chacun
/// dans un dossier à son id, décrit par son info.json.
/// </summary>
internal static class Bibliotheque
{
    static readonly string[] Images = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };
    static readonly string[] Videos = { ".mp4", ".webm", ".mov", ".m4v", ".mkv" };

    /// <summary>Les dossiers de fonds qui ont un info.json, ceux du programme d'abord.</summary>
    private static IEnumerable<(string id, string dossier, bool perso)> Fonds() =>
        new[] { (Path.Combine(Dossiers.Contenu, "fonds"), false), (Dossiers.MesFonds, true) }
            .Where(p => Directory.Exists(p.Item1))
            .SelectMany(p => Directory.GetDirectories(p.Item1)
                .Where(d => File.Exists(Path.Combine(d, "info.json")))
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => (Path.GetFileName(d), d, p.Item2)));

    private static JsonObject Info(string dossier) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(dossier, "info.json")))!.AsObject();

    /// <summary>Chemin d'un fichier du fond sous le dossier contenu, tel que l'adresse le sert.</summary>
    private static string Relatif(string dossier, string fichier) =>
        (dossier[(Dossiers.Contenu.Length + 1)..] + "/" + fichier).Replace('\\', '/');

    public static List<object> Lister() =>
        Fonds().Select(f =>
        {
            var info = Info(f.dossier);
            return (object)new
            {
                id = f.id,
                titre = (string?)info["titre"] ?? f.id,
                parametres = info["parametres"] ?? new JsonArray(),
                url = (string?)info["url"],
                apercu = File.Exists(Path.Combine(f.dossier, "apercu.jpg"))
                    ? Dossiers.Adresse(Relatif(f.dossier, "apercu.jpg")) : null,
                perso = f.perso
            };
        }).ToList();

    /// <summary>
    /// L'adresse à montrer, ou null pour un fond inconnu. Les valeurs des paramètres et la fréquence
    /// d'animation passent dans la requête, si bien qu'une nouvelle fréquence donne une nouvelle adresse.
    /// </summary>
    public static string? Adresse(string fond, Dictionary<string, string> valeurs, Reglages reglages)
    {
        foreach (var f in Fonds())
        {
            if (f.id != fond) continue;
            if ((string?)Info(f.dossier)["url"] is string url) return url;
            var requete = valeurs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
                .Append("ips=" + reglages.Ips);
            return Dossiers.Adresse(Relatif(f.dossier, "index.html?" + string.Join("&", requete)));
        }
        return null;
    }

    /// <summary>Copie une image, une vidéo ou une page HTML dans un nouveau fond ; rend son id.</summary>
    public static string AjouterFichier(string chemin)
    {
        var titre = Path.GetFileNameWithoutExtension(chemin);
        var ext = Path.GetExtension(chemin).ToLowerInvariant();
        var dossier = Nouveau(titre, new JsonObject { ["titre"] = titre });
        var fichier = "fond" + ext;
        if (Images.Contains(ext))
            Page(dossier, $"<img src=\"{fichier}\">");
        else if (Videos.Contains(ext))
            Page(dossier, $"<video src=\"{fichier}\" autoplay loop muted playsinline></video>");
        else
            fichier = "index.html";
        File.Copy(chemin, Path.Combine(dossier, fichier));
        return Path.GetFileName(dossier);
    }

    /// <summary>Enregistre une page web comme fond ; sans titre, le nom de son hôte. Rend son id.</summary>
    public static string AjouterWeb(string url, string? titre)
    {
        if (string.IsNullOrWhiteSpace(titre)) titre = new Uri(url).Host;
        return Path.GetFileName(Nouveau(titre!, new JsonObject { ["titre"] = titre, ["url"] = url }));
    }

    /// <summary>Supprime un fond de l'utilisateur ; ceux du programme restent.</summary>
    public static void Supprimer(string fond)
    {
        foreach (var f in Fonds())
            if (f.perso && f.id == fond) Directory.Delete(f.dossier, true);
    }

    /// <summary>Crée le dossier d'un fond de l'utilisateur, à un id tiré du titre et libre partout.</summary>
    private static string Nouveau(string titre, JsonObject info)
    {
        var nom = new StringBuilder();
        foreach (var c in titre.ToLowerInvariant())
            nom.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-');
        var racine = nom.ToString().Trim('-');
        if (racine == "") racine = "fond";
        var pris = Fonds().Select(f => f.id).ToHashSet();
        var id = racine;
        for (int n = 2; pris.Contains(id) || Directory.Exists(Path.Combine(Dossiers.MesFonds, id)); n++)
            id = racine + "-" + n;
        var dossier = Path.Combine(Dossiers.MesFonds, id);
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, "info.json"), info.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return dossier;
    }

    /// <summary>La page la plus simple qui montre une image ou une vidéo sur toute la fenêtre.</summary>
    private static void Page(string dossier, string element) =>
        File.WriteAllText(Path.Combine(dossier, "index.html"),
            "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><style>\n" +
            "html,body{margin:0;height:100%;background:#000;overflow:hidden}\n" +
            "img,video{width:100%;height:100%;object-fit:cover;display:block}\n" +
            "</style></head><body>" + element + "</body></html>\n");
}
