using System.Security.Cryptography;
using System.Text;
using NuageFacile.Sauvegarde;

namespace NuageFacile;

// Où le programme range ses affaires, et la clé API 1fichier, jamais écrite en clair.
internal static class Cle
{
    // --autre-pc DIR : DIR tient lieu du profil de l'utilisateur (essais, démonstration).
    public static string? AutrePC => Program.Option(Program.Arguments, "--autre-pc");

    public static string DossierDonnees => Path.Combine(
        AutrePC ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NuageFacile");

    // La configuration rclone de la sauvegarde, qui connaît déjà la clé.
    public static string RcloneSauvegarde => Path.Combine(SauvegardeChiffree.DossierParDefaut, "rclone.conf");

    /// <summary>
    /// The key file sits in the given folder, or in DossierDonnees when none is given.
    /// </summary>
    static string Fichier(string? dossier) => Path.Combine(dossier ?? DossierDonnees, "cle.bin");

    public static void Garder(string cle, string? dossier = null)
    {
        Directory.CreateDirectory(dossier ?? DossierDonnees);
        // Refait à neuf : hors de Windows, lisible et modifiable par l'utilisateur seul.
        Oublier(dossier);
        // CreateNew throws if the file exists, which is why it is deleted just above. The Unix
        // mode only applies when the file is created.
        using var flux = new FileStream(Fichier(dossier), new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite });
        flux.Write(Chiffrer(Encoding.UTF8.GetBytes(cle)));
    }

    // La clé gardée, ou null s'il n'y en a pas (ou plus lisible).
    public static string? Charger(string? dossier = null)
    {
        try
        {
            var f = Fichier(dossier);
            return File.Exists(f) ? Encoding.UTF8.GetString(Dechiffrer(File.ReadAllBytes(f))) : null;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentOutOfRangeException) { return null; }
    }

    public static void Oublier(string? dossier = null)
    {
        try { File.Delete(Fichier(dossier)); } catch (IOException) { }
    }

    // L'api_key de la première section d'un rclone.conf ; null sans fichier ou sans clé.
    public static string? LireDepuisRclone(string fichier)
    {
        if (!File.Exists(fichier)) return null;
        bool section = false;
        foreach (var brute in File.ReadAllLines(fichier))
        {
            var ligne = brute.Trim();
            if (ligne.StartsWith('['))
            {
                // Only the first section is read, and a second header stops the search. Lines
                // before any header are ignored.
                if (section) return null;
                section = true;
                continue;
            }
            var egal = ligne.IndexOf('=');
            if (section && egal > 0 && ligne[..egal].Trim() == "api_key")
                return ligne[(egal + 1)..].Trim() is { Length: > 0 } cle ? cle : null;
        }
        return null;
    }

    // Windows : DPAPI, pour l'utilisateur. Ailleurs : AES, sous une clé tirée de ce PC et de l'utilisateur,
    // dans un fichier que lui seul peut lire.
    static byte[] Chiffrer(byte[] clair)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(clair, null, DataProtectionScope.CurrentUser);
        using var aes = Aes.Create();
        aes.Key = ClePoste();
        // Layout is a 16-byte IV followed by the ciphertext; Dechiffrer splits it at 16.
        return [.. aes.IV, .. aes.EncryptCbc(clair, aes.IV)];
    }

    static byte[] Dechiffrer(byte[] chiffre)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(chiffre, null, DataProtectionScope.CurrentUser);
        using var aes = Aes.Create();
        aes.Key = ClePoste();
        return aes.DecryptCbc(chiffre.AsSpan(16), chiffre.AsSpan(0, 16));
    }

    static byte[] ClePoste()
    {
        // Changing the machine name, the user name or machine-id makes the stored key unreadable,
        // and Charger then returns null.
        var machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        return SHA256.HashData(Encoding.UTF8.GetBytes($"NuageFacile|{Environment.MachineName}|{Environment.UserName}|{machine}"));
    }
}
