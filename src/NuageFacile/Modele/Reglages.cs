/*
 * Window size, download folder, VLC path and the last folder are stored as indented JSON in
 * reglages.json, inside the data folder given by Cle.DossierDonnees. Charger falls back to
 * defaults when the file is missing, unreadable or holds JSON null. Enregistrer creates the folder
 * and overwrites the file, ignoring every error.
 */
using System.IO;
using Avalonia;

namespace NuageFacile;

// Réglages persistés.
internal sealed class Reglages
{
    public static string DossierDonnees => Cle.DossierDonnees;

    static string Fichier => Path.Combine(DossierDonnees, "reglages.json");

    public double Largeur { get; set; } = 1200;
    public double Hauteur { get; set; } = 780;
    public string DossierTelechargement { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Nuage Facile");
    public string? CheminVlc { get; set; }
    public long DernierDossier { get; set; }

    public static Reglages Charger()
    {
        try
        {
            // Properties missing from the file keep their initializer values after
            // deserialization.
            if (File.Exists(Fichier))
                return System.Text.Json.JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier)) ?? new Reglages();
        }
        catch { }
        return new Reglages();
    }

    public void Enregistrer()
    {
        try
        {
            Directory.CreateDirectory(DossierDonnees);
            File.WriteAllText(Fichier, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
