// Stand-in for WebView2, Edge's renderer, which does not run on this machine. It renders
// nothing: a view paints the address that it shows, and writes on standard output what the
// program asks of the page ("navigate <address>", "message <json>", "script <script>"). Each line
// read from standard input is handed, on the UI thread, to the views that listen as a message
// posted by their page, so each job of the main window can be run by typing that message.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        private static readonly List<CoreWebView2> vues = new List<CoreWebView2>();
        private static Thread lecteur;
        private readonly Control controle;

        internal CoreWebView2(Control controle)
        {
            this.controle = controle;
            lock (vues)
            {
                vues.Add(this);
                if (lecteur == null)
                {
                    lecteur = new Thread(Lire) { IsBackground = true };
                    lecteur.Start();
                }
            }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>L'adresse montrée.</summary>
        internal string Source { get; private set; } = "about:blank";
        public Dictionary<string, string> HostNameMappings { get; } = new Dictionary<string, string>();
        public List<string> DocumentScripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here, while WebView2 uses it to decide what pages may
            // load from the mapped folder.
            HostNameMappings[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentScripts.Add(javaScript);
            return Task.FromResult((DocumentScripts.Count - 1).ToString());
        }

        public void Navigate(string uri)
        {
            Source = uri;
            controle.Invalidate();
            Console.WriteLine("navigate " + uri);
            SurLeFil(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine("message " + webMessageAsJson);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            // Runs nothing and always gives the JSON text null, unlike WebView2, which runs the
            // script and gives its result as JSON.
            return Task.FromResult("null");
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // Draws the control itself, which shows only the address, not a rendered page as
            // WebView2 captures.
            using (var image = new Bitmap(Math.Max(1, controle.Width), Math.Max(1, controle.Height)))
            {
                controle.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg
                    ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        /// <summary>Remet à la vue, sur son fil d'interface, un message posté par sa page.</summary>
        public void RecevoirDeLaPage(string json)
        {
            SurLeFil(() => WebMessageReceived?.Invoke(this,
                new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json }));
        }

        private void SurLeFil(Action action)
        {
            if (controle.IsHandleCreated) controle.BeginInvoke(action);
            else action();
        }

        /// <summary>Chaque ligne de l'entrée standard va aux vues qui écoutent leur page.</summary>
        private static void Lire()
        {
            string ligne;
            while ((ligne = Console.In.ReadLine()) != null)
            {
                if (ligne.Trim().Length == 0) continue;
                lock (vues)
                {
                    vues.RemoveAll(v => v.controle.IsDisposed);
                    foreach (var v in vues)
                        if (v.WebMessageReceived != null)
                        {
                            try { v.RecevoirDeLaPage(ligne); }
                            catch (InvalidOperationException) { }
                        }
                }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle,
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak
                | TextFormatFlags.NoPrefix);
        }
    }
}
