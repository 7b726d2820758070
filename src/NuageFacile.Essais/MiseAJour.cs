/*
 * Checks the update lookup and preparation against a local HTTP server. The server serves three
 * variants of version.json, and the package bytes for any other path. The test expects
 * ChercherAsync to return a record only for the correct manifest. It must return null when the
 * package sits on another host or the digest is cut short. PreparerAsync must refuse a wrong
 * digest without leaving a file in maj or next to the executable.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace NuageFacile.Essais;

// La mise à jour : ce que version.json propose ou non, et un paquet dont l'empreinte ne va pas.
internal static class EssaisMiseAJour
{
    public static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        yield return ("MiseAJourProposeeVerifiee", async () =>
        {
            // Binding to port 0 lets the system pick a free port, and stopping at once frees it so
            // HttpListener can take it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            string ici = $"http://127.0.0.1:{port}/";
            byte[] paquet = Encoding.UTF8.GetBytes("pas un vrai paquet");
            string sha = Convert.ToHexStringLower(SHA256.HashData(paquet));
            string Version(string adresse, string empreinte)
            {
                // Doubled braces are literal braces here, and the same entry fills both platforms
                // so the lookup finds it on either system.
                string p = $"{{\"version\":\"99.1.0\",\"adresse\":\"{adresse}\",\"taille\":{paquet.Length},\"sha256\":\"{empreinte}\"}}";
                return $"{{\"paquets\":{{\"windows\":{p},\"linux\":{p}}}}}";
            }
            var pages = new Dictionary<string, string>
            {
                ["/bonne.json"] = Version(ici + "paquet.zip", sha),
                ["/ailleurs.json"] = Version($"http://localhost:{port}/paquet.zip", sha),
                ["/empreinte.json"] = Version(ici + "paquet.zip", sha[..40]),
            };
            using var serveur = new HttpListener();
            serveur.Prefixes.Add(ici);
            serveur.Start();
            _ = Task.Run(async () =>
            {
                while (serveur.IsListening)
                {
                    var c = await serveur.GetContextAsync();
                    // Any path that is not a manifest, such as /paquet.zip, gets the package
                    // bytes.
                    var octets = pages.TryGetValue(c.Request.Url!.AbsolutePath, out var json) ? Encoding.UTF8.GetBytes(json) : paquet;
                    await c.Response.OutputStream.WriteAsync(octets);
                    c.Response.Close();
                }
            });

            var bonne = await new MiseAJour(ici + "bonne.json").ChercherAsync(CancellationToken.None);
            var ailleurs = await new MiseAJour(ici + "ailleurs.json").ChercherAsync(CancellationToken.None);
            var mauvaise = await new MiseAJour(ici + "empreinte.json").ChercherAsync(CancellationToken.None);
            string donnees = Path.Combine(Path.GetTempPath(), "nf-essais", "maj-" + Guid.NewGuid().ToString("N")[..6]);
            bool refuse = false;
            // Keeps the valid record but puts another 64-character digest in it, and only an
            // InvalidDataException counts as the expected refusal.
            try { await MiseAJour.PreparerAsync(bonne! with { Sha256 = new string('0', 64) }, donnees, new Progress<int>(), CancellationToken.None); }
            catch (InvalidDataException) { refuse = true; }
            serveur.Stop();
            // Enumerating a missing maj folder throws, so this also requires PreparerAsync to have
            // created it.
            return bonne is not null && bonne.Version == new Version(99, 1, 0) && bonne.Adresse.ToString() == ici + "paquet.zip"
                && bonne.Taille == paquet.Length && bonne.Sha256 == sha && ailleurs is null && mauvaise is null
                && refuse && !Directory.EnumerateFiles(Path.Combine(donnees, "maj")).Any()
                && !File.Exists(Environment.ProcessPath + ".nouveau");
        });
    }
}
