namespace FondsEcranFacile;

/// <summary>Configuration de Windows Forms, que .NET 6 génère et qu'il faut écrire pour net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
