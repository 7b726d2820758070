using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NuageFacile.Api;
using NuageFacile.Cache;

namespace NuageFacile.Essais;

// La clé (stockage et import), puis le cache des dossiers : délai de 30 s et relecture depuis le disque.
internal static class EssaisCle
{
    /// <summary>
    /// A folder 5 listing with one file, "a.mkv". The cache tests look for that name to confirm the
    /// listing went through.
    /// </summary>
    const string Dossier5 = "{\"folder_id\":5,\"name\":\"Cinq\",\"sub_folders\":[],\"items\":[{\"url\":\"https://1fichier.com/?aaaaa\",\"filename\":\"a.mkv\",\"size\":10,\"date\":\"2026-10-24 14:37:50\"}]}";

    /// <summary>
    /// Each call gets a new directory under the temp folder, named with a 6-character piece of a
    /// GUID. Tests and repeated runs therefore never share a cle.bin or cache.json.
    /// </summary>
    static string Temp(string nom)
    {
        string d = Path.Combine(Path.GetTempPath(), "nf-essais", nom + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(d);
        return d;
    }

    public static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        // Aller-retour de la clé : relue telle quelle, jamais en clair dans cle.bin, effacée par Oublier.
        yield return ("CleAllerRetour", () =>
        {
            string rep = Temp("cle");
            Cle.Garder("CleSecreteEssai1234567890", rep);
            string relu = Cle.Charger(rep);
            byte[] brut = File.ReadAllBytes(Path.Combine(rep, "cle.bin"));
            // The key is searched as both UTF-8 and UTF-16 bytes, so a plaintext copy in either
            // encoding fails the test.
            bool serieEnClair = Encoding.UTF8.GetString(brut).Contains("CleSecreteEssai1234567890")
                || Encoding.Unicode.GetString(brut).Contains("CleSecreteEssai1234567890");
            // hors de Windows, cle.bin n'est lisible que par son utilisateur
            bool prive = OperatingSystem.IsWindows() || (File.GetUnixFileMode(Path.Combine(rep, "cle.bin")) & (UnixFileMode.GroupRead | UnixFileMode.OtherRead)) == 0;
            Cle.Oublier(rep);
            // After Oublier, Charger must return null rather than the old key.
            return Task.FromResult(relu == "CleSecreteEssai1234567890" && !serieEnClair && prive && Cle.Charger(rep) == null);
        });

        // La clé de rclone.conf (section du premier bloc), et rien si le fichier manque.
        yield return ("CleRclone", () =>
        {
            string rep = Temp("rclone");
            string fichier = Path.Combine(rep, "rclone.conf");
            // The crypt section also has an api_key. Only the value from the first block may be
            // returned.
            File.WriteAllText(fichier, "[1fichier]\ntype = fichier\napi_key = AbCdEf123\n\n[chiffre]\ntype = crypt\nremote = 1fichier:Sauvegarde-PC\napi_key = PASCELLE\n");
            return Task.FromResult(Cle.LireDepuisRclone(fichier) == "AbCdEf123"
                && Cle.LireDepuisRclone(Path.Combine(rep, "absent.conf")) == null);
        });

        // forcer:true ne relit pas le listing avant 30 s, puis le relit (Demandes.Count == 2).
        yield return ("Cache30s", async () =>
        {
            // Three responses are queued, but the test expects only two to be used. A third
            // request would still get a valid reply and show up only in Demandes.Count.
            FauxServeur faux = new FauxServeur()
                .Ajouter(HttpStatusCode.OK, Dossier5)
                .Ajouter(HttpStatusCode.OK, Dossier5)
                .Ajouter(HttpStatusCode.OK, Dossier5);
            ClientFichier client = new ClientFichier("cle", faux);
            // The lambda captures the local variable, so moving `maintenant` forward ages the
            // cache without any real waiting.
            DateTime maintenant = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            CacheDossiers cache = new CacheDossiers(client, Path.Combine(Temp("cache"), "cache.json"), () => maintenant);

            ContenuDossier a = await cache.ObtenirAsync(5, true);
            maintenant = maintenant.AddSeconds(1);
            ContenuDossier deuxieme = await cache.ObtenirAsync(5, true);
            // One second into the 30 s window leaves 30 - 1 = 29 seconds.
            bool un = faux.Demandes.Count == 1 && cache.SecondesAvantRelecture(5) == 29;
            // This brings the total to 32 s after the first read, past the 30 s window, so
            // forcer:true reads again.
            maintenant = maintenant.AddSeconds(31);
            await cache.ObtenirAsync(5, true);
            return un && faux.Demandes.Count == 2 && a.Fichiers.Count == 1 && deuxieme.Fichiers[0].Nom == "a.mkv";
        });

        // forcer:false se contente du cache, même vieux de deux minutes, et l'invalidation
        // contraint la relecture au suivant.
        yield return ("CachePasForce", async () =>
        {
            FauxServeur faux = new FauxServeur()
                .Ajouter(HttpStatusCode.OK, Dossier5)
                .Ajouter(HttpStatusCode.OK, Dossier5);
            ClientFichier client = new ClientFichier("cle", faux);
            DateTime maintenant = DateTime.UtcNow;
            CacheDossiers cache = new CacheDossiers(client, Path.Combine(Temp("cache"), "cache.json"), () => maintenant);
            await cache.ObtenirAsync(5, false);
            maintenant = maintenant.AddMinutes(2);
            await cache.ObtenirAsync(5, false);
            bool un = faux.Demandes.Count == 1;
            cache.Invalider(5);
            await cache.ObtenirAsync(5, false);
            return un && faux.Demandes.Count == 2;
        });

        // Le disque : une session écrit le fichier, la suivante pré-charge le cache sans aucune requête.
        yield return ("CacheDisque", async () =>
        {
            string fichier = Path.Combine(Temp("cache"), "cache.json");
            // The two instances share only cache.json. The first writes it and the second must
            // read it at construction.
            await new CacheDossiers(
                new ClientFichier("cle", new FauxServeur().Ajouter(HttpStatusCode.OK, Dossier5)),
                fichier).ObtenirAsync(5, false);
            FauxServeur faux = new FauxServeur();
            // No response is queued here, so any request would appear in Demandes.
            CacheDossiers lecture = new CacheDossiers(new ClientFichier("cle", faux), fichier);
            ContenuDossier connu = lecture.Connu(5);
            return connu is not null && connu.Fichiers[0].Nom == "a.mkv" && connu.Nom == "Cinq" && faux.Demandes.Count == 0;
        });

        // Le premier qui demande renonce : celui qui attend la même lecture la reçoit quand même.
        yield return ("CacheAnnulationPartagee", async () =>
        {
            CacheDossiers cache = new CacheDossiers(new ClientFichier("cle", new FauxServeur().Ajouter(HttpStatusCode.OK, Dossier5)),
                Path.Combine(Temp("cache"), "cache.json"));
            // The token is already cancelled and this task is not awaited. The second call, made
            // without a token, must still get the listing from the one queued response.
            Task<ContenuDossier> premier = cache.ObtenirAsync(5, true, new System.Threading.CancellationToken(true));
            ContenuDossier second = await cache.ObtenirAsync(5, true);
            return premier.IsCanceled && second.Fichiers[0].Nom == "a.mkv";
        });
    }
}
