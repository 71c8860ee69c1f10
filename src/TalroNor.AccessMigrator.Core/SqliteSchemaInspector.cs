/*
 * Maps each user table of a SQLite file to its column names in declared order. It reads the whole
 * schema in one query over a read-only connection that OpenReadOnly opens and the caller disposes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace TalroNor.AccessMigrator.Core;

/// <summary>
/// Lee las tablas de usuario de un .db de TalroNor (sin tablas sqlite_*) y sus columnas.
/// </summary>
public static class SqliteSchemaInspector
{
	internal static SqliteConnection OpenReadOnly(string dbPath)
	{
		// In read-only mode a missing file fails on Open instead of being created.
		var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
		cn.Open();
		return cn;
	}

	public static Dictionary<string, List<string>> GetTablesAndColumns(string dbPath)
	{
		var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		using var cn = OpenReadOnly(dbPath);
		using var cmd = cn.CreateCommand();
		// The ESCAPE makes the underscore literal, because in LIKE it would match any character;
		// this drops tables such as sqlite_sequence, which AUTOINCREMENT creates. Sorting by table
		// keeps each table's columns together and in cid order.
		cmd.CommandText = @"SELECT m.name, c.name FROM sqlite_master m JOIN pragma_table_info(m.name) c
			WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite\_%' ESCAPE '\' ORDER BY m.name, c.cid";
		using var reader = cmd.ExecuteReader();
		while (reader.Read())
		{
			var table = reader.GetString(0);
			if (!map.TryGetValue(table, out var columns))
				map[table] = columns = new List<string>();
			columns.Add(reader.GetString(1));
		}
		return map;
	}
}
