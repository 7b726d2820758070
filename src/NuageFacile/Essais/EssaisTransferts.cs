using System.Net.Http;
using System.Security.Cryptography;
using NuageFacile.Transferts;

namespace NuageFacile.Essais;

/// <summary>Règles des transferts.</summary>
internal static class EssaisTransferts
{
    private static string Temp(string nom)
    {
        // Six hex characters of a fresh Guid give repeated runs separate folders under the system
        // temp path; nothing here deletes them afterwards.
        var dossier = Path.Combine(Path.GetTempPath(), "nf-essais", nom + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dossier);
        return dossier;
    }

    /// <summary>Un fichier avec un contenu reconnaissable.</summary>
    private static byte[] Donnees(int taille)
    {
        var octets = new byte[taille];
        // The fixed seed 42 makes every call with the same size return the same bytes, so a
        // comparison against the served data is exact.
        new Random(42).NextBytes(octets);
        return octets;
    }

    /// <summary>
    /// A check that throws an exception other than the one it catches fails in the caller rather
    /// than returning false.
    /// </summary>
    public static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        yield return ("TelechargementComplet", async () =>
        {
            // 3 × 1024 × 1024 gives 3,145,728 bytes, served by FauxFichiers with no cut.
            var donnees = Donnees(3 * 1024 * 1024);
            var dossier = Temp("tel");

            var transfert = new Transfert
            {
                Sens = SensTransfert.Telechargement,
                Url = "https://1fichier.com/?abc",
                Nom = "film.mkv",
                Taille = donnees.Length,
                CheminLocal = Path.Combine(dossier, "film.mkv"),
            };

            // Counts calls to the token callback; a download with no interruption must ask for
            // exactly one token.
            var jetons = 0;
            await Telechargement.LancerAsync(transfert,
                _ => { jetons++; return Task.FromResult("https://a1.1fichier.com/jeton"); },
                new HttpClient(new FauxFichiers(donnees)), null, default, AttentesCourtes);

            var dans = File.ReadAllBytes(transfert.CheminLocal);
            // Passes only if the saved bytes match, Fait equals the full length, one token was
            // requested and no ".partiel" file is left beside the result.
            return dans.SequenceEqual(donnees)
                && transfert.Fait == donnees.Length
                && jetons == 1
                && !File.Exists(transfert.CheminLocal + ".partiel");
        });

        yield return ("Reprise", async () =>
        {
            var donnees = Donnees(3 * 1024 * 1024);
            var dossier = Temp("rep");

            // Le serveur coupe au premier mégaoctet. Chaque demande prend un nouveau jeton.
            var faux = new FauxFichiers(donnees) { CouperApres = 1024 * 1024 };

            var transfert = new Transfert
            {
                Sens = SensTransfert.Telechargement,
                Url = "u",
                Nom = "film.mkv",
                Taille = donnees.Length,
                CheminLocal = Path.Combine(dossier, "film.mkv"),
            };

            var jetons = 0;
            await Telechargement.LancerAsync(transfert,
                _ => { jetons++; return Task.FromResult("https://a1.1fichier.com/jeton" + jetons); },
                new HttpClient(faux), null, default, AttentesCourtes);

            // The first request has no Range and breaks after 1,048,576 bytes. The second must
            // resume at exactly that offset ("bytes=1048576-") with a second token. The hashes
            // then confirm that the two pieces join into the original 3 MiB.
            return faux.Ranges.Count == 2
                && faux.Ranges[1] == "bytes=1048576-"
                && jetons == 2
                && SHA256.HashData(File.ReadAllBytes(transfert.CheminLocal))
                    .SequenceEqual(SHA256.HashData(donnees));
        });

        yield return ("PasDEcrasement", async () =>
        {
            var donnees = Donnees(1000);
            var dossier = Temp("ecr");
            // un fichier du même nom est là
            File.WriteAllText(Path.Combine(dossier, "film.mkv"), "déjà là");

            var transfert = new Transfert
            {
                Sens = SensTransfert.Telechargement,
                Url = "u",
                Nom = "film.mkv",
                Taille = donnees.Length,
                CheminLocal = Path.Combine(dossier, "film.mkv"),
            };

            await Telechargement.LancerAsync(transfert,
                _ => Task.FromResult("https://x/j"),
                new HttpClient(new FauxFichiers(donnees)), null, default, AttentesCourtes);

            // When film.mkv already exists, the download must pick "film (2).mkv" and leave the
            // existing file's text untouched.
            return Path.GetFileName(transfert.CheminLocal) == "film (2).mkv"
                && File.ReadAllText(Path.Combine(dossier, "film.mkv")) == "déjà là";
        });

