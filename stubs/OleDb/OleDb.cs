// Stand-in (sustituto) de System.Data.OleDb para Linux/Mono: el proveedor ACE OLE DB de
// Microsoft solo existe en Windows. Solo los miembros que usa Core, con los mismos nombres;
// el trabajo lo hace mdbtools (mdb-tables, mdb-sql). Se compila solo fuera de Windows.
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace System.Data.OleDb;

internal static class OleDbSchemaGuid
{
	public static readonly Guid Tables = Guid.NewGuid();
}

internal sealed class OleDbConnection : IDisposable
{
	public OleDbConnection(string connectionString) =>
		DataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];

	internal string DataSource { get; }

	public void Open()
	{
		if (!File.Exists(DataSource))
			throw new FileNotFoundException("No se encuentra la base de datos.", DataSource);
	}

	// Solo TABLE_TYPE = "TABLE": mdb-tables sin -S omite las tablas de sistema.
	public DataTable GetOleDbSchemaTable(Guid schema, object?[] restrictions)
	{
		// The schema and restrictions are ignored and only TABLE_NAME is filled, unlike OLE DB,
		// which filters by both and returns more columns.
		var dt = new DataTable();
		dt.Columns.Add("TABLE_NAME");
		foreach (var name in Run("mdb-tables", $"-1 \"{DataSource}\"", null).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
			dt.Rows.Add(name);
		return dt;
	}

	internal static string Run(string tool, string arguments, string? input)
	{
		var info = new ProcessStartInfo(tool, arguments)
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = Encoding.UTF8
		};
		using var p = Process.Start(info)!;
		if (input != null)
		{
			var bytes = Encoding.UTF8.GetBytes(input);
			p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
		}
		p.StandardInput.Close();
		var error = p.StandardError.ReadToEndAsync();
		var output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		if (p.ExitCode != 0 || error.Result.Trim().Length > 0)
			throw new InvalidOperationException($"{tool}: {error.Result.Trim()}");
		return output;
	}

	public void Dispose() { }
}

internal sealed class OleDbDataAdapter : IDisposable
{
	private const char Delimiter = '\u001f';
	private readonly string _sql;
	private readonly OleDbConnection _connection;

	public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
	{
		_sql = selectCommandText;
		_connection = selectConnection;
	}

	// mdb-sql -P -F imprime una línea en blanco, la cabecera y una línea por fila.
	public int Fill(DataTable dataTable)
	{
		var output = OleDbConnection.Run("mdb-sql", $"-P -F -d {Delimiter} \"{_connection.DataSource}\"", _sql);
		var lines = output.TrimStart('\n').Split('\n');
		foreach (var column in lines[0].Split(Delimiter))
			dataTable.Columns.Add(column);
		for (var i = 1; i < lines.Length; i++)
			if (lines[i].Length > 0)
				dataTable.Rows.Add(lines[i].Split(Delimiter));
		return dataTable.Rows.Count;
	}

	public void Dispose() { }
}
