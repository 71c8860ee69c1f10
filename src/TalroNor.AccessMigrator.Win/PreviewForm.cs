/*
 * Lets the user pick an Access or SQLite file supplied by the host's callbacks, list its tables,
 * load a capped number of rows into a read-only grid and filter them by text. Changing the source
 * refills the database list, and selecting a database refills the table list through its change
 * handler. Schema reads and row loads run on the thread pool; only values captured from controls
 * beforehand are used there, and results are bound back on the UI thread after the await.
 * Worker-thread log messages reach the log box through UiLog, which marshals to the UI thread.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalroNor.AccessMigrator.Core;

namespace TalroNor.AccessMigrator.Win;

/// <summary>
/// Ventana de previsualización:
/// - Muestra tablas de .accdb y .db (SQLite).
/// - Limita la carga a N filas para evitar bloqueos.
/// </summary>
public sealed class PreviewForm : Form
{
	/// <summary>
	/// Host callbacks are read again on every reload, so the lists follow the main window's current
	/// selection rather than a snapshot taken at construction.
	/// </summary>
	private readonly Func<string[]> _getAccdbFiles;
	private readonly Func<string> _getSqlitePath;
	private readonly ILogger? _hostLog;

	private readonly ComboBox _cmbSource;
	private readonly ComboBox _cmbDb;
	private readonly ComboBox _cmbTable;
	private readonly NumericUpDown _numRows;
	private readonly TextBox _txtFilter;
	private readonly Button _btnReload;
	private readonly Button _btnLoad;
	private readonly Label _lblInfo;
	private readonly DataGridView _grid;
	private readonly TextBox _log;

	public PreviewForm(Func<string[]> getAccdbFiles, Func<string> getSqlitePath, ILogger? log = null)
	{
		_getAccdbFiles = getAccdbFiles ?? throw new ArgumentNullException(nameof(getAccdbFiles));
		_getSqlitePath = getSqlitePath ?? throw new ArgumentNullException(nameof(getSqlitePath));
		_hostLog = log;

		Text = "TalroNor - Preview de registros (Access/SQLite)";
		Width = 1100;
		Height = 760;
		StartPosition = FormStartPosition.CenterParent;

		var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
		Controls.Add(root);

		// Top panel
		var topPanel = new GroupBox { Text = "Selecciona origen, tabla y carga registros", Dock = DockStyle.Fill, Padding = new Padding(10) };
		var topLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2 };
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
		topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
		topLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
		topLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
		topPanel.Controls.Add(topLayout);

		topLayout.Controls.Add(new Label { Text = "Origen", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
		_cmbSource = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		_cmbSource.Items.AddRange(new object[] { "Access (.accdb)", "SQLite (.db)" });
		// Set before the event handlers are attached below, so this does not trigger a reload
		// during construction.
		_cmbSource.SelectedIndex = 0;
		topLayout.Controls.Add(_cmbSource, 1, 0);

		topLayout.Controls.Add(new Label { Text = "BD", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 2, 0);
		_cmbDb = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		topLayout.Controls.Add(_cmbDb, 3, 0);
		topLayout.SetColumnSpan(_cmbDb, 1);

		topLayout.Controls.Add(new Label { Text = "Tabla", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 4, 0);
		_cmbTable = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		topLayout.Controls.Add(_cmbTable, 5, 0);

		topLayout.Controls.Add(new Label { Text = "Filas", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 6, 0);
		_numRows = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 1, Maximum = 1000000, Value = 10 };
		topLayout.Controls.Add(_numRows, 7, 0);

		topLayout.Controls.Add(new Label { Text = "Filtro", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
		_txtFilter = new TextBox { Dock = DockStyle.Fill };
		topLayout.Controls.Add(_txtFilter, 1, 1);
		topLayout.SetColumnSpan(_txtFilter, 5);

		_btnReload = new Button { Text = "Recargar", Dock = DockStyle.Fill };
		topLayout.Controls.Add(_btnReload, 6, 1);
		_btnLoad = new Button { Text = "Cargar", Dock = DockStyle.Fill };
		topLayout.Controls.Add(_btnLoad, 7, 1);

		root.Controls.Add(topPanel, 0, 0);

		// Grid
		var gridPanel = new Panel { Dock = DockStyle.Fill };
		_grid = new DataGridView
		{
			Dock = DockStyle.Fill,
			ReadOnly = true,
			AllowUserToAddRows = false,
			AllowUserToDeleteRows = false,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
			SelectionMode = DataGridViewSelectionMode.CellSelect,
			MultiSelect = true
		};
		// Header double-clicks report a negative row or column index, which ShowFullCellValue
		// ignores.
		_grid.CellDoubleClick += (_, e) => ShowFullCellValue(e.RowIndex, e.ColumnIndex);
		gridPanel.Controls.Add(_grid);
		root.Controls.Add(gridPanel, 0, 1);

		// Log panel
		var logPanel = new GroupBox { Text = "Estado / Log", Dock = DockStyle.Fill, Padding = new Padding(10) };
		var logLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
		logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
		logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		logPanel.Controls.Add(logLayout);

		_lblInfo = new Label { Dock = DockStyle.Fill, Text = "Listo.", AutoSize = false };
		logLayout.Controls.Add(_lblInfo, 0, 0);

		_log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, ReadOnly = true, Font = new System.Drawing.Font("Consolas", 10) };
		logLayout.Controls.Add(_log, 0, 1);

		root.Controls.Add(logPanel, 0, 2);

		// Events
		_cmbSource.SelectedIndexChanged += async (_, _) => await ReloadDbListAsync();
		_cmbDb.SelectedIndexChanged += async (_, _) => await ReloadTablesAsync();
		_btnReload.Click += async (_, _) =>
		{
			await ReloadDbListAsync();
			await ReloadTablesAsync();
		};
		_btnLoad.Click += async (_, _) => await LoadPreviewAsync();
		_txtFilter.TextChanged += (_, _) => ApplyFilterSafe();

		// The first lists are loaded once the form is shown rather than in the constructor, so
		// MessageBox errors have a visible owner window.
		Shown += async (_, _) =>
		{
			await ReloadDbListAsync();
			await ReloadTablesAsync();
		};
	}

	/// <summary>
	/// Passed to DataPreviewer as its log callback, so it may run on a worker thread; BeginInvoke
	/// posts the append to the UI thread without blocking the reader.
	/// </summary>
	private void UiLog(string message)
	{
		try
		{
			if (IsDisposed) return;

			if (InvokeRequired)
				BeginInvoke(new Action(() =>
				{
					_log.AppendText(message + Environment.NewLine);
					_hostLog?.Info(message);
				}));
			else
			{
				_log.AppendText(message + Environment.NewLine);
				_hostLog?.Info(message);
			}
		}
		catch
		{
			// si el host fue cerrado, ignorar
		}
	}

	/// <summary>
	/// Runs synchronously despite its signature; the async form only lets it share the awaiting
	/// event handlers with ReloadTablesAsync.
	/// </summary>
	private async Task ReloadDbListAsync()
	{
		var sourceIndex = _cmbSource.SelectedIndex;

		_cmbDb.Items.Clear();
		_cmbTable.Items.Clear();
		_grid.DataSource = null;
		_lblInfo.Text = "";

		if (sourceIndex == 0)
		{
			// A null result from the callback is treated as an empty list, and paths that no
			// longer exist on disk are dropped.
			var files = _getAccdbFiles() ?? Array.Empty<string>();
			foreach (var f in files.Where(File.Exists))
				_cmbDb.Items.Add(f);

			if (_cmbDb.Items.Count == 0)
				_lblInfo.Text = "Añade algún .accdb en la ventana principal para previsualizar.";
		}
		else
		{
			var p = _getSqlitePath();
			if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
				_cmbDb.Items.Add(p);
			else
				_lblInfo.Text = "Selecciona un .db de TalroNor en la ventana principal para previsualizar.";
		}

		// Clearing the items reset SelectedIndex to -1, so setting 0 here always raises
		// SelectedIndexChanged, which runs ReloadTablesAsync.
		if (_cmbDb.Items.Count > 0)
			_cmbDb.SelectedIndex = 0;

		await Task.CompletedTask;
	}

	private async Task ReloadTablesAsync()
	{
		_cmbTable.Items.Clear();
		_grid.DataSource = null;
		if (_cmbDb.Items.Count == 0) return;

		var db = _cmbDb.SelectedItem?.ToString();
		if (string.IsNullOrWhiteSpace(db) || !File.Exists(db))
		{
			_lblInfo.Text = "Selecciona un archivo válido.";
			return;
		}

		// Captured on the UI thread because the worker lambda below must not read WinForms
		// controls.
		var sourceIndex = _cmbSource.SelectedIndex;
		_lblInfo.Text = "Cargando tablas...";

		try
		{
			var tables = await Task.Run(() =>
			{
				if (sourceIndex == 0)
				{
					var schema = AccessSchemaInspector.Inspect(db, _hostLog);
					return schema.Tables.Select(t => t.Name).ToArray();
				}
				else
				{
					var map = SqliteSchemaInspector.GetTablesAndColumns(db);
					// SQLite names are sorted case-insensitively; Access names keep the order the
					// inspector returns.
					return map.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
				}
			});

			// Cleared again just before filling because overlapping reloads (the combo handler
			// plus Shown or Recargar) can both reach this point; each replaces the list instead of
			// appending duplicates.
			_cmbTable.Items.Clear();
			foreach (var t in tables) _cmbTable.Items.Add(t);

			if (_cmbTable.Items.Count > 0)
				_cmbTable.SelectedIndex = 0;

			_lblInfo.Text = $"Tablas: {_cmbTable.Items.Count}";
		}
		catch (Exception ex)
		{
			_lblInfo.Text = "Error al cargar tablas.";
			MessageBox.Show(this, ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	private async Task LoadPreviewAsync()
	{
		var db = _cmbDb.SelectedItem?.ToString();
		if (string.IsNullOrWhiteSpace(db) || !File.Exists(db))
		{
			MessageBox.Show(this, "Selecciona un archivo válido", "Falta archivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		var table = _cmbTable.SelectedItem?.ToString();
		if (string.IsNullOrWhiteSpace(table))
		{
			MessageBox.Show(this, "Selecciona una tabla", "Falta tabla", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		var sourceIndex = _cmbSource.SelectedIndex;
		// The spinner's maximum of 1,000,000 fits in an int, so the cast cannot overflow.
		var maxRows = (int)_numRows.Value;

		// Disabled so a second load cannot start while one is running; the finally block
		// re-enables it even after an error.
		_btnLoad.Enabled = false;
		_lblInfo.Text = "Cargando...";

		try
		{
			var dt = await Task.Run(() =>
			{
				return sourceIndex == 0
					? DataPreviewer.ReadAccessTable(db, table, maxRows, UiLog)
					: DataPreviewer.ReadSqliteTable(db, table, maxRows, UiLog);
			});

			_grid.DataSource = dt;
			// N0 adds culture-specific group separators, e.g. 12345 rows shows as "12,345" in an
			// English culture.
			_lblInfo.Text = $"{table}: {dt.Rows.Count:N0} filas (mostradas) | {dt.Columns.Count:N0} columnas";
			// Reapplied so text already in the filter box also narrows the newly loaded table.
			ApplyFilterSafe();
		}
		catch (Exception ex)
		{
			_grid.DataSource = null;
			_lblInfo.Text = "ERROR: " + ex.Message;
			MessageBox.Show(this, ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		finally
		{
			_btnLoad.Enabled = true;
		}
	}

	private void ShowFullCellValue(int rowIndex, int colIndex)
	{
		try
		{
			if (rowIndex < 0 || colIndex < 0) return;
			var val = _grid.Rows[rowIndex].Cells[colIndex].Value?.ToString() ?? "";
			if (!string.IsNullOrEmpty(val))
				MessageBox.Show(this, val, "Valor completo", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		catch { }
	}

	/// <summary>
	/// Exceptions from building or applying the filter expression are swallowed so typing never
	/// raises an error while the text is incomplete.
	/// </summary>
	private void ApplyFilterSafe()
	{
		try { ApplyFilter(); } catch { }
	}

	/// <summary>
	/// Builds a DataView RowFilter that keeps a row when any column, converted to string, contains
	/// the filter text; an empty or blank filter clears the view.
	/// </summary>
	private void ApplyFilter()
	{
		if (_grid.DataSource is not DataTable dt) return;

		var f = _txtFilter.Text?.Trim();
		if (string.IsNullOrWhiteSpace(f))
		{
			dt.DefaultView.RowFilter = string.Empty;
			return;
		}

		var sb = new StringBuilder();
		// Single quotes are doubled for the string literal and [ ] * % are bracketed so LIKE
		// treats them literally, e.g. "50%" becomes "50[%]", giving LIKE '%50[%]%', and "O'Hara"
		// becomes "O''Hara".
		foreach (var ch in f.Replace("'", "''"))
			sb.Append(ch is '[' or ']' or '*' or '%' ? "[" + ch + "]" : ch.ToString());
		var safe = sb.ToString();
		// One condition per column, joined with OR below, e.g. columns A and B give "Convert([A],
		// 'System.String') LIKE '%x%' OR Convert([B], 'System.String') LIKE '%x%'".
		var parts = dt.Columns.Cast<DataColumn>()
			.Select(c => $"Convert([{c.ColumnName}], 'System.String') LIKE '%{safe}%'");

		dt.DefaultView.RowFilter = string.Join(" OR ", parts);
	}
}
