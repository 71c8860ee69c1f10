/*
 * Main window that gathers Access file paths and one SQLite path through file dialogs and opens
 * preview windows fed from them. The preview gets delegates rather than copies, so it reads the
 * list and path as they stand each time it calls them, and it gets this form as its logger. Info
 * can be called from any thread and always writes on the UI thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalroNor.AccessMigrator.Core;

namespace TalroNor.AccessMigrator.Win;

/// <summary>
/// Ventana principal: reúne los .accdb, elige el .db de TalroNor y abre la previsualización.
/// </summary>
public sealed class MainForm : Form, ILogger
{
	private readonly ListBox _lstAccdb;
	private readonly TextBox _txtSqlite;
	private readonly Button _btnPreview;
	private readonly TextBox _log;

	public MainForm()
	{
		Text = "TalroNor - Access Migrator";
		Width = 900;
		Height = 640;
		StartPosition = FormStartPosition.CenterScreen;

		// Two columns, one stretching and one 170 pixels wide for the buttons, and four rows: the
		// file list and the log share the leftover height equally, with fixed rows between them
		// for the SQLite path and the preview button.
		var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(12) };
		root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
		Controls.Add(root);

		_lstAccdb = new ListBox { IntegralHeight = false, Dock = DockStyle.Fill, HorizontalScrollbar = true };
		root.Controls.Add(new GroupBox { Text = "Archivos Access (.accdb)", Dock = DockStyle.Fill, Controls = { _lstAccdb } }, 0, 0);
		var btnAddAccdb = new Button { Text = "Añadir .accdb...", Dock = DockStyle.Top, Height = 32 };
		root.Controls.Add(btnAddAccdb, 1, 0);

		_txtSqlite = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
		root.Controls.Add(_txtSqlite, 0, 1);
		var btnPickSqlite = new Button { Text = "Elegir .db TalroNor...", Dock = DockStyle.Fill };
		root.Controls.Add(btnPickSqlite, 1, 1);

		_btnPreview = new Button { Text = "Previsualizar registros...", Dock = DockStyle.Fill };
		root.Controls.Add(_btnPreview, 1, 2);

		_log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, ReadOnly = true, Font = new System.Drawing.Font("Consolas", 10) };
		root.Controls.Add(_log, 0, 3);
		root.SetColumnSpan(_log, 2);

		btnAddAccdb.Click += (_, _) => AddAccdbFiles();
		btnPickSqlite.Click += (_, _) => PickSqlite();
		// Each click opens a new modeless preview owned by this form, and earlier previews stay
		// open.
		_btnPreview.Click += (_, _) =>
			new PreviewForm(() => _lstAccdb.Items.Cast<string>().ToArray(), () => _txtSqlite.Text, this).Show(this);
	}

	public void Info(string message)
	{
		// Messages that arrive after the window is gone are dropped; calls from other threads are
		// posted and rerun on the UI thread.
		if (IsDisposed) return;
		if (InvokeRequired)
			BeginInvoke(new Action(() => Info(message)));
		else
			_log.AppendText(message + Environment.NewLine);
	}

	private void AddAccdbFiles()
	{
		using var dlg = new OpenFileDialog { Filter = "Access (*.accdb)|*.accdb", Multiselect = true };
		if (dlg.ShowDialog(this) != DialogResult.OK) return;
		// Files are appended, so choosing the same file twice lists it twice; a cancelled dialog
		// changes nothing.
		_lstAccdb.Items.AddRange(dlg.FileNames);
	}

	private void PickSqlite()
	{
		using var dlg = new OpenFileDialog { Filter = "TalroNor SQLite (*.db)|*.db" };
		if (dlg.ShowDialog(this) != DialogResult.OK) return;
		_txtSqlite.Text = dlg.FileName;
	}
}
