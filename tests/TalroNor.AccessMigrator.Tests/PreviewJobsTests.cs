/*
 * Drives the main window and the preview end to end. Each test builds a fresh SQLite file with
 * three tables, sets the forms' private controls through reflection, clicks their buttons, and
 * pumps messages until the preview's label or load button shows the work has settled. The Access
 * side reads sample.accdb from the Data folder of the test output.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using TalroNor.AccessMigrator.Core;
using TalroNor.AccessMigrator.Win;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroNor.AccessMigrator.Tests;

/// <summary>
/// Cada trabajo de la ventana principal y de la previsualización, como los une el programa.
/// </summary>
public sealed class PreviewJobsTests : IDisposable
{
	private static readonly string Accdb = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "sample.accdb");
	private readonly string _db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
	private readonly MainForm _main = new();

	public PreviewJobsTests()
	{
		// A WinForms synchronization context on the test thread lets work posted back to it run
		// inside Application.DoEvents during Pump.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		// With Pooling=False, disposing the connection releases the file, so Dispose can delete
		// it.
		using var cn = new SqliteConnection($"Data Source={_db};Pooling=False");
		cn.Open();
		using var cmd = cn.CreateCommand();
		// AUTOINCREMENT on zeta also creates sqlite_sequence, a system table the inspector must
		// hide. "Mis Datos" has a space in its name and holds three rows.
		cmd.CommandText = @"CREATE TABLE zeta(id INTEGER PRIMARY KEY AUTOINCREMENT); CREATE TABLE alfa(x);
			CREATE TABLE ""Mis Datos""(a, b); INSERT INTO ""Mis Datos"" VALUES ('uno', 1), ('dos', 2), ('tres', 3);";
		cmd.ExecuteNonQuery();
	}

	public void Dispose()
	{
		_main.Dispose();
		File.Delete(_db);
	}

	/// <summary>
	/// Reads a private instance field by name; if the field is renamed, GetField returns null and
	/// GetValue fails with a NullReferenceException.
	/// </summary>
	private static T Get<T>(object form, string field) =>
		(T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

	// Bombea mensajes hasta que la condición se cumple y sigue cumpliéndose medio segundo.
	private static void Pump(Func<bool> done)
	{
		var watch = Stopwatch.StartNew();
		// held counts consecutive true checks and resets on any false one, so the loop ends after
		// 50 in a row (about half a second at 10 ms each) or after 30 seconds. A timeout does not
		// fail by itself; the caller's asserts do.
		for (var held = 0; held < 50 && watch.ElapsedMilliseconds < 30000; held = done() ? held + 1 : 0)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	private static string Info(PreviewForm p) => Get<Label>(p, "_lblInfo").Text;

	private static string[] Tables(PreviewForm p) => Get<ComboBox>(p, "_cmbTable").Items.Cast<string>().ToArray();

	private PreviewForm Open(params string[] accdbFiles)
	{
		Get<ListBox>(_main, "_lstAccdb").Items.AddRange(accdbFiles);
		Get<TextBox>(_main, "_txtSqlite").Text = _db;
		_main.Show();
		Get<Button>(_main, "_btnPreview").PerformClick();
		var preview = (PreviewForm)_main.OwnedForms.Single();
		// An empty label, or one starting with "Cargando", means the preview is still loading.
		Pump(() => Info(preview).Length > 0 && !Info(preview).StartsWith("Cargando"));
		return preview;
	}

	private static void UseSqlite(PreviewForm p)
	{
		// Index 1 of the source box is SQLite, which the tests confirm by the database list
		// switching to the .db path.
		Get<ComboBox>(p, "_cmbSource").SelectedIndex = 1;
		Pump(() => Info(p).StartsWith("Tablas"));
	}

	private static DataTable Load(PreviewForm p, string table, int rows)
	{
		Get<ComboBox>(p, "_cmbTable").SelectedItem = table;
		Get<NumericUpDown>(p, "_numRows").Value = rows;
		Get<Button>(p, "_btnLoad").PerformClick();
		// The load button is taken to be disabled while a load runs, so seeing it enabled for half
		// a second marks the end.
		Pump(() => Get<Button>(p, "_btnLoad").Enabled);
		return (DataTable)Get<DataGridView>(p, "_grid").DataSource;
	}

	private static int Filter(PreviewForm p, string text)
	{
		Get<TextBox>(p, "_txtFilter").Text = text;
		// The count is read right after setting the text, with no pumping, so the filter must
		// apply synchronously.
		return Get<DataGridView>(p, "_grid").Rows.Count;
	}

	[Fact]
	public void MainWindowHandsItsFilesDbAndLogToThePreview()
	{
		var preview = Open(Accdb);
		// The preview's database list mirrors the main window's files, and the schema read was
		// logged into the main window's log box.
		Assert.Equal(new[] { Accdb }, Get<ComboBox>(preview, "_cmbDb").Items.Cast<string>());
		Assert.Contains("Leyendo esquema de " + Accdb, Get<TextBox>(_main, "_log").Text);

		UseSqlite(preview);
		Assert.Equal(new[] { _db }, Get<ComboBox>(preview, "_cmbDb").Items.Cast<string>());
	}

	[Fact]
	public void AccessUserTablesAreListedOnceEach()
	{
		var preview = Open(Accdb);
		Assert.Equal(new[] { "Clientes", "Detalle Pedidos" }, Tables(preview));
		Assert.Equal("Tablas: 2", Info(preview));
	}

	[Fact]
	public void SqliteUserTablesAreListedSorted()
	{
		var preview = Open();
		UseSqlite(preview);
		// The expected order is case-insensitive, with alfa before "Mis Datos", unlike the binary
		// ORDER BY in the inspector's query, which puts the capital M first.
		Assert.Equal(new[] { "alfa", "Mis Datos", "zeta" }, Tables(preview));
	}

	[Fact]
	public void AccessRowsLoadWithinFilasAndLogToBothWindows()
	{
		var preview = Open(Accdb);
		var dt = Load(preview, "Clientes", 3);
		Assert.Equal(new[] { "Id", "Nombre", "Ciudad", "Saldo", "Notas" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
		Assert.Equal("Clientes: 3 filas (mostradas) | 5 columnas", Info(preview));
		Assert.Contains("Access: leyendo", Get<TextBox>(_main, "_log").Text);
	}

	[Fact]
	public void SqliteRowsLoadWithinFilas()
	{
		var preview = Open();
		UseSqlite(preview);
		var dt = Load(preview, "Mis Datos", 2);
		Assert.Equal(new object[] { "uno", 1L }, dt.Rows[0].ItemArray);
		Assert.Equal("Mis Datos: 2 filas (mostradas) | 2 columnas", Info(preview));
	}

	[Fact]
	public void FilterKeepsRowsContainingTheText()
	{
		var preview = Open(Accdb);
		Load(preview, "Clientes", 10);
		// Of the rows loaded from Clientes, two contain Madrid, and the empty filter brings back
		// all four.
		Assert.Equal(2, Filter(preview, "Madrid"));
		Assert.Equal(4, Filter(preview, ""));
	}

	[Fact]
	public void FilterTakesQuotesBracketsAndWildcardsLiterally()
	{
		var preview = Open(Accdb);
		Load(preview, "Detalle Pedidos", 10);
		// Brackets, percent, asterisk and apostrophe are matched as plain text: [M4] and % each
		// occur in one row, * and ' in none.
		Assert.Equal(1, Filter(preview, "[M4]"));
		Assert.Equal(1, Filter(preview, "%"));
		Assert.Equal(0, Filter(preview, "*"));
		Assert.Equal(0, Filter(preview, "'"));
	}

	[Fact]
	public void FullCellValueIsReadWhole()
	{
		// Reads one row directly, without the forms; the note holds spaces, a semicolon and an
		// accented letter and must come back unchanged.
		var dt = DataPreviewer.ReadAccessTable(Accdb, "Clientes", 1, _ => { });
		Assert.Equal("Cliente desde 2019; prefiere contacto por correo electrónico y factura mensual.", dt.Rows[0]["Notas"]);
	}

	[Fact]
	public void RecargarShowsFilesAddedMeanwhile()
	{
		var preview = Open(Accdb);
		var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".accdb");
		File.Copy(Accdb, copy);
		// The file is added after the preview opened, so Recargar must fetch the list again
		// through the delegate to show it.
		Get<ListBox>(_main, "_lstAccdb").Items.Add(copy);
		Get<Button>(preview, "_btnReload").PerformClick();
		Pump(() => Info(preview).StartsWith("Tablas"));
		Assert.Equal(new[] { Accdb, copy }, Get<ComboBox>(preview, "_cmbDb").Items.Cast<string>());
		File.Delete(copy);
	}

	[Fact]
	public void NoAccdbOrNoDbGivesTheFormsMessage()
	{
		var preview = Open();
		Assert.Equal("Añade algún .accdb en la ventana principal para previsualizar.", Info(preview));

		// The path is cleared after the preview opened and the message still appears, because the
		// reload reads the path through the delegate. Pump(() => true) only lets messages run for
		// about half a second.
		Get<TextBox>(_main, "_txtSqlite").Text = "";
		Get<ComboBox>(preview, "_cmbSource").SelectedIndex = 1;
		Get<Button>(preview, "_btnReload").PerformClick();
		Pump(() => true);
		Assert.Equal("Selecciona un .db de TalroNor en la ventana principal para previsualizar.", Info(preview));
	}

	[Fact]
	public void UnknownTableOrMissingFileThrows()
	{
		var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".accdb");
		Assert.ThrowsAny<Exception>(() => DataPreviewer.ReadAccessTable(Accdb, "Nope", 1, _ => { }));
		Assert.ThrowsAny<Exception>(() => DataPreviewer.ReadSqliteTable(_db, "Nope", 1, _ => { }));
		Assert.ThrowsAny<Exception>(() => AccessSchemaInspector.Inspect(missing, null));
		Assert.ThrowsAny<Exception>(() => SqliteSchemaInspector.GetTablesAndColumns(missing));
	}
}
