/*
 * Builds a preview image for each wallpaper folder under contenu/fonds that holds an info.json. A
 * borderless, topmost 960x540 form hosts a WebView2. Once the form is shown, its handler maps the
 * content folder to a virtual host. It then loads each wallpaper page with apercu=1, waits for
 * navigation plus a fixed delay, and saves a JPEG capture as apercu.jpg beside the page. On any
 * exception the error text goes to apercus-erreur.txt. Closing the form ends Application.Run, so
 * Fabriquer returns only after the loop finishes or fails.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FondsEcranFacile;

/// <summary>
/// Génère l'aperçu (apercu.jpg) de chaque fond du dossier qui a un info.json :
/// la page du fond est chargée, puis capturée après quelques secondes.
/// </summary>
internal static class Apercus
{
    public static void Fabriquer(string contenu)
    {
        // The client size sets the capture resolution, because the docked webview fills it.
        using var fenetre = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new System.Drawing.Point(0, 0),
            ClientSize = new System.Drawing.Size(960, 540),
            ShowInTaskbar = false,
            TopMost = true,
        };
        var vue = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = System.Drawing.Color.Black,
        };
        fenetre.Controls.Add(vue);

        fenetre.Shown += async (_, _) =>
        {
            try
            {
                var environnement = await Moteur.Environnement(Path.Combine(
                    Path.GetTempPath(), "FondsEcranFacile-apercus"));
                await vue.EnsureCoreWebView2Async(environnement);
                vue.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    Dossiers.Hote, contenu, CoreWebView2HostResourceAccessKind.Allow);

                foreach (var dossier in Directory.GetDirectories(Path.Combine(contenu, "fonds")))
                {
                    // Folders without info.json get no preview.
                    if (!File.Exists(Path.Combine(dossier, "info.json"))) { continue; }
                    var id = Path.GetFileName(dossier);

                    // The task completes on the first NavigationCompleted, whether the load
                    // succeeded or not.
                    var fini = new TaskCompletionSource();
                    void quandPrete(object _, CoreWebView2NavigationCompletedEventArgs a) => fini.TrySetResult();
                    vue.CoreWebView2.NavigationCompleted += quandPrete;
                    vue.CoreWebView2.Navigate(Dossiers.Adresse("fonds/" + id + "/index.html?apercu=1"));
                    await fini.Task;
                    // Unsubscribing keeps the handlers of earlier pages from piling up on the
                    // shared webview.
                    vue.CoreWebView2.NavigationCompleted -= quandPrete;
                    // Leaves time for the page to draw its animation before the capture.
                    await Task.Delay(3500);

                    // File.Create overwrites any existing preview.
                    using var flux = File.Create(Path.Combine(dossier, "apercu.jpg"));
                    await vue.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, flux);
                }
            }
            catch (Exception e)
            {
                // The first failure ends the whole loop; previews already written stay.
                File.WriteAllText(Path.Combine(contenu, "apercus-erreur.txt"), e.ToString());
            }
            fenetre.Close();
        };

        Application.Run(fenetre);
    }
}
