using System;
using NuageFacile.Api;

namespace NuageFacile;

/// Une ligne de la liste — un dossier ou un fichier. Parent : l'identifiant du dossier
/// qui la contient, pour se remettre à jour sans tout recharger.
sealed class Element
{
	public DossierFichier? Dossier { get; init; }
	public FichierFichier? Fichier { get; init; }
	public long Parent { get; init; }
	public string? CheminChiffre { get; init; }
	public bool EstDossier => Dossier is not null;
	public string Nom => Dossier?.Nom ?? Fichier?.Nom ?? "";
	public long Taille => Fichier?.Taille ?? 0;
	public DateTime Date => Dossier?.Creation ?? Fichier?.Date ?? DateTime.MinValue;
	/// <summary>
	/// Either Dossier or Fichier must be set; with neither, Glyphe throws on Fichier, while Nom
	/// falls back to "" and Date to MinValue.
	/// </summary>
	public string Glyphe => EstDossier
		? (FenetrePrincipale.EstLaSauvegarde(this) ? "\uE72E"
			: Dossier!.Partages.Count > 0 ? "\uE716" : "\uE8B7")
		: Apparence.IconePour(Fichier!.Type, Fichier.Nom);
}
