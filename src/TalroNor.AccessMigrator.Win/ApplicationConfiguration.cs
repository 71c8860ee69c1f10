using System.Windows.Forms;

namespace TalroNor.AccessMigrator.Win;

/// <summary>
/// En .NET Framework no se genera ApplicationConfiguration: hace lo mismo que la generada.
/// </summary>
internal static class ApplicationConfiguration
{
	/// <summary>
	/// Call this before any form is created; SetCompatibleTextRenderingDefault throws once a window
	/// exists.
	/// </summary>
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
	}
}
