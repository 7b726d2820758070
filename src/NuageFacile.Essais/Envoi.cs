/*
 * Checks the upload path against in-memory HTTP handlers. FauxEnvoi stands in for the upload host:
 * on /upload.cgi it records the URL, headers and raw bytes, then answers 302 with an xid in
 * Location. On any other path it records the JSON header and returns a list of links. The first
 * test asserts the whole chain Envoi.LancerAsync walks: an upload server and id obtained from the
 * API through FauxServeur, the multipart post there, then the link read back. The second test
 * expects ErreurFichier when the API supplies an unexpected upload host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NuageFacile.Api;
using NuageFacile.Transferts;

namespace NuageFacile.Essais;

// L'envoi : le corps multipart d'abord (nom non-ASCII, dossier de destination, longueur annoncée),
// puis le refus d'un serveur d'envoi invalide.
internal static class EssaisEnvoi
{
    // Capture les octets du corps multipart tels qu'ils partent.
    sealed class FauxEnvoi : HttpMessageHandler
    {
        /// <summary>
        /// These fields are filled only by the /upload.cgi request, while EnteteJson is filled by
        /// any other request; each later request overwrites the earlier values.
        /// </summary>
        public byte[] Corps;
        public string Auth, UrlEnvoi, EnteteJson, TypeContenu;
        public long? Longueur; public bool Chunked;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken a)
        {
            if (r.RequestUri.AbsolutePath == "/upload.cgi")
            {
                UrlEnvoi = r.RequestUri.ToString();
                // ContentLength stays null when the length is not known in advance; the test
                // compares it with the byte count to make sure a real length was announced.
                Longueur = r.Content.Headers.ContentLength;
                TypeContenu = r.Content.Headers.ContentType?.ToString();
                // TransferEncodingChunked is a bool?, so == true treats an absent header as not
                // chunked.
                Chunked = r.Headers.TransferEncodingChunked == true;
                Auth = r.Headers.Authorization?.ToString();
                Corps = await r.Content.ReadAsByteArrayAsync(a);
                // The xid in the relative Location matches the upload id ABCDEFGHIJ returned by
                // the API step of the test.
                return new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("/end.pl?xid=ABCDEFGHIJ", UriKind.Relative) } };
            }
            // Only the first value of the custom JSON header is kept; the test expects "1".
            EnteteJson = r.Headers.TryGetValues("JSON", out IEnumerable<string> v) ? v.First() : null;
            // The size is sent as a string here, and only the download link of the first entry is
            // checked.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"incoming\":0,\"links\":[{\"download\":\"https://1fichier.com/?zzz99\",\"filename\":\"x\",\"size\":\"5\"}]}") };
        }
    }

    public static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        yield return ("EnvoiMultipart", async () =>
        {
            // A random six-character suffix gives each run its own directory under the temp path.
            string dossier = Path.Combine(Path.GetTempPath(), "nf-essais", "envoi-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dossier);
            // The accent, the straight apostrophe and the check mark test that the filename goes
            // into the multipart header as raw UTF-8.
            string fichier = Path.Combine(dossier, "Série d'été ✓.txt");   // nom non-ASCII
            File.WriteAllText(fichier, "bonjour");
            FauxServeur etapes = new FauxServeur().Ajouter(HttpStatusCode.OK, "{\"url\":\"up2.1fichier.com\",\"id\":\"ABCDEFGHIJ\"}");
            ClientFichier client = new ClientFichier("cle-essai", etapes);
            FauxEnvoi faux = new FauxEnvoi();
            Transfert t = new Transfert { Sens = SensTransfert.Envoi, Nom = "Série d'été ✓.txt", CheminLocal = fichier, DossierDistant = 123 };
            long dernier = 0;
            string partage = await Envoi.LancerAsync(t, client, Envoi.NouveauClient(faux), new Progress<long>(n => dernier = n));

            // Decoding as UTF-8 lets the non-ASCII filename be searched for directly in the
            // captured body.
            string corps = Encoding.UTF8.GetString(faux.Corps);
            // Throwing instead of returning false lets the runner in EssaisHorsLigne print the
            // measured length, chunking and content type after the FAUTE line.
            if (faux.Longueur != faux.Corps.Length || faux.Chunked || faux.TypeContenu.Contains('"'))
                throw new Exception($"longueur annoncée {faux.Longueur?.ToString() ?? "aucune"}, corps {faux.Corps.Length}, chunked {faux.Chunked}, type {faux.TypeContenu}");
            // t.Fait == 7 because "bonjour" is seven bytes in UTF-8; the folder part is accepted
            // with a quoted or unquoted name, and "\r\n123\r\n" is its value between the part
            // headers and the boundary.
            return partage == "https://1fichier.com/?zzz99"
                && t.Url == partage                                                   // le lien est reporté sur le transfert
                && faux.UrlEnvoi == "https://up2.1fichier.com/upload.cgi?id=ABCDEFGHIJ"
                && faux.Auth == "Bearer cle-essai" && faux.EnteteJson == "1"
                && (corps.Contains("name=did") || corps.Contains("name=\"did\""))     // le dossier de destination part bien
                && corps.Contains("\r\n123\r\n") && corps.Contains("filename=\"Série d'été ✓.txt\"")
                && corps.Contains("bonjour") && t.Fait == 7
                && faux.Longueur == faux.Corps.Length && !faux.Chunked && !faux.TypeContenu.Contains('"');
        });

        yield return ("EnvoiServeurInvalide", async () =>
        {
            // The upload address names a host outside the expected domain and ends with a query
            // marker, so it must be rejected before anything is sent.
            FauxServeur faux = new FauxServeur()
                .Ajouter(HttpStatusCode.OK, "{\"url\":\"evil.example/x?\",\"id\":\"A\"}");
            ClientFichier client = new ClientFichier("k", faux);
            string fichier = Path.GetTempFileName();
            try
            {
                // Progress is null here, so the call has to get through without a progress
                // reporter.
                await Envoi.LancerAsync(new Transfert { CheminLocal = fichier, Nom = "a" }, client, Envoi.NouveauClient(new FauxEnvoi()), null);
                return false;
            }
            catch (ErreurFichier) { return true; }
        });
    }
}
