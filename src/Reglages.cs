using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FondsEcranFacile;

/// <summary>Réglages de l'application, enregistrés dans reglages.json du dossier de données.</summary>
internal class Reglages
{
    /// <summary>
    /// Defaults to 0 when missing from the file.
    /// </summary>
    public int Volume { get; set; }
    /// <summary>Un même fond sur tous les écrans, ou un fond par écran.</summary>
    public bool MemeFondPartout { get; set; } = true;
    /// <summary>
    /// Un fond par écran, chacun avec ses propres paramètres.
    /// La clé est le nom du périphérique Windows, qui reste stable d'une session à l'autre.
    /// </summary>
    public Dictionary<string, Choix> Ecrans { get; set; } = new();

    public class Choix
    {
        public string Fond { get; set; } = "";
        /// <summary>
        /// Parameter values by name, all stored as strings.
        /// </summary>
        public Dictionary<string, string> Valeurs { get; set; } = new();
    }
    /// <summary>Fréquence d'animation en images par seconde.</summary>
    public int Ips { get; set; } = 60;
    /// <summary>Pauser l'animation pendant qu'une application est en plein écran.</summary>
    public bool PauseApplis { get; set; } = true;
    /// <summary>Pauser l'animation quand l'ordinateur est sur batterie.</summary>
    public bool PauseBatterie { get; set; } = true;
    /// <summary>Ne montrer la fenêtre d'accueil qu'une seule fois, au premier lancement.</summary>
    public bool BienvenueVue { get; set; }

    private static string Fichier => Path.Combine(Dossiers.Base, "reglages.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static Reglages Lire()
    {
        try
        {
            if (File.Exists(Fichier))
            {
                // A null result (a file containing "null") falls back to defaults.
                return JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier)) ?? new Reglages();
            }
        }
        catch { }
        return new Reglages();
    }

    public void Ecrire()
    {
        // Write errors are swallowed; the settings remain only in memory.
        try { File.WriteAllText(Fichier, JsonSerializer.Serialize(this, Options)); }
        catch { }
    }
}
