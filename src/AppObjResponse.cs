/*
 * Turns a table of rows of untyped cells into SheetObj records. GetSheets reads each cell by its
 * fixed position, not by looking it up in ColumnNames.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public class AppObjResponse
{
	public List<string> ColumnNames { get; set; }
	public List<List<object>> Rows { get; set; }

	public List<SheetObj> GetSheets ()
	{
		List<SheetObj> sheets = new List<SheetObj>();
		// Rows must not be null, and each row needs at least eight cells or indexing throws.
		foreach(var row in Rows)
		{
			SheetObj sheet = new SheetObj {
			EngineObjectId = row[0]?.ToString (),
			Id = row[1]?.ToString (),
			AppId = row[2]?.ToString (),
			Name = row[3]?.ToString (),
			ObjectType = row[4]?.ToString (),
			Owner = JsonConvert.DeserializeObject<QopsModule.QrsOwnerFull> (row[5]?.ToString () ?? "{}"),
			Approved = Convert.ToBoolean(row[6]),
			Published = Convert.ToBoolean(row[7])};

			sheets.Add(sheet);
		}
		return sheets;
	}
}

public class SheetObj
{
	public string EngineObjectId { get; set; }
	public string Id { get; set; }
	public string AppId { get; set; }
	public string Name { get; set; }
	public string ObjectType { get; set; }
	public QopsModule.QrsOwnerFull Owner { get; set; }
	public bool Approved { get; set; }
	public bool Published { get; set; }
}
