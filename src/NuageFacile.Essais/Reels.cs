/*
 * Runs each remote operation in turn against the real account, writing one result line per step
 * into r. Returns the number of failed steps. Steps share two values set by earlier steps: the
 * test folder id essai and the file link url. Later steps therefore depend on earlier ones. The
 * share step needs an address from the command line.
 */
using System.Text;
using NuageFacile.Api;
using NuageFacile.Transferts;

namespace NuageFacile.Essais;

// La chaîne complète sur le compte dont la clé est gardée : chaque étape notée ✓ ou ✗, et le
// dossier d'essai effacé quoi qu'il arrive. Le partage se fait avec --courriel-partage ADRESSE.
internal static class EssaisReels
{
    public static int Lancer(StringBuilder r, string dossier)
    {
        int fautes = 0;
        // Counts a failure when the check is false, and writes a ✓ or ✗ line either way.
        void etape(bool bon, string quoi) { if (!bon) fautes++; r.AppendLine($"{(bon ? "✓" : "✗")} {quoi}"); }
        void Etape(string quoi, Func<Task<bool>> f)
        {
            // Blocks on each step, so steps run strictly in order. Any exception becomes a failed
            // step with its message appended.
            try { etape(f().GetAwaiter().GetResult(), quoi); }
            catch (Exception e) { etape(false, quoi + " : " + e.Message); }
        }

        // If no key is saved and none is found at the backup path, one failure is recorded and
        // nothing is sent to the server.
        var cle = Cle.Charger() ?? Cle.LireDepuisRclone(Cle.RcloneSauvegarde);
        if (cle is null)
        {
            etape(false, "aucune clé : ni gardée, ni dans " + Cle.RcloneSauvegarde);
            return fautes;
        }
        var client = new ClientFichier(cle);
        Directory.CreateDirectory(dossier);
        string source = Path.Combine(dossier, "Fichier d'essai é.txt");
        // A GUID in the content makes the later byte comparison specific to this run.
        File.WriteAllText(source, $"Bonjour de Nuage Facile {Guid.NewGuid()}");
        long essai = 0;
        string url = null;

        Etape("infos du compte", async () => (await client.InfoAsync()).QuotaFroid >= 0);
        // The assignment inside the lambda is how essai reaches the later steps. The timestamp
        // keeps the folders of separate runs apart.
        Etape("nouveau dossier à la racine", async () =>
            (essai = await client.CreerDossierAsync(0, $"Essai Nuage Facile {DateTime.Now:yyyy-MM-dd HH-mm-ss}")) > 0);
        try
        {
            Etape("envoyer un fichier au nom accentué", async () =>
            {
                var t = new Transfert { Sens = SensTransfert.Envoi, Nom = Path.GetFileName(source), CheminLocal = source, DossierDistant = essai };
                url = await Envoi.LancerAsync(t, client, Envoi.NouveauClient(), null);
                // url is kept for the later steps, which find the file by this link.
                return url.StartsWith("https://1fichier.com/?");
            });
            Etape("le dossier liste le fichier", async () =>
                (await client.ListerAsync(essai)).Fichiers.Any(f => f.Url == url && f.Nom == "Fichier d'essai é.txt"));
            Etape("tous les fichiers du compte le comprennent", async () =>
                (await client.TousLesFichiersAsync()).Any(f => f.Url == url));
            Etape("renommer le fichier", async () =>
            {
                await client.RenommerFichierAsync(url, "Renommé ✓.txt");
                return (await client.ListerAsync(essai)).Fichiers.Any(f => f.Url == url && f.Nom == "Renommé ✓.txt");
            });
            Etape("lien direct et téléchargement : contenu identique", async () =>
            {
                var t = new Transfert
                {
                    Sens = SensTransfert.Telechargement, Url = url, Nom = "Renommé ✓.txt",
                    Taille = new FileInfo(source).Length, CheminLocal = Path.Combine(dossier, "recu", "Renommé ✓.txt"),
                };
                string recu = Path.GetDirectoryName(t.CheminLocal)!;
                // An earlier download is removed first, so an old copy cannot make the comparison
                // pass.
                if (Directory.Exists(recu)) Directory.Delete(recu, true);
                // Each link goes through the client's LienDirectAsync before the download.
                await Telechargement.LancerAsync(t, u => client.LienDirectAsync(u), new HttpClient(), null, default);
                return File.ReadAllBytes(t.CheminLocal).SequenceEqual(File.ReadAllBytes(source));
            });
            Etape("partager le dossier, et voir le partage", async () =>
            {
                // Without the option the step throws, which Etape records as a failure with this
                // message.
                var courriel = Program.Option(Program.Arguments, "--courriel-partage")
                    ?? throw new Exception("donne une adresse connue de 1fichier avec --courriel-partage");
                await client.PartagerAsync(essai, [new Partage(courriel, false)]);
                var vu = (await client.ListerAsync(0)).SousDossiers.FirstOrDefault(d => d.Id == essai);
                // Addresses are compared ignoring case, and the share must be read-only as
                // requested.
                return vu is not null && vu.Partages.Any(p => string.Equals(p.Courriel, courriel, StringComparison.OrdinalIgnoreCase) && !p.Ecriture);
            });
            Etape("déplacer le fichier dans un sous-dossier", async () =>
            {
                long sous = await client.CreerDossierAsync(essai, "Sous-dossier");
                await client.DeplacerFichiersAsync([url], sous);
                // The file must appear in the subfolder and no longer in the test folder.
                return (await client.ListerAsync(sous)).Fichiers.Any(f => f.Url == url)
                    && !(await client.ListerAsync(essai)).Fichiers.Any(f => f.Url == url);
            });
        }
        finally
        {
            Etape("tout effacer", async () =>
            {
                // If the folder was never created, the step counts as a failure and nothing is
                // deleted.
                if (essai <= 0) return false;
                await client.EffacerDossierToutAsync(essai, id => client.ListerAsync(id));
                // Success means the folder no longer appears at the root.
                return !(await client.ListerAsync(0)).SousDossiers.Any(d => d.Id == essai);
            });
        }
        return fautes;
    }
}
