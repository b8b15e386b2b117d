/*
 * Changes selected keys in existing config files while leaving the rest of their content in place.
 * It handles INI sections, dotted JSON paths, Barotrauma-style XML property elements, Unreal
 * OptionSettings tuples and "command value" files. Four of these formats have a *Text function
 * that works on a string plus a file wrapper that reads the file (or a template, or nothing) and
 * writes the result through WriteAtomic. The JSON and XML variants return the input untouched when
 * it cannot be parsed. Fill and Safe are small string helpers used when building config text and
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BRANEREL.GamePanel.Games;

// Modification d'un fichier de configuration sans le réécrire en entier.
public static class ConfigEdit
{
    // Écriture atomique : temporaire puis remplacement (le serveur ne lit jamais un fichier à moitié écrit).
    public static void WriteAtomic(string path, string content)
    {
        // GetFullPath makes a bare file name resolve to the current directory; otherwise
        // GetDirectoryName would return an empty string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits next to the target, so the Move stays within one directory.
        var temp = path + ".branerel-tmp";
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(temp, content, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// An existing file always wins. The template is read only when the file is absent, so it seeds
    /// a file once and never overrides later edits.
    /// </summary>
    private static string ReadOr(string path, string? template)
        => File.Exists(path) ? File.ReadAllText(path)
            : (template != null && File.Exists(template) ? File.ReadAllText(template) : "");

    // --- INI : section → clé=valeur (les valeurs peuvent contenir des = ; multi-lignes non concernées) ---

    public static void IniSet(string path, string section, IReadOnlyDictionary<string, string> values,
        string? template = null) => WriteAtomic(path, IniSetText(ReadOr(path, template), section, values));

    public static string IniSetText(string text, string? section, IReadOnlyDictionary<string, string> values)
    {
        // Output uses CRLF if the input has any CRLF or is empty, and LF otherwise.
        var eol = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
        var lines = text.Length == 0 ? new List<string>()
            : text.Replace("\r\n", "\n").Split('\n').ToList();
        // Dropping the empty entry left by a final newline lets the join below end the text with
        // exactly one line ending instead of adding another on each call.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        foreach (var (key, value) in values)
        {
            // Section bounds are recomputed for every key, because an earlier key may have
            // appended the header or inserted a line that shifts the indexes.
            var start = 0;
            var end = lines.Count;
            if (section != null)
            {
                var header = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (header < 0)
                {
                    lines.Add("[" + section + "]");
                    header = lines.Count - 1;
                }
                start = header + 1;
                // The section ends at the next line whose trimmed start is '[', or at the end of
                // the file.
                end = lines.FindIndex(start, l => l.TrimStart().StartsWith('['));
                if (end < 0) end = lines.Count;
            }

            var found = -1;
            for (var i = start; i < end && found < 0; i++)
            {
                var t = lines[i].TrimStart();
                // The key is matched case-insensitively and must be followed by optional spaces
                // and '='. For key "MaxPlayers", "  maxplayers = 40" matches, but "MaxPlayersX=3"
                // does not. Only the first match in the section counts.
                if (t.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                    && t[key.Length..].TrimStart().StartsWith('=')) found = i;
            }
            // The replaced line is rewritten as key=value with no indentation or spaces, using the
            // caller's spelling of the key. A new key goes just before the next section header,
            // after any blank lines ending the section.
            if (found >= 0) lines[found] = key + "=" + value;
            else lines.Insert(end, key + "=" + value);
        }
        return string.Join(eol, lines) + eol;
    }

    // --- JSON (hiérarchique par points), réécrit avec indentation ---

    public static void JsonSet(string path, IReadOnlyDictionary<string, object?> values,
        string? template = null) => WriteAtomic(path, JsonSetText(ReadOr(path, template), values));

    public static string? JsonSetText(string text, IReadOnlyDictionary<string, object?> values)
    {
        JsonObject root;
        try
        {
            // Comments and trailing commas are accepted on read but are not written back, since
            // the output is re-serialized. A root that parses but is not an object is replaced by
            // an empty object.
            root = text.Trim().Length == 0 ? new JsonObject()
                : (JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                   as JsonObject ?? new JsonObject());
        }
        catch (JsonException)
        {
            return text;      // fichier illisible : on ne le touche pas
        }
        foreach (var (path, value) in values)
        {
            var parts = path.Split('.');
            JsonObject node = root;
            // For "a.b.c", nodes a and b are walked or created, and any existing non-object value
            // at those names is replaced by an object. Only the last part, c, receives the value.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                if (node[parts[i]] is not JsonObject child)
                    node[parts[i]] = child = new JsonObject();
                node = child;
            }
            // A JsonNode is deep-cloned because a node can belong to only one parent. Types other
            // than string, bool, int and long are stored as their ToString text, so 1.5 becomes
            // "1.5".
            JsonNode? n = value switch
            {
                null => null,
                JsonNode jn => jn.DeepClone(),
                string s => JsonValue.Create(s),
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                long i => JsonValue.Create(i),
                _ => JsonValue.Create(value.ToString())
            };
            // A null value stores JSON null under the key rather than removing it.
            node[parts[^1]] = n;
        }
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // --- XML : éléments <property name value> (Barotrauma) ; autres éléments inchangés ---

    public static void XmlPropertySet(string path, IReadOnlyDictionary<string, string> values,
        string? template = null) => WriteAtomic(path, XmlPropertySetText(ReadOr(path, template), values));

    public static string? XmlPropertySetText(string text, IReadOnlyDictionary<string, string> values)
    {
        XDocument doc;
        try
        {
            // Empty input starts a new document whose root is ServerSettings.
            doc = text.Trim().Length == 0 ? new XDocument(new XElement("ServerSettings"))
                : XDocument.Parse(text, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException)
        {
            return text;      // fichier illisible : on ne le touche pas
        }
        foreach (var (name, value) in values)
        {
            // Only direct children of the root named property are searched, and the name attribute
            // is compared case-sensitively. A missing property is appended as the root's last
            // child.
            var el = doc.Root!.Elements("property")
                .FirstOrDefault(e => string.Equals((string?)e.Attribute("name"), name, StringComparison.Ordinal));
            if (el == null)
                doc.Root!.Add(el = new XElement("property", new XAttribute("name", name)));
            el.SetAttributeValue("value", value);
        }
        // XDocument.ToString never emits a declaration, so one is prepended; this also avoids
        // repeating a declaration already in the input. DisableFormatting together with
        // PreserveWhitespace keeps the original layout.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine
            + doc.ToString(SaveOptions.DisableFormatting);
    }

    // --- [Section] d'un INI dont l'option n'en est qu'une partie (OptionSettings=( … ) d'Unreal) ---

    public static void OptionTupleSet(string path, string section, IReadOnlyDictionary<string, string> values,
        string? template = null) => WriteAtomic(path, OptionTupleSetText(ReadOr(path, template), section, values));

    public static string OptionTupleSetText(string text, string section,
        IReadOnlyDictionary<string, string> values)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // The OptionSettings line is searched across the whole file; section is used only to place
        // a new line when none is found.
        var line = lines.FindIndex(l => l.TrimStart().StartsWith("OptionSettings=(", StringComparison.OrdinalIgnoreCase));
        var pairs = new List<(string Key, string Value)>();
        if (line >= 0)
        {
            // Couples clé=valeur séparés par des virgules, en respectant les parenthèses
            // et les guillemets imbriqués (listes de mods = tableaux entre parenthèses).
            var body = lines[line].Trim();
            // The body is what lies between the first '(' and the last ')'. Commas split pairs
            // only outside quotes and at depth 0, so (A=1,Mods=("x","y"),B="a,b") yields A=1,
            // Mods=("x","y") and B="a,b".
            body = body[(body.IndexOf('(') + 1)..body.LastIndexOf(')')];
            var current = new StringBuilder();
            var depth = 0;
            var inString = false;
            void Flush()
            {
                var item = current.ToString();
                current.Clear();
                var eq = item.IndexOf('=');
                // Items without '=', or starting with '=', are dropped.
                if (eq > 0) pairs.Add((item[..eq], item[(eq + 1)..]));
            }
            foreach (var c in body)
            {
                if (c == '"') inString = !inString;
                else if (!inString && c == '(') depth++;
                else if (!inString && c == ')') depth--;
                if (!inString && depth == 0 && c == ',') Flush();
                else current.Append(c);
            }
            Flush();
        }
        foreach (var (key, value) in values)
        {
            // Keys are compared case-sensitively. Existing pairs keep their position and new keys
            // are added at the end.
            var existing = pairs.FindIndex(p => p.Key == key);
            if (existing >= 0) pairs[existing] = (key, value);
            else pairs.Add((key, value));
        }
        var rebuilt = "OptionSettings=(" + string.Join(",", pairs.Select(p => p.Key + "=" + p.Value)) + ")";
        if (line >= 0) lines[line] = rebuilt;
        else
        {
            // Without an existing line, the line goes just under the section header; a missing
            // header is appended at the end of the file, with the line under it.
            var header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (header >= 0) lines.Insert(header + 1, rebuilt);
            else { lines.Add("[" + section + "]"); lines.Add(rebuilt); }
        }
        // Output always uses CRLF. Only an empty last line is dropped, so "a\n" becomes "a\r\n".
        return string.Join("\r\n", lines.Where((l, i) => i < lines.Count - 1 || l.Length > 0)) + "\r\n";
    }

    // --- Fichier de configuration à commandes (une commande par ligne : « commande valeur ») ---

    public static string SpaceCfgSetText(string text, IReadOnlyDictionary<string, string> values)
    {
        var eol = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
        var lines = text.Length == 0 ? new List<string>() : text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        foreach (var (command, value) in values)
        {
            // The command must be followed by whitespace or end the line, matched
            // case-insensitively across the whole file. For "sv_name", "sv_name Foo" matches but
            // "sv_names x" does not; an unmatched command is appended at the end.
            var index = lines.FindIndex(l =>
                l.TrimStart().StartsWith(command, StringComparison.OrdinalIgnoreCase)
                && (l.TrimStart().Length == command.Length || char.IsWhiteSpace(l.TrimStart()[command.Length])));
            var rebuilt = command + " " + value;
            if (index >= 0) lines[index] = rebuilt;
            else lines.Add(rebuilt);
        }
        return string.Join(eol, lines) + eol;
    }

    // Remplacement des balises {cle} par les valeurs fournies (balises inconnues laissées telles quelles).
    public static string Fill(string template, IReadOnlyDictionary<string, string> values)
        => Regex.Replace(template, @"\{(\w+)\}", m =>
            values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

    // Valeur sûre à placer entre guillemets dans un fichier de configuration.
    public static string Safe(string? text) => Regex.Replace(text ?? "", "[\"\\\\\r\n]", "");
}
