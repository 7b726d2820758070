/*
 * Handles folder sharing, a folder-picking dialog, the transfer panel, browsing and recovering the
 * encrypted PC backup, update checks and installation, command-line capture and test modes, and
 * saving settings on close. Sharing and the backup view both work on the window's `elements` list
 * and its `chemin` path, then refresh through Afficher. A backup listing that finishes after the
 * user has moved elsewhere is thrown away. DessinerTransferts keeps one LigneTransfert per
 * transfer id in `lignes`, so repeated calls update existing controls and only rebuild the panel's
 * children when the set or order of rows changes. Installing an update requires that no transfer
 * is running and that the user confirms; the transfer list is saved before the program is replaced
 * and closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NuageFacile.Api;
using NuageFacile.Cache;
using NuageFacile.Transferts;

namespace NuageFacile;

/// <summary>Mes fichiers : on parcourt les dossiers, on ouvre les photos, les films et les
/// documents, on envoie puis on télécharge dans des boîtes de dialogue simples.</summary>
internal sealed partial class FenetrePrincipale : Window
{
    /// <summary>Partager un dossier (ou le retirer) avec d'autres personnes, chacune avec sa
    /// permission : lecture ou ajout de fichiers.</summary>
    private async Task PartagerDemande()
    {
        var choix = Selection();
        // Exactly one folder must be selected. Parent must be 0 or more, which leaves out backup
        // listing entries because they carry Parent -1, and the window must not be inside the
        // backup view.
        if (choix.Count != 1 || !choix[0].EstDossier || choix[0].Parent < 0 || EstSauvegarde())
        {
            return;
        }
        var e = choix[0];
        // The backup root folder is refused with an explanation rather than silently ignored.
        if (EstLaSauvegarde(e))
        {
            await Dialogues.Prevenir(this, "Partager",
                "Sauvegarde-PC ne peut pas être partagé : quelqu'un qui peut y écrire pourrait " +
                "abîmer la sauvegarde de tes programmes. Crée plutôt un dossier exprès pour la " +
                "personne.");
            return;
        }
        var nouveaux = await Dialogues.Partager(this, e.Nom, e.Dossier.Partages);
        // Null means the dialog was cancelled. SequenceEqual compares in order, so the same people
        // listed in a different order still count as a change and are sent.
        if (nouveaux is null || nouveaux.SequenceEqual(e.Dossier.Partages))
        {
            return;
        }
        lblEtat.Text = "Partage de « " + e.Nom + " »…";
        try
        {
            await client.PartagerAsync(e.Dossier.Id, nouveaux);
            // Builds a new Element around a `with` copy of the folder, so the list shows the new
            // shares without reloading. If `e` is no longer found in `elements` (i < 0), nothing
            // is replaced and only the refresh runs.
            var mis = new Element { Dossier = e.Dossier with { Partages = nouveaux }, Parent = e.Parent };
            var i = elements.IndexOf(e);
            if (i >= 0)
            {
                elements[i] = mis;
            }
            Afficher();
            MettreAJourPlusTard(e.Parent);
            // Example: 3 shares, 1 with write access, gives "partagé avec 3 personnes, dont 1 qui
            // peut ajouter des fichiers." With 0 shares, it reports that the folder is no longer
            // shared.
            var combien = nouveaux.Count;
            var peuvent = nouveaux.Count(p => p.Ecriture);
            lblEtat.Text = combien == 0
                ? "« " + e.Nom + " » n'est plus partagé avec personne."
                : "« " + e.Nom + " » est partagé avec " + combien + " personne" + (combien > 1 ? "s" : "") +
                  (peuvent == 0 ? " (lecture seulement)."
                   : ", dont " + peuvent + " qui peu" + (peuvent > 1 ? "vent" : "t") + " ajouter des fichiers.");
        }
        catch (Exception ex)
        {
            // On failure the element list is left as it was, and only the message and status
            // change.
            await Dialogues.Prevenir(this, "Partage refusé", ex.Message);
            lblEtat.Text = "Le partage n'a pas été changé.";
        }
    }

    /// <summary>
    /// Opens a modal window holding a tree rooted at id 0. It returns the selected item's Tag as a
    /// long, or null when the user cancels, closes the window, or selects nothing.
    /// </summary>
    private async Task<long?> ChoisirDossier(string question)
    {
        var fenetre = new Window
        {
            Title = "Choisir un dossier", Width = 420, Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White, ShowInTaskbar = false,
        };
        var arbre = new TreeView { Margin = new Thickness(0, 10, 0, 0) };
        var racine = new ChoixDossier { Fenetre = this, Arbre = arbre, Dialogue = fenetre }.Noeud(0, "Mon 1fichier");
        arbre.Items.Add(racine);
        racine.IsExpanded = true;
        long? choix = null;
        var deplacer = new Button
        {
            Content = "Déplacer ici", Background = Apparence.Accent, Foreground = Brushes.White,
            Padding = new Thickness(18, 7), IsDefault = true,
        };
        var annuler = new Button { Content = "Annuler", Padding = new Thickness(18, 7), IsCancel = true };
        // The cast assumes every tree item's Tag holds a long. `choix` is captured by the closure
        // and read only after ShowDialog returns.
        deplacer.Click += (_, _) => { choix = arbre.SelectedItem is TreeViewItem s ? (long)s.Tag! : null; fenetre.Close(); };
        annuler.Click += (_, _) => fenetre.Close();
        var boutons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
            Children = { annuler, deplacer },
        };
        var texte = new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap };
        // The ScrollViewer is the last child, so it fills the space between the question at the
        // top and the buttons at the bottom. Changing the child order would change the layout.
        DockPanel.SetDock(texte, Dock.Top);
        DockPanel.SetDock(boutons, Dock.Bottom);
        fenetre.Content = new DockPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                texte,
                boutons,
                new ScrollViewer { Content = arbre },
            },
        };
        await fenetre.ShowDialog(this);
        return choix;
    }

    /// <summary>Les barres, ligne par ligne. On met à jour en place plutôt que de tout reconstruire.</summary>
    private void DessinerTransferts()
    {
        // Before transfers exist, nothing is drawn.
        if (transferts is null) return;
        var tous = transferts.Tous;
        panneauTransferts.IsVisible = tous.Count > 0;
        var encours = tous.Count(t => t.Etat == EtatTransfert.EnCours);
        // Counts appear in the title only when something is running or waiting. Example: 2 running
        // and 3 waiting gives "Transferts : 2 en cours, 3 en attente".
        titreTransferts.Text = encours + tous.Count(t => t.Etat == EtatTransfert.EnAttente) == 0
            ? "Transferts" : $"Transferts : {encours} en cours, {tous.Count(t => t.Etat == EtatTransfert.EnAttente)} en attente";

        // En cours et en attente d'abord, puis les derniers terminés : la liste ne grossit pas
        // sans fin derrière le panneau.
        var montrer = tous.OrderBy(t => t.Etat == EtatTransfert.Fini).Take(200).ToList();
        // Rows for transfers no longer shown are dropped, so one that reappears gets a fresh row.
        // ToList is needed because `lignes` is modified while the difference is enumerated.
        foreach (var id in lignes.Keys.Except(montrer.Select(t => t.Id)).ToList())
        {
            lignes.Remove(id);
        }
        var nouvelles = new List<Control>();
        foreach (var tr in montrer)
        {
            if (!lignes.TryGetValue(tr.Id, out var ligne))
            {
                // A row is created once per id, and its name and direction are fixed at creation.
                lignes[tr.Id] = ligne = new LigneTransfert(tr.Nom, tr.Sens);
            }
            ligne.Mettre(tr, this);
            nouvelles.Add(ligne.Grille);
        }
        // The children are replaced only when the sequence of controls differs, so ordinary
        // progress ticks leave the existing bars in place.
        if (!lignesTransferts.Children.SequenceEqual(nouvelles))
        {
            lignesTransferts.Children.Clear();
            foreach (var controle in nouvelles)
            {
                lignesTransferts.Children.Add(controle);
            }
        }
    }

    /// <summary>
    /// Handles the command-line modes in priority order. "--essai-boutons" writes a test report and
    /// closes. "--capture-partage" shows the share dialog with sample entries for a capture.
    /// "--capture" optionally opens a folder, renders the window to an image file, then closes.
    /// </summary>
    private async Task LancerOptions()
    {
        var capture = Program.Option(args, "--capture");
        var essai = Program.Option(args, "--essai-boutons");
        if (essai is not null)
        {
            string rapport;
            try
            {
                rapport = await EssaiAuto(essai);
            }
            catch (Exception ex)
            {
                // The report holds the full exception text, so the file is written even when the
                // test fails.
                rapport = "ERREUR " + ex;
            }
            Directory.CreateDirectory(essai);
            // The report is written in UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(essai, "boutons.txt"), rapport, new UTF8Encoding(false));
            await Task.Delay(300);
            Close();
            return;
        }
        var capturePartage = Program.Option(args, "--capture-partage");
        if (capturePartage is not null)
        {
            Dialogues.CaptureProchaine = capturePartage;
            await Dialogues.Partager(this, "Pour Alex",
                [new Partage("alex@courriel.example", true), new Partage("sam@courriel.example", false)]);
            Close();
            return;
        }
        if (capture is null)
        {
            return;
        }
        var dossier = Program.Option(args, "--ouvrir");
        if (dossier is not null)
        {
            // The folder is found by its display name among the known tree nodes; if names repeat,
            // the first match wins.
            var noeud = noeuds.Values.FirstOrDefault(n => NomNoeud(n) == dossier);
            if (noeud?.Tag is long id)
            {
                await AllerA(id, CheminVers(noeud));
            }
        }
        await Task.Delay(2500);
        // Background priority lets pending layout and render work run before the snapshot is
        // taken.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var echelle = RenderScaling;
            // Scales the logical bounds by RenderScaling so the image matches screen pixels.
            // Example: a 1000×700 window at scale 1.5 gives 1500×1050 pixels at 144 DPI.
            using var image = new RenderTargetBitmap(
                new PixelSize((int)(Bounds.Width * echelle), (int)(Bounds.Height * echelle)),
                new Vector(96 * echelle, 96 * echelle));
            image.Render(this);
            image.Save(capture);
        }, DispatcherPriority.Background);
        Close();
    }

    /// <summary>
    /// The backup root is recognized only when a backup exists on this PC, and only as a top-level
    /// folder (Parent 0) with the backup name.
    /// </summary>
    internal static bool EstLaSauvegarde(Element e) =>
        Sauvegarde.SauvegardeChiffree.PresenteSurCePC && e.EstDossier && e.Parent == 0 && e.Nom == NomSauvegarde;

    /// <summary>
    /// Same test as EstLaSauvegarde but by id, using the cached root listing. It returns false when
    /// the root is not cached.
    /// </summary>
    private bool EstDossierSauvegarde(long id)
    {
        if (!Sauvegarde.SauvegardeChiffree.PresenteSurCePC)
        {
            return false;
        }
        var racine = cache.Connu(0);
        return racine is not null && racine.SousDossiers.Any(d => d.Id == id && d.Nom == NomSauvegarde);
    }

    /// <summary>
    /// Returns true and sets the status message when any selected element is the backup root.
    /// </summary>
    private bool Protege(List<Element> choix)
    {
        if (!choix.Any(EstLaSauvegarde))
        {
            return false;
        }
        lblEtat.Text = "Sauvegarde-PC ne peut être ni renommé ni déplacé : la sauvegarde de nuit le cherche à cet endroit.";
        return true;
    }

    /// <summary>
    /// The backup view is active when not searching, when the second path entry (after the root) is
    /// the backup folder, and when the backup service reports itself available.
    /// </summary>
    private bool EstSauvegarde() =>
        !modeRecherche && chemin.Count >= 2 && chemin[1].Nom == NomSauvegarde && sauvegarde.Disponible;

    /// <summary>
    /// Example: a path of root, backup, "programmes", "a" gives "programmes/a"; at the backup root
    /// the result is empty.
    /// </summary>
    private string CheminDansSauvegarde() => string.Join("/", chemin.Skip(2).Select(c => c.Nom));

    private async Task AfficherSauvegarde(string nom)
    {
        // The sub-path is captured before the await so it can be compared once the listing
        // arrives.
        var sous = CheminDansSauvegarde();
        // The list is cleared at once so the previous folder's contents are not shown while the
        // backup is read.
        elements = new List<Element>();
        Afficher();
        lblEtat.Text = "Lecture de la sauvegarde chiffrée…";
        try
        {
            var contenu = await sauvegarde.ListerAsync(sous);
            // If the user navigated elsewhere during the await, the result is discarded.
            if (CheminDansSauvegarde() != sous || !EstSauvegarde())
            {
                return;
            }
            // Backup folders all share the id IdDansSauvegarde, so opening one stays in the backup
            // view. Parent -1 keeps these entries out of sharing. CheminChiffre is what recovery
            // later uses.
            elements = contenu.Select(e => e.EstDossier
                ? new Element
                {
                    Dossier = new DossierFichier(IdDansSauvegarde, e.Nom, e.Date, null, false, null),
                    Parent = -1, CheminChiffre = e.Chemin,
                }
                : new Element
                {
                    Fichier = new FichierFichier(null, e.Nom, e.Taille, e.Date, null, null, false),
                    Parent = -1, CheminChiffre = e.Chemin,
                }).ToList();
            Afficher();
            // An empty sub-path means the backup root, which gets an explanatory message instead
            // of a count.
            lblEtat.Text = sous.Length != 0
                ? $"{elements.Count} élément{(elements.Count > 1 ? "s" : "")} dans la sauvegarde. Choisis-en un puis « Récupérer sur le PC »."
                : "Sauvegarde chiffrée de tes programmes : « programmes » contient la dernière copie, « versions » les anciennes (30 jours).";
        }
        catch (Exception ex)
        {
            lblEtat.Text = ex.Message;
        }
    }

    private async Task OuvrirDansSauvegarde(Element e)
    {
        if (e.EstDossier)
        {
            // Keeps the same id and appends the folder name to the path, so CheminDansSauvegarde
            // yields one level deeper.
            await AllerA(IdDansSauvegarde, chemin.Append((IdDansSauvegarde, e.Nom)).ToList());
        }
        else
        {
            await RecupererSauvegarde();
        }
    }

    private async Task RecupererSauvegarde()
    {
        // Only backup entries carry CheminChiffre, so any other selected items are ignored.
        var choix = Selection().Where(x => x.CheminChiffre is not null).ToList();
        if (choix.Count == 0)
        {
            return;
        }
        var dossiers = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Où remettre les fichiers récupérés ?",
        });
        // A cancelled picker gives an empty list, and a non-local folder gives no path; both lead
        // to null and stop here.
        var destination = dossiers.FirstOrDefault()?.TryGetLocalPath();
        if (destination is null)
        {
            return;
        }
        btnRecuperer.IsEnabled = false;
        try
        {
            var etat = new Progress<string>(m => lblEtat.Text = m);
            foreach (var c in choix)
            {
                // Folders are restored into a subfolder named after them, and files go straight
                // into the destination. The first failure ends the loop, so the remaining items
                // are skipped.
                await sauvegarde.RecupererAsync(c.CheminChiffre!, c.EstDossier ? Path.Combine(destination, c.Nom) : destination, etat);
            }
            lblEtat.Text = "Récupéré dans " + destination + ".";
            Lecteur.MontrerDansExplorateur(destination);
        }
        catch (Exception ex)
        {
            lblEtat.Text = ex.Message;
        }
        finally
        {
            // The button's state is recomputed from the current selection rather than simply
            // re-enabled.
            MettreAJourBoutons();
        }
    }

    private async Task ChercherMaj()
    {
        try
        {
            // If the check throws, nouvelleVersion keeps its previous value.
            nouvelleVersion = await miseAJour.ChercherAsync(CancellationToken.None);
        }
        catch
        {
        }
        if (nouvelleVersion is null)
        {
            return;
        }
        // ToString(3) keeps three components, for example 2.4.1.
        btnMaj.Content = "Installer la version " + nouvelleVersion.Version.ToString(3);
        btnMaj.IsVisible = true;
    }

    private async Task InstallerMaj()
    {
        var v = nouvelleVersion;
        if (v is null)
        {
            return;
        }
        if (!MiseAJour.InstallationAutomatique)
        {
            // Without automatic installation, the download page is opened instead.
            Lecteur.OuvrirPage(MiseAJour.PageTelechargement);
            return;
        }
        // Only running transfers block the update; paused or waiting ones do not.
        if (transferts is not null && transferts.Tous.Any(t => t.Etat == EtatTransfert.EnCours))
        {
            await Dialogues.Prevenir(this, "Mise à jour",
                "Des transferts sont en cours. Attends qu'ils finissent (ou mets-les en pause), puis clique de nouveau sur la mise à jour.");
            return;
        }
        if (!await Dialogues.Confirmer(this, "Mise à jour",
                "Installer Nuage Facile " + v.Version.ToString(3) + " ? Le programme se ferme et se rouvre tout seul.",
                "Installer", false))
        {
            return;
        }
        btnMaj.IsEnabled = false;
        // Progress is created on the UI thread, so its reports update the button safely even
        // though preparation runs on the thread pool.
        var avancement = new Progress<int>(p => btnMaj.Content = $"Téléchargement… {p} %");
        try
        {
            var nouveau = await Task.Run(() =>
                MiseAJour.PreparerAsync(v, Reglages.DossierDonnees, avancement, CancellationToken.None));
            // The transfer list is saved before the program is replaced and closed.
            transferts?.Enregistrer();
            MiseAJour.RemplacerEtRelancer(nouveau);
            Close();
        }
        catch
        {
            // On failure, the button is restored with its original label so the user can try
            // again.
            btnMaj.IsEnabled = true;
            btnMaj.Content = "Installer la version " + v.Version.ToString(3);
            await Dialogues.Prevenir(this, "Mise à jour",
                "La mise à jour n'a pas pu s'installer. Réessaie plus tard, ou télécharge la nouvelle version sur nuage-facile.example.");
        }
    }

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

    private async void SurOuverture(object? sender, EventArgs e) => await Demarrer();

    /// <summary>
    /// Width and height are saved only in the normal state, so a maximized or minimized size never
    /// overwrites the remembered normal size.
    /// </summary>
    private void SurFermeture(object? sender, WindowClosingEventArgs e)
    {
        if (WindowState == WindowState.Normal)
        {
            reglages.Largeur = Width;
            reglages.Hauteur = Height;
        }
        reglages.DernierDossier = courant;
        reglages.Enregistrer();
        transferts?.Enregistrer();
    }

    /// <summary>Une ligne du panneau des transferts. Contrôles gardés plutôt que reconstruits,
    /// pour que la barre de progression ne saute pas d'un tour à l'autre.</summary>
    private sealed class LigneTransfert
    {
        public readonly Grid Grille;
        private readonly ProgressBar barre;
        private readonly TextBlock info;
        private readonly StackPanel actions;
        /// <summary>
        /// The state for which buttons were last built. It starts as null, so the first call to
        /// Mettre always builds them.
        /// </summary>
        private EtatTransfert? etatDessine;

        public LigneTransfert(string nom, SensTransfert sens)
        {
            // Columns: icon 28 px, name two shares, bar three shares, info 170 px, buttons auto.
            // Example: with 500 px left over, the name gets 200 px and the bar 300 px.
            Grille = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,2*,3*,170,Auto"),
                Height = 32, Margin = new Thickness(8, 0),
            };
            barre = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, VerticalAlignment = VerticalAlignment.Center };
            info = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
            actions = new StackPanel { Orientation = Orientation.Horizontal };
            Grille.Children.Add(Apparence.Icone(sens == SensTransfert.Envoi ? "\uE898" : "\uE896", 14, Apparence.Accent));
            var libelle = new TextBlock { Text = nom, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 10, 0) };
            ToolTip.SetTip(libelle, nom);
            Grid.SetColumn(libelle, 1); Grille.Children.Add(libelle);
            Grid.SetColumn(barre, 2); Grille.Children.Add(barre);
            Grid.SetColumn(info, 3); Grille.Children.Add(info);
            Grid.SetColumn(actions, 4); Grille.Children.Add(actions);
        }

        /// <summary>Met la ligne à jour ; les boutons ne sont refaits que quand l'état change.</summary>
        public void Mettre(Transfert t, FenetrePrincipale fenetre)
        {
            // Example: 25 of 200 bytes gives 12.5. A size of zero gives 0, which avoids dividing
            // by zero.
            barre.Value = t.Taille > 0 ? 100.0 * t.Fait / t.Taille : 0;
            info.Foreground = t.Etat == EtatTransfert.Erreur ? Apparence.Danger : Apparence.Doux;
            // The running text rounds the percentage, so 12.5 shows as "13 %", with the speed
            // added only when it is positive. An error with no text falls back to "Erreur".
            info.Text = t.Etat switch
            {
                EtatTransfert.EnCours => $"{barre.Value:0} %" + (t.Vitesse > 0 ? $" · {Apparence.Taille((long)t.Vitesse)}/s" : ""),
                EtatTransfert.EnAttente => "En attente",
                EtatTransfert.EnPause => "En pause",
                EtatTransfert.Fini => "Fini",
                _ => t.Erreur ?? "Erreur",
            };
            // The tooltip shows the error text; a null error clears it.
            ToolTip.SetTip(info, t.Erreur);
            // Buttons are rebuilt only when the state changes. Their handlers use the id and local
            // path of the transfer passed at that moment.
            if (etatDessine == t.Etat) return;
            etatDessine = t.Etat;
            actions.Children.Clear();
            // Local helper that creates an icon button with its tooltip, wires it to the action,
            // and adds it to the row.
            void Action(string glyphe, string bulle, Action faire)
            {
                var b = Apparence.BoutonIcone(glyphe, bulle);
                b.Click += (_, _) => faire();
                actions.Children.Add(b);
            }
            if (t.Etat is EtatTransfert.EnCours or EtatTransfert.EnAttente)
                Action("\uE769", "Pause", () => fenetre.transferts.Pause(t.Id));
            if (t.Etat is EtatTransfert.EnPause or EtatTransfert.Erreur)
                Action("\uE768", t.Etat == EtatTransfert.EnPause ? "Reprendre" : "Réessayer", () => fenetre.transferts.Reprendre(t.Id));
            if (t.Etat == EtatTransfert.Fini && t.Sens == SensTransfert.Telechargement)
                Action("\uE838", "Montrer dans l'explorateur", () => Lecteur.MontrerDansExplorateur(t.CheminLocal));
            // The remove button is offered in every state.
            Action("\uE711", "Retirer", () => fenetre.transferts.Retirer(t.Id));
        }
    }
}
