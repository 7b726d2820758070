/*
 * Builds the main window's navigation: the folder tree, the file list, drag-and-drop onto both,
 * the startup connection loop and the storage gauge. Demarrer validates a key, builds the tree
 * from root id 0 and then calls AllerA, which reads a folder through the cache and feeds both the
 * list (Remplir, then Afficher) and the matching tree node (RemplirNoeud). Tree nodes are loaded
 * lazily on first expansion and indexed by id in noeuds, which later lookups rely on. Transfer
 * changes only raise a flag; a half-second timer redraws the queue.
 */
using System.Globalization;
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NuageFacile.Api;
using NuageFacile.Cache;
using NuageFacile.Essais;
using NuageFacile.Transferts;

namespace NuageFacile;

/// <summary>La page principale : arbre des dossiers à gauche, liste des fichiers à droite. Les
/// transferts se font en arrière-plan, dans la file.</summary>
internal sealed partial class FenetrePrincipale : Window
{
    /// <summary>Une ligne de la liste : icône, nom, taille et date. L'infobulle signale un dossier
    /// partagé ou un fichier protégé par un mot de passe.</summary>
    private Control Ligne(Element e)
    {
        // Four columns: a 32-pixel icon, the name taking the remaining width, 110 pixels for the
        // size and 160 for the date.
        var ligne = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*,110,160"),
            Height = 30,
            Background = Brushes.Transparent,
        };
        ligne.Children.Add(Apparence.Icone(e.Glyphe, 16, e.EstDossier ? Apparence.Accent : Apparence.Doux));

        var nom = new TextBlock
        {
            Text = e.Nom, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Apparence.Encre,
            Margin = new Thickness(6, 0),
        };
        if (e.EstDossier) nom.FontWeight = FontWeight.Medium;
        Grid.SetColumn(nom, 1);
        ligne.Children.Add(nom);

        // Folders carry no size, so their size cell stays empty.
        var taille = new TextBlock
        {
            Text = e.EstDossier ? "" : Apparence.Taille(e.Taille), Foreground = Apparence.Doux,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(taille, 2);
        ligne.Children.Add(taille);

        // DateTime.MinValue stands for a missing date and shows as an empty cell.
        var date = new TextBlock
        {
            Text = e.Date == DateTime.MinValue ? "" : e.Date.ToString("yyyy-MM-dd HH:mm", Fr),
            Foreground = Apparence.Doux, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0),
        };
        Grid.SetColumn(date, 3);
        ligne.Children.Add(date);

