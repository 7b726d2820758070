/*
 * Runs the offline test suite. Lancer walks the named tests from Liste, runs each one
 * synchronously, writes one OK or FAUTE line per test into the given StringBuilder and returns how
 * many failed. Each test pairs a name with a function returning Task<bool>. It usually queues
 * status codes and bodies in a FauxServeur, drives ClientFichier, then checks the result and the
 * recorded requests (path and body). Liste yields its own client tests first, then the lists of
 * the other Essais classes in a fixed order, which is the order of the report lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NuageFacile.Api;
using NuageFacile.Transferts;

namespace NuageFacile.Essais;

// Essais sans réseau : un « OK » par essai réussi, Lancer rend le nombre de fautes.

internal static class EssaisHorsLigne
{
    /// <summary>
    /// One shared sub-folder and two items, the second with pass 1, so the listing test can check
    /// both the share link and the password flag.
    /// </summary>
    const string ExempleDossier = "{\"folder_id\":0,\"name\":\"\",\"files\":2,\"sub_folders\":[\n  {\"id\":22188553,\"name\":\"Série tv\",\"create_date\":\"2026-09-04 11:18:28\",\"pass\":0,\"shared\":\"https://1fichier.com/dir/tjf6UVYR\"}],\n \"items\":[\n  {\"url\":\"https://1fichier.com/?abc12\",\"filename\":\"Série tv.mkv\",\"size\":367856162,\"date\":\"2026-10-24 14:37:50\",\"content-type\":\"video/x-matroska\",\"checksum\":\"f1\",\"pass\":0},\n  {\"url\":\"https://1fichier.com/?def34\",\"filename\":\"note.txt\",\"size\":12,\"date\":\"2026-10-24 14:37:50\",\"content-type\":\"text/plain\",\"checksum\":\"f2\",\"pass\":1}]}";

    public static int Lancer(StringBuilder r)
    {
        int fautes = 0;
        // A local function, so it can update the fautes counter and write to r directly.
        void Essai(string nom, Func<Task<bool>> f)
        {
            string suffixe = "";
            bool ok;
            // GetAwaiter().GetResult() blocks until the test finishes and rethrows its exception
            // unwrapped, so the report shows the real exception type rather than
            // AggregateException.
            try { ok = f().GetAwaiter().GetResult(); }
            catch (Exception e) { ok = false; suffixe = " : " + e.GetType().Name + " " + e.Message; }
            // A test that returns false fails without a suffix; one that throws fails with its
            // exception type and message.
            if (!ok) fautes++;
            // "OK   " is padded to the width of "FAUTE" so the test names line up.
            r.AppendLine((ok ? "OK   " : "FAUTE") + " " + nom + suffixe);
        }

        foreach ((string nom, Func<Task<bool>> f) in Liste())
            Essai(nom, f);
        return fautes;
    }

    static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        // Cadence : minimum entre deux envois (pas d'appels en rafale).
        yield return ("Cadence", async () =>
        {
            // No response is queued; the test only counts the six requests and measures the time
            // they take.
            FauxServeur faux = new FauxServeur();
            ClientFichier c = new ClientFichier("cle", faux);
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < 6; i++)
                await c.AppelerAsync("user/info.cgi", new { });
            // Six calls leave five gaps, so a minimum spacing of 0.4 s between calls reaches
            // exactly 2.0 s; faster calls fail the test.
            return sw.Elapsed.TotalSeconds >= 2.0 && faux.Demandes.Count == 6;
        });

        // 429 puis OK : attente (0,05 s en test) + message. Deux essais.
        yield return ("Reessai429", async () =>
        {
            // A single 50 ms wait keeps the retry after the 429 quick during the test.
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.TooManyRequests, "{}").Ajouter(HttpStatusCode.OK, "{\"status\":\"OK\",\"x\":1}");
            ClientFichier c = new ClientFichier("cle", faux) { AttentesRalentir = new[] { TimeSpan.FromMilliseconds(50) } };
            string message = null;
            // Etat reports status messages; the last one received must mention slowing down
            // ("ralentir").
            c.Etat += (m) => message = m;
            JsonElement re = await c.AppelerAsync("folder/ls.cgi", new { folder_id = 0 });
            return re.GetProperty("x").GetInt32() == 1 && message != null && message.Contains("ralentir") && faux.Demandes.Count == 2;
        });

        // 401 : pas de nouvel essai, exception.
        yield return ("PasDeReessai401", async () =>
        {
            // The second, OK response is queued so that a retry would succeed; Demandes.Count == 1
            // proves that none was attempted.
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.Unauthorized, "{}").Ajouter(HttpStatusCode.OK, "{}");
            ClientFichier c = new ClientFichier("cle", faux);
            try
            {
                await c.AppelerAsync("folder/ls.cgi", new { });
                return false;
            }
            catch (ErreurFichier e) { return e.Code == 401 && faux.Demandes.Count == 1; }
        });

        // Listing de la racine avec partages, et d'un dossier avec fichiers à mot de passe.
        yield return ("ListerRacine", async () =>
        {
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.OK, ExempleDossier);
            ClientFichier c = new ClientFichier("cle", faux);
            ContenuDossier d = await c.ListerAsync(0);
            FichierFichier mkv = d.Fichiers.FirstOrDefault(x => x.Nom == "Série tv.mkv");
            // The listing request itself must ask for files ("files":1 in its body), and the
            // second item is password-protected because of its pass 1.
            return d.SousDossiers.Count == 1 && d.SousDossiers[0].LienPartage == "https://1fichier.com/dir/tjf6UVYR"
                && d.SousDossiers[0].Nom == "Série tv"
                && d.Fichiers.Count == 2 && mkv != null && mkv.Taille == 367856162 && d.Fichiers[1].MotDePasse
                && faux.Demandes[0].Item2.Contains("\"files\":1");
        });

        // status KO -> exception avec le message du serveur.
        yield return ("StatusKO", async () =>
        {
            // The HTTP status is 200, so the error has to come from "status":"KO" in the body, and
            // its message must carry the server text.
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.OK, "{\"status\":\"KO\",\"message\":\"x\"}");
            ClientFichier c = new ClientFichier("cle", faux);
            try
            {
                await c.AppelerAsync("folder/mkdir.cgi", new { name = "a" });
                return false;
            }
            catch (ErreurFichier e) { return e.Message.Contains("x"); }
        });

        // Effacement et renommage : le corps JSON part bien à l'endroit.
        yield return ("EffacerCorps", async () =>
        {
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.OK, "{\"status\":\"OK\",\"removed\":1}");
            ClientFichier c = new ClientFichier("cle", faux);
            await c.EffacerFichiersAsync(new List<string> { "https://1fichier.com/?abc" });
            // This is an exact string comparison, so property order and the absence of whitespace
            // in the serialized body both count.
            return faux.Demandes[0].Item2 == "{\"files\":[{\"url\":\"https://1fichier.com/?abc\"}]}"
                && faux.Demandes[0].Item1.EndsWith("file/rm.cgi");
        });
        yield return ("RenommerAccents", async () =>
        {
            FauxServeur faux = new FauxServeur();
            ClientFichier c = new ClientFichier("cle", faux);
            await c.RenommerFichierAsync("https://1fichier.com/?abc", "Série d'été ✓.mkv");
            JsonElement corps = JsonDocument.Parse(faux.Demandes[0].Item2).RootElement;
            return corps.GetProperty("urls")[0].GetProperty("filename").GetString() == "Série d'été ✓.mkv";
        });

        // Création de dossier : guillemets et apostrophe droite remplacés par leurs formes typographiques.
        yield return ("NomDossierApostrophe", async () =>
        {
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.OK, "{\"status\":\"OK\",\"folder_id\":9}");
            ClientFichier c = new ClientFichier("cle", faux);
            await c.CreerDossierAsync(1L, "L'été \"chaud\" a/b <x>");
            JsonElement corps = JsonDocument.Parse(faux.Demandes[0].Item2).RootElement;
            // Traced: ' becomes ’, both " become ”, / becomes - and < > become ( ), while the
            // accented é stays unchanged.
            return corps.GetProperty("name").GetString() == "L’été ”chaud” a-b (x)";
        });

        // Compte gratuit (offer 0) : ni lien direct ni appel, le message dit pourquoi.
        yield return ("CompteGratuit", async () =>
        {
            // The account has offer 0; InfoAsync reads it, and PeutTelecharger must then be false.
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.OK, "{\"status\":\"OK\",\"offer\":0,\"hot_storage\":0,\"cold_storage\":5}");
            ClientFichier c = new ClientFichier("cle", faux);
            await c.InfoAsync();
            try
            {
                await c.LienDirectAsync("https://1fichier.com/?abc");
                return false;
            }
            catch (ErreurFichier e) { return !c.PeutTelecharger && e.Message == ClientFichier.MessageGratuit && faux.Demandes.Count == 1; }
        });

        // Les tailles : sur 1024 pour les fichiers, sur 1000 pour le stockage du compte, virgule française.
        yield return ("Tailles", () => Task.FromResult(
            Apparence.Taille(12) == "12 o" && Apparence.Taille(1536) == "1,5 Ko" && Apparence.Taille(367856162) == "350,8 Mo"
            && Apparence.TailleDecimale(1_730_000_000_000) == "1,7 To" && Apparence.TailleDecimale(4_000_000_000_000) == "4 To"));

        // The other suites follow in this fixed order, so their results come after the client
        // tests in the report.
        foreach ((string, Func<Task<bool>>) essai in EssaisCle.Liste())
            yield return essai;
        foreach ((string, Func<Task<bool>>) essai in EssaisTransferts.Liste())
            yield return essai;
        foreach ((string, Func<Task<bool>>) essai in EssaisEnvoi.Liste())
            yield return essai;
        foreach ((string, Func<Task<bool>>) essai in EssaisPartage.Liste())
            yield return essai;
        foreach ((string, Func<Task<bool>>) essai in EssaisSauvegarde.Liste())
            yield return essai;
        foreach ((string, Func<Task<bool>>) essai in EssaisMiseAJour.Liste())
            yield return essai;
    }
}
