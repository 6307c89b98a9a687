/*
 * Starts the program as a single instance. The "/apercus" argument only builds previews and exits.
 * A later launch signals the running instance through a named event and quits. The first instance
 * prepares its folders and runs the context, while a background thread turns each signal into a
 * Montrer call on the UI thread.
 */
using System.Threading;

namespace FondsEcranFacile;

static class Program
{
    const string NomMutex = "FondsEcranFacile-unique";
    const string NomSignal = "FondsEcranFacile-montrer";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        if (args.Length == 2 && args[0] == "/apercus")
        {
            Apercus.Fabriquer(args[1]);
            return;
        }

        // The mutex is held until Main returns, so "premiere" is false for any launch made while
        // this instance runs.
        using var mutex = new Mutex(true, NomMutex, out bool premiere);

        if (!premiere)
        {
            // If the event does not exist yet, OpenExisting throws and this launch exits silently.
            try
            {
                using var signal = EventWaitHandle.OpenExisting(NomSignal);
                signal.Set();
            }
            catch { }
            return;
        }

        // AutoReset makes each Set release exactly one WaitOne, so one signal gives one Montrer
        // call.
        using var signalServeur = new EventWaitHandle(false, EventResetMode.AutoReset, NomSignal);

        try
        {
            Dossiers.Preparer();
        }
        catch (Exception e)
        {
            MessageBox.Show("Impossible de préparer la bibliothèque de fonds :\n" + e.Message,
                "Fonds d'écran Facile", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // "/cache" matches in any position and in any letter case.
        bool monterCache = args.Any(a => a.Equals("/cache", StringComparison.OrdinalIgnoreCase));
        var contexte = new Contexte(monterCache);

        // Un jeton arrivant en silence rouvre l'application au premier plan.
        new Thread(() =>
        {
            while (signalServeur.WaitOne())
            {
                // BeginInvoke queues Montrer on the UI thread. If it throws, the listening loop
                // ends.
                try { contexte.Invoqueur.BeginInvoke(new Action(contexte.Montrer)); }
                catch { break; }
            }
        })
        { IsBackground = true }.Start();

        Application.Run(contexte);
    }
}