        // The two tooltip cases exclude each other through EstDossier; each assumes Dossier or
        // Fichier is set to match that flag.
        if (e.EstDossier && e.Dossier!.EstPartage)
            ToolTip.SetTip(ligne, DescriptionPartage(e.Dossier));
        if (!e.EstDossier && e.Fichier!.MotDePasse)
            ToolTip.SetTip(ligne, "Protégé par un mot de passe");
        return ligne;
    }

    private void Brancher()
    {
        btnTelecharger.Click += async (_, _) => await TelechargerSelection();
        btnEnvoyer.Click += async (_, _) => await EnvoyerChoix();
        btnNouveau.Click += async (_, _) => await NouveauDossierDemande();
        btnRenommer.Click += async (_, _) => await RenommerDemande();
        btnDeplacer.Click += async (_, _) => await DeplacerDemande();
        btnEffacer.Click += async (_, _) => await EffacerDemande();
        btnLien.Click += async (_, _) => await CopierLien(Selection().FirstOrDefault());
        btnPartager.Click += async (_, _) => await PartagerDemande();
        btnActualiser.Click += async (_, _) => await Actualiser();
        btnPartout.Click += async (_, _) => await ChercherPartout();
        btnRecuperer.Click += async (_, _) => await RecupererSauvegarde();

        recherche.TextChanged += (_, _) => Afficher();
        liste.SelectionChanged += (_, _) => MettreAJourBoutons();
        liste.DoubleTapped += async (_, _) => await Ouvrir(liste.SelectedItem as Element);
        // Only nodes whose Tag is a long navigate, so the "…" placeholder child, whose Tag is
        // null, is ignored.
        arbre.SelectionChanged += async (_, _) => { if (arbre.SelectedItem is TreeViewItem { Tag: long id } n) await AllerA(id, CheminVers(n)); };

        var menu = new ContextMenu();
        // Each entry runs its action on the list's current selection at click time, not at menu
        // creation.
        void Entree(string glyphe, string texte, Func<Task> action)
        {
            var item = new MenuItem { Header = texte, Icon = Apparence.Icone(glyphe, 14, Apparence.Doux) };
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
        Entree("\uE838", "Ouvrir", () => Ouvrir(liste.SelectedItem as Element));
        Entree("\uE896", "Télécharger", TelechargerSelection);
        Entree("\uE71B", "Copier le lien", () => CopierLien(Selection().FirstOrDefault()));
        Entree("\uE72D", "Partager", PartagerDemande);
        Entree("\uE8AC", "Renommer", RenommerDemande);
        Entree("\uE8DE", "Déplacer", DeplacerDemande);
        Entree("\uE74D", "Effacer", EffacerDemande);
        liste.ContextMenu = menu;
        KeyDown += RaccourciFichiers;

        // La liste accepte les fichiers déposés depuis l'extérieur, et les éléments glissés
        // depuis la liste elle-même.
        DragDrop.SetAllowDrop(liste, true);
        // External files get a Copy cursor, but anything carrying the internal format is refused,
        // so items dragged out of the list cannot be dropped back onto it.
        liste.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.Data.Contains(DataFormats.Files) && !e.Data.Contains(FormatInterne) ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        liste.AddHandler(DragDrop.DropEvent, Deposer, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Déclenchement du glisser prudent, que pour une pression puis un mouvement réel.
        liste.AddHandler(InputElement.PointerPressedEvent, (_, e) => departGlisser = e.GetPosition(this), RoutingStrategies.Tunnel);
        liste.AddHandler(InputElement.PointerMovedEvent, DemarrerGlisser, RoutingStrategies.Tunnel);
    }

    /// <summary>Dépôt sur un dossier de l'arbre : les éléments glissés depuis la liste y sont
    /// déplacés, les fichiers venant de l'extérieur y sont envoyés. Le curseur dit ce qui va se
    /// passer.</summary>
    private void PreparerNoeudPourDepot(TreeViewItem n)
    {
        DragDrop.SetAllowDrop(n, true);
        // Items dragged from the list get a Move cursor, files from outside get Copy, and anything
        // else is refused.
        n.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = e.Data.Contains(FormatInterne) ? DragDropEffects.Move
                :  e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy
                :  DragDropEffects.None;
            // Marking the event handled stops it bubbling to the ancestor tree nodes, which would
            // otherwise also react to the same drag.
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        n.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Set before any early return, so a refused drop still never reaches a parent node.
            e.Handled = true;
            if (n.Tag is not long cible) return;
            if (EstDossierSauvegarde(cible)) // la cible est gérée par la sauvegarde de nuit
            { lblEtat.Text = $"Le dossier {NomSauvegarde} est géré par la sauvegarde de nuit : rien n'y entre à la main."; return; }
            // glisses is copied with ToList before the await, so Deplacer works on a fixed set of
            // items.
            if (e.Data.Contains(FormatInterne) && glisses is not null)
                await Deplacer(glisses.ToList(), cible);
            else
            {
                // Items without a local path are dropped; if none remain, nothing is sent.
                var depuisExterieur = e.Data.GetFiles()?
                    .Select(f => f.TryGetLocalPath())
                    .Where(p => p is not null)
                    .ToList();
                if (depuisExterieur?.Count > 0)
                    await Envoyer(depuisExterieur!, cible);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // ----- Connexion ---------------------------------------------------------------------------

    private async Task Demarrer()
    {
        lblEtat.Text = "Connexion à 1fichier…";
        // The demo key is used only when AutrePC is set and the --demo argument is present;
        // otherwise the stored key is loaded.
        var cle = Cle.AutrePC is not null && args.Contains("--demo")
            ? "demo" : Cle.Charger();
        // Sinon, la clé d'une configuration rclone existante.
        if (cle is null)
        {
            cle = Cle.LireDepuisRclone(Cle.RcloneSauvegarde);
            if (cle is not null) Cle.Garder(cle);
        }
        // refusee becomes true after the first pass, so any later prompt shows the refusal
        // message, while the very first prompt shows none.
        bool refusee = false;
        while (true)
        {
            // The dialog is shown only when no key is known yet; a null answer, meaning the user
            // cancelled, closes the window.
            cle ??= await Dialogues.DemanderCle(this,
                refusee ? "1fichier a refusé cette clé. Vérifie-la (Mon compte, Paramètres, « Clé API ») puis colle-la de nouveau." : null);
            refusee = true;
            if (cle is null) { Close(); return; }

            Initialiser(cle);
            try
            {
                // Reading the root folder (id 0) checks the key; only then is it saved. A 401
                // forgets it and loops back to the prompt, while any other error shows a message
                // and leaves the loop.
                await cache.ObtenirAsync(0, false);
                Cle.Garder(cle);
                break;
            }
            catch (ErreurFichier ex) when (ex.Code == 401)
            { Cle.Oublier(); cle = null; } // demande de nouveau
            catch (Exception ex) { lblEtat.Text = $"Impossible de joindre 1fichier : {ex.Message}"; break; }
        }

        var racine = Noeud(0, "Mon 1fichier", "\uE753");
        arbre.Items.Add(racine);
        racine.IsExpanded = true;
        // The root is opened first, which fills its children into noeuds, so the remembered folder
        // can only be restored if a tree node for it exists at that point.
        await AllerA(0, [(0, "Mon 1fichier")]);
        // Le dernier dossier ouvert, s'il est encore là.
        if (reglages.DernierDossier != 0 && noeuds.TryGetValue(reglages.DernierDossier, out var dernier))
            await AllerA(reglages.DernierDossier, CheminVers(dernier));
        MettreAJourEspace();
        ChercherMaj();
        // Les transferts s'affichent tout seul, sans interaction.
        var minuterie = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Many queue changes within half a second lead to a single redraw on the next tick, and
        // DispatcherTimer runs that redraw on the UI thread.
        minuterie.Tick += (_, _) => { if (transfertsChanges) { transfertsChanges = false; DessinerTransferts(); } };
        minuterie.Start();
        await LancerOptions();
    }

    private void Initialiser(string cle)
    {
        // The same --demo condition as in Demarrer decides whether a demo server replaces the real
        // service.
        var serveur = Cle.AutrePC is not null && args.Contains("--demo") ? new DemoServeur() : null;
        client = new ClientFichier(cle, serveur)
        {
            FichierInfo = Path.Combine(Reglages.DossierDonnees, "espace.json"),
        };
        // Status messages are posted to the UI thread, since the client may raise them from
        // elsewhere.
        client.Etat += m => Dispatcher.UIThread.Post(() => lblEtat.Text = m);
        if (args.Contains("--journal"))
        {
            var journal = Path.Combine(Reglages.DossierDonnees, "journal-api.txt");
            // Each API line is appended with a millisecond timestamp; write failures are swallowed
            // so logging never breaks a call.
            client.Journal = l => { try { File.AppendAllText(journal, $"{DateTime.Now:HH:mm:ss.fff} {l}\n"); } catch { } };
        }
        cache = new CacheDossiers(client, Path.Combine(Reglages.DossierDonnees, "cache-dossiers.json"));
        // Initialiser can run again after a refused key, so the previous queue is saved before a
        // new one is loaded from the same file.
        transferts?.Enregistrer(); // la file précédente est enregistrée avant d'être remplacée
        transferts = new FileTransferts(Path.Combine(Reglages.DossierDonnees, "transferts.json"), Executer, true);
        transferts.Change += () => transfertsChanges = true;
    }

    private async Task Executer(Transfert t, IProgress<long> p, CancellationToken a)
    {
        if (t.Sens == SensTransfert.Telechargement)
        {
            // The direct link is resolved per URL at transfer time, using the transfer's
            // cancellation token.
            await NuageFacile.Transferts.Telechargement.LancerAsync(
                t, url => client.LienDirectAsync(url, a), httpTelechargement, p, a);
        }
        else
        {
            // Executer is the callback FileTransferts runs for each queued item; only uploads
            // trigger a refresh of the remote folder, and that refresh is posted to the UI thread.
            await Envoi.LancerAsync(t, client, httpEnvoi, p, a);
            // Tout est envoyé : le dossier distant se met à jour, pour que les nouveaux éléments
            // apparaissent sans interaction.
            Dispatcher.UIThread.Post(() => MettreAJourPlusTard(t.DossierDistant));
        }
    }

    // ----- Espace de stockage ------------------------------------------------------------------

    private async Task MettreAJourEspace()
    {
        try
        {
            var info = await client.InfoAsync();
            // With a cold-storage quota, the gauge shows cold usage against it, capped at 1: for
            // example 120 GB used of a 100 GB quota gives 1.2, shown full. Without a quota, only
            // the hot and cold total is shown.
            if (info.QuotaFroid > 0)
            {
                lblEspace.Text = "Stockage froid : " + Apparence.TailleDecimale(info.Froid)
                    + " sur " + Apparence.TailleDecimale(info.QuotaFroid) + (info.Depasse ? ", limite dépassée" : "");
                jauge.Value = Math.Min(1, (double)info.Froid / info.QuotaFroid);
            }
            else
            {
                lblEspace.Text = Apparence.TailleDecimale(info.Chaud + info.Froid) + " utilisés";
            }
            // En rouge quand le compte est au-dessus de sa limite ou ne peut plus envoyer.
            bool probleme = info.Depasse || info.EnvoiInterdit;
            jauge.Foreground = probleme ? Apparence.Danger : Apparence.Accent;
            lblEspace.Foreground = probleme ? Apparence.Danger : Apparence.Doux;
            var bulle = "Stockage chaud (fichiers téléchargés récemment, sans limite) : "
                + Apparence.TailleDecimale(info.Chaud) + "\nStockage froid : " + Apparence.TailleDecimale(info.Froid);
            if (info.Depasse)
                bulle += "\n\n1fichier indique que le compte dépasse sa limite de stockage froid. "
                    + "Efface ou télécharge des fichiers pour revenir sous la limite.";
            if (info.EnvoiInterdit)
                bulle += "\n\n1fichier n'accepte plus de nouveaux envois sur ce compte pour l'instant.";
            // A subscription end date of DateTime.MinValue means none is known, and the line is
            // omitted.
            if (info.FinAbonnement > DateTime.MinValue)
                bulle += $"\n\nAbonnement jusqu'au {info.FinAbonnement:yyyy-MM-dd}";
            ToolTip.SetTip(jauge, bulle);
            ToolTip.SetTip(lblEspace, bulle);
        }
        catch { lblEspace.Text = ""; }
    }

    // ----- Navigation --------------------------------------------------------------------------

    private TreeViewItem Noeud(long id, string nom, string glyphe = "\uE8B7") // dossier
    {
        // The name is the header's last TextBlock, which NomNoeud reads back.
        var contenu = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        contenu.Children.Add(Apparence.Icone(glyphe, 14, Apparence.Accent));
        contenu.Children.Add(new TextBlock { Text = nom, VerticalAlignment = VerticalAlignment.Center, Foreground = Apparence.Encre });
        var n = new TreeViewItem { Header = contenu, Tag = id };
        // The backup folder gets no placeholder child, so expanding it never triggers a load.
        if (glyphe != "\uE72E") // le dossier de sauvegarde ne se développe pas
        {
            // Un faux enfant permet de distinguer les dossiers non encore ouverts.
            n.Items.Add(new TreeViewItem { Header = "…", IsEnabled = false });
        }
        n.PropertyChanged += async (_, e) =>
        {
            // The load runs only on expansion and only while the sole child is the placeholder
            // (Tag null); once real children or an empty list replace it, later expansions do
            // nothing.
            if (e.Property != TreeViewItem.IsExpandedProperty || !n.IsExpanded) return;
            if (n.Items.Count != 1 || n.Items[0] is not TreeViewItem { Tag: null }) return;
            try
            {
                RemplirNoeud(id, await cache.ObtenirAsync(id, false));
            }
            catch (Exception ex) { lblEtat.Text = ex.Message; }
        };

        // A node created for an id already present replaces the earlier entry in noeuds.
        noeuds[id] = n;
        PreparerNoeudPourDepot(n);
        return n;
    }

    /// <summary>
    /// Returns an empty string for the placeholder, whose header is plain text rather than a
    /// StackPanel.
    /// </summary>
    private string NomNoeud(TreeViewItem n) =>
        (n.Header as StackPanel)?.Children.OfType<TextBlock>().LastOrDefault()?.Text ?? "";

    /// <summary>
    /// Walks up the parents and inserts each at the front, so the root comes first: a folder 42
    /// under the root gives [(0, "Mon 1fichier"), (42, its name)].
    /// </summary>
    private List<(long Id, string Nom)> CheminVers(TreeViewItem n)
    {
        var morceaux = new List<(long, string)>();
        for (TreeViewItem? it = n; it is not null; it = it.Parent as TreeViewItem)
            if (it.Tag is long id) morceaux.Insert(0, (id, NomNoeud(it)));
        return morceaux;
    }

    /// <summary>Remplace les sous-dossiers du nœud par ceux du contenu donné, en réutilisant ceux
    /// qui existent déjà quand ils sont les mêmes et que leur nom n'a pas changé — leurs propres
    /// sous-nœuds déjà développés ne sont pas remis en cause, et rafraîchir l'arbre ne lance pas
    /// de nouvelles lectures pour rien.</summary>
    private void RemplirNoeud(long id, ContenuDossier contenu)
    {
        if (!noeuds.TryGetValue(id, out var noeud)) return; // l'arbre a peut-être déjà changé
        // Subfolders are sorted by name with the French culture, ignoring case.
        var voulus = contenu.SousDossiers.OrderBy(d => d.Nom, StringComparer.Create(Fr, true)).ToList();
        var existants = noeud.Items.OfType<TreeViewItem>()
            .Where(x => x.Tag is long)
            .ToDictionary(x => (long)x.Tag!);
        noeud.Items.Clear();
        foreach (var d in voulus)
        {
            // A node is reused only when both its id and its displayed name match, which keeps its
            // expanded children; a renamed folder gets a fresh, collapsed node.
            if (existants.TryGetValue(d.Id, out var deja) && NomNoeud(deja) == d.Nom)
                noeud.Items.Add(deja);
            else
                noeud.Items.Add(Noeud(d.Id, d.Nom,
                    id == 0 && d.Nom == NomSauvegarde
                        && NuageFacile.Sauvegarde.SauvegardeChiffree.PresenteSurCePC
                            ? "\uE72E" : "\uE8B7"));
        }
    }

    async Task AllerA(long id, List<(long Id, string Nom)> nouveauChemin)
    {
        // Un autre dossier que celui choisi dans l'arbre : l'arbre ne le garde pas choisi (il y ramènerait).
        if (arbre.SelectedItem is TreeViewItem { Tag: long choisi } && choisi != id) arbre.SelectedItem = null;
        modeRecherche = false;
        recherche.Watermark = "Chercher dans ce dossier";
        // courant is set before any await, so a response arriving after the user moved elsewhere
        // can be recognised and ignored.
        courant = id;
        chemin.Clear();
        chemin.AddRange(nouveauChemin);
        DessinerAriane();

        // Le dossier de sauvegarde a son propre affichage.
        if (EstSauvegarde())
        { await AfficherSauvegarde(""); return; }

        // Cached content is shown at once while the fresh read runs; with no cache, the list is
        // emptied and a reading message is shown.
        var enCache = cache.Connu(id);
        if (enCache is not null) Remplir(enCache);
        else { elements = []; Afficher(); lblEtat.Text = "Lecture du dossier…"; }

        try
        {
            var contenu = await cache.ObtenirAsync(id, false);
            // The list is filled only if this folder is still current and no search has started,
            // but the tree node is refreshed either way.
            if (courant == id && !modeRecherche) Remplir(contenu);
            // Les sous-dossiers du nœud de l'arbre correspondant tiennent compte des changements
            // (nouveau sous-dossier, dossier renommé hors du logiciel).
            RemplirNoeud(id, contenu);
        }
        catch (Exception ex)
        {
            // Errors are shown only for the folder still being viewed.
            if (courant == id) lblEtat.Text = ex.Message;
        }
    }

    private void Remplir(ContenuDossier c)
    {
        // Subfolders come before files; each element remembers the folder it was read from.
        elements =
        [
            .. c.SousDossiers.Select(d => new Element { Dossier = d, Parent = c.Id }),
            .. c.Fichiers.Select(f => new Element { Fichier = f, Parent = c.Id }),
        ];
        Afficher();
        // Only file sizes are summed. Counts above one take a plural: 1 subfolder and 3 files give
        // "1 dossier, 3 fichiers (…)".
        long octets = c.Fichiers.Sum(f => f.Taille);
        lblEtat.Text = $"{c.SousDossiers.Count} dossier{(c.SousDossiers.Count > 1 ? "s" : "")}, " +
                       $"{c.Fichiers.Count} fichier{(c.Fichiers.Count > 1 ? "s" : "")} " +
                       $"({Apparence.Taille(octets)})";
    }
 /// <summary>Normalisation sans accents pour la recherche et le tri : Exemple et exemple, Été et ete et été, é et e sont traités pareil.</summary>
    private static string SansAccents(string s) =>
        new string([.. (s ?? "").Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)])
        .ToLowerInvariant();

    private void Afficher()
    {
        IEnumerable<Element> q = elements;
        string filtre = SansAccents(recherche.Text);
        // In search mode, elements already hold the search results, so the text is not applied
        // again as a local filter.
        if (!modeRecherche && filtre.Length > 0)
            q = q.Where(e => SansAccents(e.Nom).Contains(filtre));

        var comparer = StringComparer.Create(Fr, ignoreCase: true);
        // OrderBy(!EstDossier) puts folders first because false sorts before true; triInverse only
        // reverses the second key, so folders stay on top. Any unknown tri value sorts by name.
        q = tri switch
        {
            "taille" => triInverse ? q.OrderBy(e => !e.EstDossier).ThenByDescending(e => e.Taille) :  q.OrderBy(e => !e.EstDossier).ThenBy(e => e.Taille),
            "date" => triInverse ? q.OrderBy(e => !e.EstDossier).ThenByDescending(e => e.Date) :  q.OrderBy(e => !e.EstDossier).ThenBy(e => e.Date),
            _ => triInverse ? q.OrderBy(e => !e.EstDossier).ThenByDescending(e => e.Nom, comparer) :  q.OrderBy(e => !e.EstDossier).ThenBy(e => e.Nom, comparer),
        };
        var affiches = q.ToList();

        liste.ItemsSource = affiches;
        lblVide.IsVisible = affiches.Count == 0;
        // The empty message depends on whether a filter or search is active, not on whether the
        // folder itself holds items.
        lblVide.Text = filtre.Length > 0 || modeRecherche
            ? "Aucun fichier ne correspond à cette recherche."
            : "Ce dossier est vide.\nGlisse des fichiers ici pour les envoyer.";
        // The buttons are refreshed because replacing ItemsSource can change the selection.
        MettreAJourBoutons();
    }
}
