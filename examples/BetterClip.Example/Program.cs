/*
 * Runs the clip store against a throwaway SQLite file. Both tables are migrated and the
 * legacy-writer guards are installed before any write. Each clip is then inserted, read and
 * updated with the token from that read, and all rows are printed. A raw DELETE outside the store
 * is tried next, and a SqliteException is reported as a refusal. The example ends with a CF_HTML
 * round trip and deletes the file.
 */
using System;
using System.IO;
using BetterClip.ClipboardFormats;
using BetterClip.Data;
using BetterClip.Model.Clip;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

// Opens a clip store on a temp SQLite file, writes two clips through it and builds CF_HTML.
SQLitePCL.Batteries_V2.Init();
// A new GUID for each run keeps runs from sharing a file.
var path = Path.Combine(Path.GetTempPath(), "betterclip-example-" + Guid.NewGuid().ToString("N") + ".db");
// Pooling is off so that closed connections let go of the file before File.Delete.
Func<System.Data.Common.DbConnection> open = () => new SqliteConnection("Data Source=" + path + ";Pooling=False");
var store = new VersionedClipItemStore(path, open);
store.Migrate();
new VersionedClipItemStore(path, open, "favor_item").Migrate();
VersionedClipItemStore.InstallLegacyWriterGuards(path, open);

string Data(string id, string text)
{
    var row = new JObject { ["Id"] = id, ["CreateTime"] = DateTime.Now, ["Item"] = new JObject { ["Type"] = ClipItemTypeIds.Text, ["Text"] = text } };
    return ClipItemDocumentCodec.Serialize(row);
}

var now = DateTime.Now;
foreach (var (id, text) in new[] { ("clip-1", "first clip"), ("clip-2", "second clip") })
{
    var inserted = store.Insert(new VersionedClipItemRow(id, Data(id, text), now, now, "Text", null));
    var read = store.Read(id);
    // The update carries the RowToken just read, together with the read row itself.
    var updated = store.Update(new VersionedClipItemRow(id, Data(id, text + " (edited)"), now.AddSeconds(1), now, "Text", read.RowToken), read);
    Console.WriteLine($"{id}: inserted {inserted.Succeeded}, updated {updated.Succeeded}, token {read.RowToken} -> {updated.NextToken}");
}
foreach (var row in store.ReadAll())
{
    var item = ClipItemDocumentCodec.Deserialize<JObject>(row.Data);
    Console.WriteLine($"{row.Id}: {item["Item"]["Text"]} (type id {item["Item"]["Type"]})");
}
try
{
    using var connection = open();
    connection.Open();
    using var command = connection.CreateCommand();
    command.CommandText = "DELETE FROM clip_item";
    command.ExecuteNonQuery();
}
catch (SqliteException error)
{
    Console.WriteLine("Raw writer refused: " + error.Message);
}

var html = ClipboardCfHtml.BuildClipboardHtml("<b>Hello</b> world", "https://example.com/page");
Console.WriteLine(html.Replace("\r\n", "\n"));
ClipboardCfHtml.TryExtractFragmentAndSourceUrl(html, out var fragment, out var source);
Console.WriteLine($"Fragment back: {fragment} from {source}");
File.Delete(path);
