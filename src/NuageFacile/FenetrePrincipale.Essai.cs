using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using NuageFacile.Api;
using NuageFacile.Sauvegarde;
using NuageFacile.Transferts;

namespace NuageFacile;

/// <summary>
/// Fenêtre principale.
/// </summary>
internal sealed partial class FenetrePrincipale : Window
{
	#region Essai de chaîne complète

	/// Vérification de bout en bout : efface d'abord à la racine les restes d'anciens essais,
	/// crée un dossier d'essai daté (« Essai boutons 2026-05-14 10-06-34 »), y envoie un
	/// fichier, le renomme, y crée un sous-dossier, copie le lien, le télécharge et compare,
	/// le déplace, efface — et, quoi qu'il arrive, efface le dossier d'essai.
	/// Chaque étape est notée ✓ ou ✗ ; à la fin, le compte des fautes est dit.
	private async Task<string> EssaiAuto(string dossierLocal)
	{
		StringBuilder r = new();
		int fautes = 0;
		// Records one ✓ or ✗ line per step and counts each ✗. Caught errors and cleanup failures
		// count too, so the final total covers the whole run.
		void etape(bool bon, string quoi) { if (!bon) fautes++; r.AppendLine($"{(bon ? "✓" : "✗")} {quoi}"); }
		// Zero means no test folder exists yet. The finally block deletes only a positive id, so
		// the root is never deleted.
		long dossier = 0;
		try
		{
			try
			{
				ContenuDossier racine = await LireAJour(0);
				// restes d'essais plantés, sous l'un ou l'autre nom
				foreach (var vieux in racine.SousDossiers.Where(d => d.Nom.StartsWith("Essai boutons ") ||
					d.Nom.StartsWith("Essai Nuage Facile ")))
				{
					// Uses the root listing read before the new folder is created, so only folders
					// from earlier runs are deleted here.
					await client.EffacerDossierToutAsync(vieux.Id, LireAJour);
					etape(true, $"reste d'un ancien essai effacé : « {vieux.Nom} »");
				}
				// The timestamp gives each run its own name, to the second, e.g. "Essai boutons
				// 2026-05-14 10-06-34".
				dossier = await NouveauDossier($"Essai boutons {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
				etape(dossier > 0, "Nouveau dossier");
				await AllerA(dossier, new List<(long, string)> { (0L, "Mon 1fichier"), (dossier, "Essai boutons") });
				Directory.CreateDirectory(dossierLocal);
				string source = Path.Combine(dossierLocal, "Fichier d'essai é.txt"); // un accent, pour la mine des encodages
				// The Guid makes the content unique to this run, so the comparison after download
				// cannot pass on an older file.
				File.WriteAllText(source, $"Bonjour de Nuage Facile {Guid.NewGuid()}");
				await Envoyer(new() { source }, dossier);
				// Takes the first upload that ended either way. Null means the wait ran out, which
				// is reported as "trop long".
				Transfert? haut = await Attendre(() => transferts.Tous.FirstOrDefault(t => t.Sens == SensTransfert.Envoi && t.Etat is EtatTransfert.Fini or EtatTransfert.Erreur), 180);
				etape(haut?.Etat == EtatTransfert.Fini, "Envoyer : " + (haut?.Erreur ?? haut?.Etat.ToString() ?? "trop long"));
				// Requires a file id above zero, so a row without a provider id yet is not picked.
				Element? fichier = await Attendre(() => elements.FirstOrDefault(e => !e.EstDossier && e.Nom.EndsWith(".txt", StringComparison.Ordinal) && e.Fichier.Id > 0), 150);
				etape(fichier is not null, "le fichier envoyé apparaît dans la liste");
				// Every later step needs the file. Throwing leads to one ✗ in the catch, and the
				// finally still deletes the test folder.
				if (fichier is null) throw new InvalidOperationException("rien à renommer ni à télécharger");
				await Renommer(fichier, "Renommé ✓.txt");
				Element? renomme = elements.FirstOrDefault(e => e.Nom == "Renommé ✓.txt");
				etape(renomme is not null, "Renommer");
				long sous = await NouveauDossier("Sous-dossier l'essai", dossier);
				// The name is sent with a straight apostrophe but expected with a typographic one,
				// so this step also checks the folder-name conversion.
				etape(sous > 0 && elements.Any(e => e.EstDossier && e.Nom == "Sous-dossier l’essai"), "Nouveau sous-dossier (apostrophe remplacée)");
				string lien = await CopierLien(renomme!);
				etape(lien is not null && lien.StartsWith("https://1fichier.com/?"), "Copier le lien");
				string recu = Path.Combine(dossierLocal, "recu");
				// An earlier download left in the received folder would otherwise be what gets
				// compared.
				if (Directory.Exists(recu)) Directory.Delete(recu, true);
				await Telecharger(new() { renomme! }, recu);
				Transfert? bas = await Attendre(() => transferts.Tous.FirstOrDefault(t => t.Sens == SensTransfert.Telechargement && t.Etat is EtatTransfert.Fini or EtatTransfert.Erreur), 120);
				etape(bas?.Etat == EtatTransfert.Fini && File.ReadAllText(bas.CheminLocal!) == File.ReadAllText(source), "Télécharger : contenu identique");
				await Deplacer(new() { renomme! }, sous);
				etape(!elements.Contains(renomme!), "Déplacer vers le sous-dossier");
				var effaces = elements.Where(e => e.EstDossier && e.Nom == "Sous-dossier l’essai").ToList();
				await Effacer(effaces);
				etape(effaces.Count == 1 && !elements.Any(e => e.EstDossier && e.Nom == "Sous-dossier l’essai"), "Effacer");
			}
			catch (Exception ex)
			{
				etape(false, "ERREUR " + ex);
			}
		}
		finally
		{
			if (dossier > 0)
			{
				try
				{
					await client.EffacerDossierToutAsync(dossier, LireAJour);
					etape(true, "dossier d'essai effacé");
				}
				catch (Exception ex)
				{
					etape(false, "effacer le dossier d'essai : " + ex.Message);
				}
			}
			// Uploads from the local test folder that are still running are taken out of the
			// queue. The directory is matched ignoring case.
			foreach (var t in transferts.Tous.Where(t => t.Sens == SensTransfert.Envoi && t.Etat == EtatTransfert.EnCours &&
				string.Equals(Path.GetDirectoryName(t.CheminLocal), dossierLocal, StringComparison.OrdinalIgnoreCase)))
				transferts.Retirer(t.Id);
		}
		r.AppendLine(fautes == 0 ? "TOUT EST BON" : $"{fautes} FAUTE(S)");
		return r.ToString();
	}
	#endregion

	#region Renommer
	/// Renomme un dossier ou un fichier chez le prestataire, remplace sa ligne dans la liste,
	/// fait remettre à jour le dossier qui le contient et le dit dans la barre d'état ;
	/// en cas de refus, le message d'erreur y est affiché.
	private async Task Renommer(Element e, string nom)
	{
		try
		{
			// Folders are addressed by id, files by URL.
			if (e.EstDossier) await client.RenommerDossierAsync(e.Dossier!.Id, nom);
			else await client.RenommerFichierAsync(e.Fichier!.Url, nom);
			int idx = elements.IndexOf(e);
			if (idx >= 0)
			{
				// A new Element replaces the row. For a folder the shown name is NomDossier(nom),
				// not the typed text.
				elements[idx] = e.EstDossier
					? new Element { Dossier = e.Dossier! with { Nom = ClientFichier.NomDossier(nom) }, Parent = e.Parent }
					: new Element { Fichier = e.Fichier! with { Nom = nom }, Parent = e.Parent };
				Afficher();
			}
			if (e.Parent >= 0) MettreAJourPlusTard(e.Parent);
			// e itself is unchanged, so e.Nom still holds the old name here.
			lblEtat.Text = $"« {e.Nom} » renommé en « {(e.EstDossier ? ClientFichier.NomDossier(nom) : nom)} ».";
		}
		catch (Exception ex)
		{
			// Any failure, refusals included, lands here before the row is replaced, so the list
			// stays as it was.
			lblEtat.Text = ex.Message;
		}
	}
	#endregion
}
