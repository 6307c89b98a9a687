/*
 * Runs the program as a tray application. The constructor first creates a hidden message window,
 * which serves as Invoqueur and is handed to Moteur. It then builds the tray menu, wired to the
 * engine and to Montrer and Quitter. Engine start-up is deferred with BeginInvoke so that it runs
 * once the message loop is pumping. The hidden window also catches the TaskbarCreated broadcast to
 * restore the icon and notify the engine after Explorer restarts. Quitter hides the icon, closes
 * the main window, disposes the engine and ends the loop.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FondsEcranFacile;

/// <summary>Application en arrière-plan : icône de notification et moteur des fonds animés.</summary>
internal class Contexte : ApplicationContext
{
    private readonly Moteur moteur;
    private readonly NotifyIcon icone;
    private readonly ToolStripMenuItem itemPause;
    /// <summary>
    /// Null until first shown; rebuilt once disposed.
    /// </summary>
    private FenetrePrincipale? fenetre;
    private readonly FenetreMessages messages;

    /// <summary>Permet d'ordonnancer du travail depuis n'importe quel fil.</summary>
    public Control Invoqueur { get; }

    /// <summary>Charge l'icône du programme depuis la ressource intégrée.</summary>
    public static Icon Logo()
    {
        using var flux = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("logo.ico");
        // Falls back to the generic application icon when the resource is absent.
        return flux != null ? new Icon(flux) : SystemIcons.Application;
    }

    public Contexte(bool cache)
    {
        // Must exist before the engine, which receives it.
        messages = new FenetreMessages(this);
        Invoqueur = messages;
        moteur = new Moteur(messages);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Fonds d'écran Facile", null, (_, _) => Montrer());
        // The handler flips the current state; the label change comes from the Change subscription
        // below.
        itemPause = new ToolStripMenuItem("Mettre en pause", null, (_, _) =>
            moteur.BasculerPause(!moteur.PauseManuelle));
        menu.Items.Add(itemPause);
        menu.Items.Add("Retirer le fond animé", null, async (_, _) => await moteur.Retirer("tous"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => Quitter());

        icone = new NotifyIcon
        {
            Icon = Logo(),
            Text = "Fonds d'écran Facile",
            ContextMenuStrip = menu,
            Visible = true,
        };
        icone.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) { Montrer(); } };

        moteur.Change += () => itemPause.Text =
            moteur.PauseManuelle ? "Reprendre l'animation" : "Mettre en pause";

        // Démarrage différé : l'environnement WebView2 doit s'exécuter sur le fil d'interface.
        messages.BeginInvoke(new Action(async () =>
        {
            // A start failure only shows a message; the program stays in the tray.
            try
            {
                await moteur.Demarrer();
            }
            catch (Exception e)
            {
                MessageBox.Show(
                    "WebView2 (le moteur d'affichage de Microsoft Edge) est introuvable ou ne démarre pas.\n\n" + e.Message,
                    "Fonds d'écran Facile", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // When cache is true the program starts with only the tray icon.
            if (!cache) { Montrer(); }
        }));
    }

    public void Montrer()
    {
        // An existing window is reused, shown and restored rather than duplicated.
        if (fenetre == null || fenetre.IsDisposed)
        {
            fenetre = new FenetrePrincipale(moteur, Quitter);
            fenetre.Show();
        }
        else
        {
            if (!fenetre.Visible) { fenetre.Show(); }
            if (fenetre.WindowState == FormWindowState.Minimized) { fenetre.WindowState = FormWindowState.Normal; }
            fenetre.Activate();
        }
    }

    public void Quitter()
    {
        // Hiding the icon first removes it from the notification area before the loop ends.
        icone.Visible = false;
        fenetre?.Fermer();
        moteur.Dispose();
        ExitThread();
    }

    /// <summary>
    /// L'explorateur (et avec lui l'icône de la barre des tâches) redémarre.
    /// L'ancienne icône est orpheline : il faut la recréer.
    /// </summary>
    public void ExplorateurRedemarre()
    {
        // Turning visibility off and on registers the icon again with the new taskbar.
        icone.Visible = false;
        icone.Visible = true;
        moteur.ExplorateurRedemarre();
    }

    /// <summary>Fenêtre cachée qui sert de réceptacle pour renvoyer du travail au fil d'interface.</summary>
    private class FenetreMessages : Form
    {
        private readonly Contexte ctx;
        private readonly uint msgBarre = RegisterWindowMessage("TaskbarCreated");

        public FenetreMessages(Contexte c)
        {
            ctx = c;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(1, 1);
            // Reading Handle forces the window to be created, so BeginInvoke works and broadcasts
            // arrive even though the window is never shown.
            _ = Handle;
        }

        /// <summary>
        /// Keeps the window hidden even if Show is called.
        /// </summary>
        protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

        protected override void WndProc(ref Message m)
        {
            // The registered identifier is a uint, so the unchecked cast lets it be compared with
            // Message.Msg.
            if (m.Msg == unchecked((int)msgBarre)) { ctx.ExplorateurRedemarre(); }
            base.WndProc(ref m);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string s);
    }
}
