using System;
using System.Diagnostics;
using System.IO;

namespace NuageFacile;

/// Lire ce qu'on tire depuis le nuage : VLC, s'il est là (le chemin des réglages d'abord,
/// sinon l'installation habituelle) ; sinon le lien lui-même, ouvert par le système.
static class Lecteur
{
	public static string? TrouverVlc(Reglages r)
	{
		// The settings path wins only while that file still exists; a null settings object or a
		// stale path falls through to the usual install folders.
		if (!string.IsNullOrEmpty(r?.CheminVlc) && File.Exists(r.CheminVlc)) return r.CheminVlc;
		// l'installateur officiel pose le nom dans l'un ou dans l'autre selon le Windows
		foreach (Environment.SpecialFolder dossier in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
		{
			string essai = Path.Combine(Environment.GetFolderPath(dossier), "VideoLAN", "VLC", "vlc.exe");
			if (File.Exists(essai)) return essai;
		}
		return null;
	}

	/// Envoie vers VLC s'il est trouvé, sinon ouvre le lien avec le programme par défaut.
	/// Retourne le nom de l'élu, pour le dire tout haut.
	public static string Ouvrir(string lienDirect, string titre, Reglages r)
	{
		string? vlc = TrouverVlc(r);
		if (vlc is not null)
		{
			// ArgumentList passes the link and the title as separate arguments, so spaces or
			// quotes in them need no escaping.
			Process.Start(new ProcessStartInfo
			{
				FileName = vlc, UseShellExecute = false,
				ArgumentList = { lienDirect, "--meta-title=" + titre },
			});
			return "VLC";
		}
		OuvrirPage(lienDirect);
		return "le lecteur par défaut";
	}

	/// La page de cette adresse, dans le navigateur du moment.
	public static void OuvrirPage(string adresse)
	{
		try { Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true }); }
		catch { /* un navigateur sans porte ouverte n'empêche Nuage Facile de vivre */ }
	}

	/// Montre ce fichier, sélectionné, dans l'Explorateur — ou ouvre ce dossier.
	public static void MontrerDansExplorateur(string chemin)
	{
		try
		{
			// A path that is neither a file nor a folder does nothing at all.
			if (File.Exists(chemin)) Process.Start("explorer.exe", "/select,\"" + chemin + "\"");
			else if (Directory.Exists(chemin)) Process.Start("explorer.exe", "\"" + chemin + "\"");
		}
		catch { /* un explorateur absent n'empêche pas de travailler */ }
	}
}