        // Un fichier plus petit que prévu ne doit pas passer pour complet.
        yield return ("TailleFausse", async () =>
        {
            var dossier = Temp("taille");
            var transfert = new Transfert
            {
                Sens = SensTransfert.Telechargement,
                Url = "u",
                Nom = "a.bin",
                Taille = 5000, // plus que servi
                CheminLocal = Path.Combine(dossier, "a.bin"),
            };

            try
            {
                // The server sends 1000 bytes against an announced Taille of 5000, so LancerAsync
                // is expected to throw IOException.
                await Telechargement.LancerAsync(transfert,
                    _ => Task.FromResult("https://x/j"),
                    new HttpClient(new FauxFichiers(Donnees(1000))), null, default, AttentesCourtes);
                // Reaching here means the short file was accepted as complete, so the check fails.
                return false;
            }
            catch (IOException)
            {
                // le fichier n'est pas là : l'utilisateur n'a pas un fichier amputé
                return !File.Exists(Path.Combine(dossier, "a.bin"));
            }
        });

        yield return ("FileRelue", async () =>
        {
            var chemin = Path.Combine(Temp("file"), "transferts.json");

            // La première instance ne lance rien : on ne laisse voir que la relecture.
            var file1 = new FileTransferts(chemin,
                (t, p, a) => Task.Delay(-1), // ne finit jamais
                demarrer: false);

            var transfert = new Transfert
            {
                Nom = "a",
                Etat = EtatTransfert.EnCours,
                Fait = 10,
            };

            // file1 was built with demarrer: false and never runs, so Enregistrer is called
            // directly to write the queue to chemin.
            file1.Ajouter(transfert);
            file1.Enregistrer();

            // Le redémarrage : ce qui était en cours est remis en attente.
            var file2 = new FileTransferts(chemin, (t, p, a) => Task.CompletedTask, demarrer: false);
            // file2 reads the same path; Single also requires that exactly one transfer was saved.
            var relu = file2.Tous.Single();

            // Task.FromResult only fits the synchronous result to the async lambda. The reload
            // must keep the Id and Fait at 10 while turning EnCours into EnAttente.
            return await Task.FromResult(relu.Id == transfert.Id
                && relu.Etat == EtatTransfert.EnAttente
                && relu.Fait == 10);
        });

        yield return ("FileDeuxALaFois", async () =>
        {
            var dossier = Temp("file2");
            var enMemeTemps = 0;
            var max = 0;

            var file = new FileTransferts(Path.Combine(dossier, "t.json"),
                async (t, p, a) =>
                {
                    // Each runner raises the shared counter on entry and lowers it after its 150
                    // ms delay; max records the highest value seen.
                    var n = Interlocked.Increment(ref enMemeTemps);
                    lock (dossier) max = Math.Max(max, n);
                    await Task.Delay(150, a);
                    Interlocked.Decrement(ref enMemeTemps);
                },
                demarrer: true);

            // Five transfers are queued at once so the queue's concurrency limit is reached.
            for (var i = 0; i < 5; i++) file.Ajouter(new Transfert { Nom = "t" + i });

            // Polls at most 100 × 50 ms, about five seconds, for every transfer to reach Fini.
            for (var i = 0; i < 100 && file.Tous.Any(t => t.Etat != EtatTransfert.Fini); i++)
                await Task.Delay(50);

            // max == 2 means that two transfers ran together and never more than two.
            return max == 2 && file.Tous.All(t => t.Etat == EtatTransfert.Fini);
        });

        yield return ("PauseReprise", async () =>
        {
            var dossier = Temp("pause");
            var lancements = 0;

            var file = new FileTransferts(Path.Combine(dossier, "t.json"),
                async (t, p, a) =>
                {
                    // The first run lasts 5000 ms, so the pause lands while it is still running
                    // and ends it through the token a. The run after the resume lasts 10 ms.
                    lancements++;
                    await Task.Delay(lancements == 1 ? 5000 : 10, a);
                },
                demarrer: true);

            var transfert = new Transfert { Nom = "a" };
            file.Ajouter(transfert);

            // Waits up to 40 × 25 ms, one second, for the runner to start before pausing.
            for (var i = 0; i < 40 && transfert.Etat != EtatTransfert.EnCours; i++) await Task.Delay(25);
            file.Pause(transfert.Id);
            for (var i = 0; i < 40 && transfert.Etat != EtatTransfert.EnPause; i++) await Task.Delay(25);

            var enPause = transfert.Etat == EtatTransfert.EnPause;
            file.Reprendre(transfert.Id);
            for (var i = 0; i < 80 && transfert.Etat != EtatTransfert.Fini; i++) await Task.Delay(25);

            // lancements == 2 shows that Reprendre started the runner again after the pause.
            return enPause && transfert.Etat == EtatTransfert.Fini && lancements == 2;
        });
    }

    /// <summary>Dix millisecondes entre deux tentatives, pour les essais.</summary>
    private static readonly TimeSpan[] AttentesCourtes =
        { TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10) };
}
