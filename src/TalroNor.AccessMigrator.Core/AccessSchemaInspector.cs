/*
 * Lists the user tables of an Access file over OLE DB. Inspect opens a connection with the ACE
 * provider string built by ConnectionString, asks for the Tables schema restricted to plain
 * tables, and wraps each returned name in an AccessTable inside an AccessSchema.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace TalroNor.AccessMigrator.Core;

public sealed class AccessTable
{
	public AccessTable(string name) => Name = name;

	public string Name { get; }
}

public sealed class AccessSchema
{
	public AccessSchema(IReadOnlyList<AccessTable> tables) => Tables = tables;

	public IReadOnlyList<AccessTable> Tables { get; }
}

/// <summary>
/// Lee las tablas de usuario de un .accdb (sin tablas de sistema MSys*).
/// </summary>
public static class AccessSchemaInspector
{
	internal static string ConnectionString(string accdbPath) =>
		$"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={accdbPath};";

	public static AccessSchema Inspect(string accdbPath, ILogger? log)
	{
		log?.Info($"Leyendo esquema de {accdbPath}");
		using var cn = new OleDbConnection(ConnectionString(accdbPath));
		cn.Open();
		// The four restrictions are catalog, schema, name and type. Only the type is fixed, so
		// rows typed as views or system tables are left out.
		var schema = cn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object?[] { null, null, null, "TABLE" });
		return new AccessSchema(schema!.Rows.Cast<DataRow>().Select(r => new AccessTable((string)r["TABLE_NAME"])).ToList());
	}
}
