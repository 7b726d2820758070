/*
 * Builds a throwaway encrypted backup in a temporary folder and checks that SauvegardeChiffree can
 * list and restore from it. A symlinked rclone and a generated rclone.conf describe a crypt remote
 * over a local "coffre" directory. A tar archive is uploaded through that remote, then listed and
 * restored. A second, corrupt archive checks that a failed restore raises IOException and leaves
 * its decrypted ".partiel" file behind.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Text;
using NuageFacile.Sauvegarde;

namespace NuageFacile.Essais;

// La sauvegarde chiffrée : rclone (crypt sur un dossier local) liste une archive et la rend, ouverte par tar.
internal static class EssaisSauvegarde
{
    // rclone avec cette carte ; rend sa sortie, ou lève son erreur.
    static string Rclone(string dossier, params string[] args)
    {
        var demarrage = new ProcessStartInfo(Path.Combine(dossier, "rclone.exe")) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The caller's arguments come first and "--config" is appended, so every call uses this
        // folder's rclone.conf.
        foreach (var a in args.Concat(["--config", Path.Combine(dossier, "rclone.conf")])) demarrage.ArgumentList.Add(a);
        using var p = Process.Start(demarrage)!;
        var sortie = p.StandardOutput.ReadToEnd();
        var erreur = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit throws with stderr as the message; success returns stdout without
        // surrounding whitespace.
        return p.ExitCode == 0 ? sortie.Trim() : throw new Exception("rclone : " + erreur);
    }

    public static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        yield return ("SauvegardeListerRecuperer", async () =>
        {
            string racine = Path.Combine(Path.GetTempPath(), "nf-essais", "sauvegarde-" + Guid.NewGuid().ToString("N")[..6]);
            string dossier = Path.Combine(racine, ".sauvegarde-1fichier"), coffre = Path.Combine(racine, "coffre");
            string petit = Path.Combine(racine, "Mes programmes"), tar = Path.Combine(racine, "Mes programmes.tar");
            Directory.CreateDirectory(dossier);
            Directory.CreateDirectory(coffre);
            Directory.CreateDirectory(petit);
            // PATH is split on ':', Unix style, and First throws if no directory holds an "rclone"
            // file.
            var rclone = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d => Path.Combine(d, "rclone")).First(File.Exists);
            // The helper launches "rclone.exe" inside dossier, so the link supplies that name on
            // any system.
            File.CreateSymbolicLink(Path.Combine(dossier, "rclone.exe"), rclone);
            File.WriteAllText(Path.Combine(dossier, "rclone.conf"), "");
            // An empty config exists first so the "obscure" call has a file to point at; its
            // output is the obscured password written into the crypt section.
            var motDePasse = Rclone(dossier, "obscure", "mot de passe d'essai");
            File.WriteAllText(Path.Combine(dossier, "rclone.conf"), $"[chiffre]\ntype = crypt\nremote = {coffre}\npassword = {motDePasse}\n");
            byte[] octets = Encoding.UTF8.GetBytes("réglages du programme " + Guid.NewGuid());
            File.WriteAllBytes(Path.Combine(petit, "reglages.ini"), octets);
            TarFile.CreateFromDirectory(petit, tar, includeBaseDirectory: true);
            Rclone(dossier, "copyto", tar, "chiffre:programmes/Mes programmes.tar");

            var sauvegarde = new SauvegardeChiffree(dossier);
            var liste = await sauvegarde.ListerAsync("programmes");
            string local = Path.Combine(racine, "recupere");
            await sauvegarde.RecupererAsync("programmes/Mes programmes.tar", local, null);
            string recu = Path.Combine(local, "Mes programmes", "reglages.ini");
            // Crypt encrypts names, so any path under coffre containing "programmes" would mean a
            // name was stored in clear.
            bool enClair = Directory.EnumerateFileSystemEntries(coffre, "*", SearchOption.AllDirectories)
                .Any(f => Path.GetRelativePath(coffre, f).Contains("programmes"));
            // Une archive que tar ne sait pas ouvrir : l'échec remonte, et ce qui a été déchiffré reste.
            string abime = Path.Combine(racine, "abime");
            File.WriteAllText(abime + ".tar", "pas une archive");
            Rclone(dossier, "copyto", abime + ".tar", "chiffre:abime.tar");
            bool refuse = false;
            try { await sauvegarde.RecupererAsync("abime.tar", abime, null); }
            catch (IOException) { refuse = File.Exists(Path.Combine(abime, "abime.tar.partiel")); }
            // A single non-folder entry whose size matches the local tar must be listed, and the
            // restored bytes must match. No ".partiel" may remain after the good restore.
            return sauvegarde.Disponible && liste.Count == 1 && liste[0].Nom == "Mes programmes.tar"
                && liste[0].Taille == new FileInfo(tar).Length && !liste[0].EstDossier
                && File.Exists(recu) && File.ReadAllBytes(recu).SequenceEqual(octets)
                && !Directory.EnumerateFiles(local, "*.partiel").Any() && !enClair && refuse;
        });
    }
}
