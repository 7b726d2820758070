using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using NuageFacile.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NuageFacile;

/// <summary>La fenêtre principale : l'explorateur de fichiers, et l'envoi de
/// documents déposés dans le dossier courant.</summary>
internal sealed partial class FenetrePrincipale : Window
{
    /// <summary>Raccourcis clavier de l'explorateur : Entrée ouvre, Retour
    /// arrière remonte d'un niveau, F2 renomme, F5 actualise, Suppr efface.</summary>
    private async void RaccourciFichiers(object? _, KeyEventArgs e)
    {
        // Ce qu'on tape dans une case de texte ne doit rien déclencher.
        if (FocusManager?.GetFocusedElement() is TextBox)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                {
                    e.Handled = true;
                    // Ouvrir receives null when nothing is selected.
                    await Ouvrir(liste.SelectedItem as Element);
                    break;
                }
            // Retour arrière remonte d'un niveau.
            case Key.Back:
                e.Handled = true;
                // chemin[0] is the root, so a single entry has no parent. With [root, A, B] this
                // goes to A with the path [root, A].
                if (chemin.Count > 1)
                    await AllerA(chemin[chemin.Count - 2].Id, [.. chemin.Take(chemin.Count - 1)]);
                break;
            case Key.Delete:
                {
                    e.Handled = true;
                    await EffacerDemande();
                    break;
                }
            case Key.F2:
                e.Handled = true;
                await RenommerDemande();
                break;
            case Key.F5:
                e.Handled = true;
                await Actualiser();
                break;
        }
    }

    /// <summary>Démarre le glissement de la sélection, bouton gauche enfoncé,
    /// hors recherche, une fois la souris assez déplacée.</summary>
    private async void DemarrerGlisser(object? _, PointerEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(liste);

        // Moves without the left button, and moves in search mode, never start a drag.
        if (!point.Properties.IsLeftButtonPressed || modeRecherche)
        {
            return;
        }

        Point décalage = e.GetPosition(this) - departGlisser;
        // Uses the sum of horizontal and vertical distance: 5 right plus 6 down gives 11, still
        // under 12, so it is treated as a click.
        if (Math.Abs(décalage.X) + Math.Abs(décalage.Y) < 12)
        {
            return;  // une prise d'élan, pas encore un glissement
        }

        List<Element> sel = Selection();
        // Nothing is dragged out of the backup folder view.
        if (sel.Count == 0 || EstSauvegarde())
        {
            return;
        }

        // The tree's drop handler reads glisses. It is cleared once DoDragDrop returns, whether
        // the drop happened or was cancelled.
        glisses = sel;
        var objet = new DataObject();
        // The list's DragOver refuses data carrying this marker, and tree nodes move it instead of
        // uploading.
        objet.Set(FormatInterne, "1");   // repère les glissements internes
        await DragDrop.DoDragDrop(e, objet, DragDropEffects.Move);
        glisses = null;
    }

    /// <summary>Envoie les fichiers déposés sur la liste dans le dossier
    /// courant.</summary>
    private async void Deposer(object? _, DragEventArgs e)
    {
        // In search or backup view there is no real folder to upload into.
        if (!PeutRecevoir())
        {
            lblEtat.Text = "Ouvre d'abord le dossier où envoyer ces fichiers.";
            return;
        }

        IEnumerable<IStorageItem>? fichiers = e.Data.GetFiles();
        // Items with no local path are dropped. chemins is null when the data holds no files, and
        // the ?. test below treats that as nothing.
        List<string>? chemins = fichiers
            ?.Select(f => f.TryGetLocalPath())
            .Where(p => p != null)
            .ToList()!;

        if (chemins?.Count > 0)
        {
            await Envoyer(chemins, courant);
        }
    }

    /// <summary>La liste montre un vrai dossier de 1fichier qui peut recevoir des fichiers :
    /// connecté, hors recherche, hors sauvegarde.</summary>
    private bool PeutRecevoir() => client is not null && !modeRecherche && !EstSauvegarde();

    private async void CliqueNouveau(object? _, RoutedEventArgs e) => await NouveauDossierDemande();

    private async void CliquePartager(object? _, RoutedEventArgs e) => await PartagerDemande();

    private async void CliqueRenommer(object? _, RoutedEventArgs e) => await RenommerDemande();

    private async void CliqueDeplacer(object? _, RoutedEventArgs e) => await DeplacerDemande();

    private async void CliqueEffacer(object? _, RoutedEventArgs e) => await EffacerDemande();

    private async void CliqueActualiser(object? _, RoutedEventArgs e) => await Actualiser();

    private async void CliqueChercher(object? _, RoutedEventArgs e) => await ChercherPartout();

    private async void CliqueChoisir(object? _, RoutedEventArgs e) => await EnvoyerChoix();

    private async void CliqueLien(object? _, RoutedEventArgs e) => await CopierLien(Selection().FirstOrDefault());

    /// <summary>La boîte de choix d'un dossier : son arbre, sa fenêtre et le
    /// dossier retenu.</summary>
    private sealed class ChoixDossier
    {
        public FenetrePrincipale Fenetre = null!;
        public TreeView Arbre = null!;
        public long? Choix;
        public Window Dialogue = null!;

        /// <summary>Un nœud de l'arbre, avec son icône et une ligne d'attente
        /// que remplace le contenu du dossier quand on le déplie.</summary>
        internal TreeViewItem Noeud(long id, string nom)
        {
            // Each node gets its own NoeudDossier, which holds its id and its expand handler.
            var noeud = new NoeudDossier { Choix = this, Id = id };

            var entete = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            entete.Children.Add(Apparence.Icone(id == 0 ? "\uE753" : "\uE8B7", 14, Apparence.Accent));
            entete.Children.Add(new TextBlock { Text = nom });

            noeud.Item = new TreeViewItem { Tag = id, Header = entete };
            // The placeholder has a null Tag. Deplie loads only while it is the sole child, so
            // each node is read once.
            noeud.Item.Items.Add(new TreeViewItem { Header = "…", IsEnabled = false });
            noeud.Item.PropertyChanged += noeud.Deplie;
            return noeud.Item;
        }

        internal void Valider(object? sender, RoutedEventArgs e)
        {
            // Only a node with a long Tag is accepted. Otherwise the dialog stays open, and
            // Annuler leaves Choix null.
            if (Arbre.SelectedItem is TreeViewItem item && item.Tag is long id)
            {
                Choix = id;
                Dialogue.Close();
            }
        }

        internal void Annuler(object? sender, RoutedEventArgs e)
        {
            Dialogue.Close();
        }
    }

    /// <summary>Un dossier affiché dans l'arbre de la boîte de choix.</summary>
    private sealed class NoeudDossier
    {
        public TreeViewItem Item = null!;
        public long Id;
        public ChoixDossier Choix = null!;
        /// <summary>
        /// A null Filtre keeps every subfolder.
        /// </summary>
        public Func<DossierFichier, bool>? Filtre;

        /// <summary>Au premier dépliage, la ligne d'attente laisse la place aux sous-dossiers.</summary>
        public async void Deplie(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Ignores other properties, collapsing, and nodes already filled.
            if (e.Property != TreeViewItem.IsExpandedProperty || !Item.IsExpanded
                || Item.Items.Count != 1 || Item.Items[0] is not TreeViewItem { Tag: null })
                return;
            try
            {
                var contenu = await Choix.Fenetre.cache.ObtenirAsync(Id, false);
                // Cleared only after the read succeeds, so on failure the placeholder stays and
                // the next expand retries.
                Item.Items.Clear();
                foreach (var d in contenu.SousDossiers.Where(d => Filtre is null || Filtre(d)))
                    Item.Items.Add(Choix.Noeud(d.Id, d.Nom));
            }
            catch (Exception ex) { Choix.Fenetre.lblEtat.Text = ex.Message; }
        }
    }
}
