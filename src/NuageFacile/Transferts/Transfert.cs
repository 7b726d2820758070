namespace NuageFacile.Transferts;

using System.Text.Json.Serialization;

/// <summary>Vers 1fichier (envoi) ou depuis 1fichier (téléchargement).</summary>
public enum SensTransfert { Envoi, Telechargement }

/// <summary>Où en est un transfert dans la file.</summary>
public enum EtatTransfert { EnAttente, EnCours, EnPause, Fini, Erreur }

/// <summary>Un transfert vers ou depuis la clé — écrit tel quel sur la clé pour survivre au redémarrage.</summary>
public sealed class Transfert
    {
    /// <summary>
    /// A new identifier by default. Deserialisation replaces it with the saved one, so Pause,
    /// Reprendre and Retirer find the transfer again after a restart.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public SensTransfert Sens { get; set; }

    /// <summary>
    /// Le lien du fichier chez 1fichier, pour un téléchargement : le lien direct ne se
    /// demande que quand vient son tour.
    /// </summary>
    public string Url { get; set; }

    public string Nom { get; set; }

    /// <summary>Taille du fichier, en octets.</summary>
    public long Taille { get; set; }

    /// <summary>Ce qui a déjà passé d'un bord à l'autre, en octets.</summary>
    public long Fait { get; set; }

    /// <summary>Le fichier, sur ce PC — en téléchargement, la destination (prise à l'arrivée).</summary>
    public string CheminLocal { get; set; }

    /// <summary>Le dossier de 1fichier où le fichier se range.</summary>
    public long DossierDistant { get; set; }
    public EtatTransfert Etat { get; set; }

    /// <summary>Là où ça s'est cassé — ce que l'utilisateur a le droit de voir, pas la trace technique.</summary>
    public string Erreur { get; set; }

    /// <summary>Octets par seconde, mesuré sur le dernier passage : jamais écrit sur la clé.</summary>
    [JsonIgnore]
    public double Vitesse { get; set; }

    /// <summary>
    /// Un nom libre pour un enregistrement : « nom (2).ext » si le nom est déjà pris.
    /// </summary>
    public static string NomLibre(string chemin)
        {
        // A folder with the same name counts as taken too.
        if(!File.Exists(chemin) && !Directory.Exists(chemin))
            {
            return chemin;
        }

        string dossier = Path.GetDirectoryName(chemin);
        string racine = Path.GetFileNameWithoutExtension(chemin);
        string suffixe = Path.GetExtension(chemin);
        // Starts at 2. For example, "rapport.pdf" becomes "rapport (2).pdf", then "rapport
        // (3).pdf".
        for(int n = 2; ; n++)
            {
            string essai = Path.Combine(dossier, $"{racine} ({n}){suffixe}");
            if(!File.Exists(essai) && !Directory.Exists(essai))
            {
            return essai;
            }
        }
        }

    /// <summary>
    /// Un nom que Windows accepte : les caractères interdits deviennent des tirets bas,
    /// les espaces retirés autour et les points retirés à la fin. <see cref="NomLibre"/> le vérifie ensuite.
    /// </summary>
    public static string NomWindows(string nom)
        {
        // For example, "a:b. " becomes "a_b". A null name becomes "fichier".
        string net = new string((nom ?? "fichier").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        // Fallback when nothing is left, for example for a name made only of dots.
        return net.Length != 0 ? net : "fichier";
    }
}
