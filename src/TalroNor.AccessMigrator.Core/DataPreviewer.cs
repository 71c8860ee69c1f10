/*
 * Reads up to a given number of rows of one table into a detached DataTable, either from Access
 * through OLE DB or from SQLite through a read-only connection. The request is logged first, and
 * each call opens and disposes its own connection.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace TalroNor.AccessMigrator.Core;

/// <summary>
/// Carga las primeras N filas de una tabla (Access o SQLite) en un DataTable.
/// </summary>
public static class DataPreviewer
{
	public static DataTable ReadAccessTable(string accdbPath, string table, int maxRows, Action<string> log)
	{
		log($"Access: leyendo hasta {maxRows} filas de [{table}]");
		using var cn = new OleDbConnection(AccessSchemaInspector.ConnectionString(accdbPath));
		cn.Open();
		using var adapter = new OleDbDataAdapter($"SELECT TOP {maxRows} * FROM [{table}]", cn);
		var dt = new DataTable(table);
		adapter.Fill(dt);
		return dt;
	}

	public static DataTable ReadSqliteTable(string dbPath, string table, int maxRows, Action<string> log)
	{
		log($"SQLite: leyendo hasta {maxRows} filas de \"{table}\"");
		using var cn = SqliteSchemaInspector.OpenReadOnly(dbPath);
		using var cmd = cn.CreateCommand();
		// Quotes in the table name are doubled so it stays one quoted identifier. The limit goes
		// in as the $max parameter, and SQLite treats a negative limit as no limit.
		cmd.CommandText = $"SELECT * FROM \"{table.Replace("\"", "\"\"")}\" LIMIT $max";
		cmd.Parameters.AddWithValue("$max", maxRows);
		using var reader = cmd.ExecuteReader();
		var dt = new DataTable(table);
		dt.Load(reader);
		return dt;
	}
}
