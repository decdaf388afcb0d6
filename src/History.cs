/*
 * Holds kill records and per-day success counters in memory under one lock, and persists them as
 * versioned JSON that is written atomically through WorkingFolder. Load should run first. It reads
 * the file, or imports the two older text files, or switches saving off and sets Warning when the
 * file can't be read or isn't recognised. Add records events and marks the state changed, and
 * SaveIfChanged, Prune and Clear write it back, with a second lock making sure only one write runs
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace TrayProcessSniper {
internal class LogEntry {
	public DateTime Time;
	public string Process;
	public string Path;
	public string Rule;
	public string Status;
	public string Parent;   // the process that started this one, when known
}

// Persistent history: every kill, in detail (the last X days) plus a per-process
// per-day counter that is kept for much longer, forming history.json.
internal class History {
	public const int FormatVersion = 1;
	private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
	private const string DateFormat = "yyyy-MM-dd";
	private readonly object sync = new object ();
	private readonly object saveSync = new object ();
	private readonly string path;
	private bool changed;
	private List<LogEntry> log = new List<LogEntry> ();
	/// <summary>
	/// Totals and ToJson split each key at its first '|', so any '|' inside a process name stays in
	/// the name part.
	/// </summary>
	private Dictionary<string, int> daily = new Dictionary<string, int> (); // "yyyy-MM-dd|process" -> count
	/// <summary>
	/// Once this is false, Save returns null without writing, so a file that couldn't be read or
	/// recognised is never overwritten.
	/// </summary>
	public bool CanSave = true;
	public string Warning; // Set when the existing file can't be used.

	public History (string path) {
		this.path = path;
	}

	// Loads history.json, or brings in the old logs.txt and stats.txt files.
	public void Load () {
		if (!WorkingFolder.CanSave) CanSave = false;
		if (!File.Exists (path)) {
			ImportOldFiles ();
			return;
		}
		string text;
		try {
			text = File.ReadAllText (path);
		} catch (Exception e) {
			CanSave = false;
			Warning = "⚠ Couldn't open " + path + " (" + e.Message + "). History won't be saved this session.";
			return;
		}
		Dictionary<string, object> data;
		try {
			// JSON objects come back as Dictionary<string, object>. A top-level array or plain
			// value becomes null through the as cast, and the version check below rejects it.
			data = new JavaScriptSerializer ().DeserializeObject (text) as Dictionary<string, object>;
		} catch (Exception) {
			var damaged = Path.Combine (Path.GetDirectoryName (path), Path.GetFileNameWithoutExtension (path)
				+ ".damaged-" + DateTime.Now.ToString ("yyyyMMdd-HHmmss") + ".json");
			// The damaged file is kept under a timestamped name so the next save can't overwrite
			// it. If the rename fails, saving is switched off instead.
			try { File.Move (path, damaged); } catch (Exception) { CanSave = false; }
			Warning = "⚠ " + Path.GetFileName (path) + " was damaged, so it was kept as " + Path.GetFileName (damaged)
				+ " and the history starts empty.";
			return;
		}
		// The serializer yields whole numbers as int, so a missing, non-integer or higher version
		// is refused, while equal or lower versions are read.
		if (data == null || !data.ContainsKey ("format_version") || !(data ["format_version"] is int) || (int) data ["format_version"] > FormatVersion) {
			// Written by a newer version or not one of ours: leave it untouched.
			CanSave = false;
			Warning = "⚠ " + path + " isn't Process Sniper's history (or is from a newer version), so it was left alone and history won't be saved this session.";
			return;
		}
		lock (sync) {
			foreach (var item in AsList (data, "log")) {
				DateTime time;
				// Entries with an unreadable time or an empty process name are skipped instead of
				// failing the whole load.
				if (!DateTime.TryParseExact (Str (item, "time"), TimeFormat, CultureInfo.InvariantCulture,
					DateTimeStyles.None, out time)) continue;
				if (Str (item, "process") == "") continue;
				log.Add (new LogEntry {
					Time = time,
					Process = Str (item, "process"),
					Path = Str (item, "path"),
					Rule = Str (item, "rule"),
					Status = Str (item, "status"),
					Parent = Str (item, "parent")
				});
			}
			foreach (var item in AsList (data, "daily")) {
				object count;
				if (Str (item, "date") == "" || Str (item, "process") == "") continue;
				// A count that didn't deserialize as an int is skipped, and a later duplicate date
				// and process pair overwrites an earlier one.
				if (!item.TryGetValue ("count", out count) || !(count is int)) continue;
				daily [Str (item, "date") + "|" + Str (item, "process")] = (int) count;
			}
		}
	}

	private static IEnumerable<Dictionary<string, object>> AsList (Dictionary<string, object> data, string key) {
		object value;
		// A missing key or a non-array value gives an empty sequence, and elements that aren't
		// objects are dropped by OfType.
		if (!data.TryGetValue (key, out value) || !(value is object[])) return new Dictionary<string, object> [0];
		return ((object[]) value).OfType<Dictionary<string, object>> ();
	}

	private static string Str (Dictionary<string, object> item, string key) {
		object value;
		// Missing or non-string values read as "", which the callers treat as absent.
		return item.TryGetValue (key, out value) && value is string ? (string) value : "";
	}

	private void ImportOldFiles () {
		var oldLog = WorkingFolder.File ("logs.txt");
		var oldStats = WorkingFolder.File ("stats.txt");
		if (!File.Exists (oldLog) && !File.Exists (oldStats)) return;
		lock (sync) {
			try {
				if (File.Exists (oldLog)) {
					foreach (var line in File.ReadAllLines (oldLog)) {
						var parts = line.Split ('|');
						DateTime time;
						// Old log lines must have exactly three parts (time, process and status).
						// Path, rule and parent are left empty.
						if (parts.Length == 3 && DateTime.TryParse (parts [0], CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
							log.Add (new LogEntry { Time = time, Process = parts [1], Path = "", Rule = "", Status = parts [2], Parent = "" });
					}
				}
				if (File.Exists (oldStats)) {
					foreach (var line in File.ReadAllLines (oldStats)) {
						var parts = line.Split ('|');
						int count;
						// Old stats lines already have the form date|process|count, so the first
						// two parts form the daily key directly.
						if (parts.Length == 3 && int.TryParse (parts [2], out count))
							daily [parts [0] + "|" + parts [1]] = count;
					}
				}
			} catch (Exception e) {
				// Saving is switched off, so history.json isn't written with part of the old files and
				// the next start brings them in again.
				CanSave = false;
				Warning = "⚠ Couldn't bring in the old logs.txt and stats.txt (" + e.Message + "). History won't be saved this session.";
			}
		}
		// Writes history.json right after the import so the next start loads it instead of
		// importing again. When saving is off, this writes nothing.
		Save ();
	}

	public void Add (string process, string path, string rule, string status, string parent = "") {
		var now = DateTime.Now;
		lock (sync) {
			changed = true;
			log.Add (new LogEntry { Time = now, Process = process, Path = path ?? "", Rule = rule ?? "", Status = status, Parent = parent ?? "" });
			// Only successful kills are counted, keyed by local date and lowercased name. For
			// example, two successful kills of "App.exe" on one day leave 2 under "date|app.exe".
			if (status == "Success") {
				var key = now.ToString (DateFormat, CultureInfo.InvariantCulture) + "|" + process.ToLowerInvariant ();
				int count;
				daily.TryGetValue (key, out count);
				daily [key] = count + 1;
			}
		}
	}

	// Returns an error message when the file can't be written.
	public string SaveIfChanged () {
		// The flag is only read here. Save takes its own snapshot, so an Add made between the
		// check and the save is included in that save.
		lock (sync) { if (!changed) return null; }
		return Save ();
	}

	public void Prune (int logDays, int statsDays) {
		var now = DateTime.Now;
		lock (sync) {
			// Log entries are measured from the current moment, time of day included. Counters use
			// calendar days instead: with statsDays 30, a counter from 30 days ago is kept and one
			// from 31 days ago is dropped, as are keys whose date doesn't parse.
			log = log.Where (e => (now - e.Time).TotalDays <= logDays).ToList ();
			daily = daily.Where (kv => {
				DateTime day;
				return DateTime.TryParseExact (kv.Key.Split ('|') [0], DateFormat, CultureInfo.InvariantCulture,
					DateTimeStyles.None, out day) && (now.Date - day).TotalDays <= statsDays;
			}).ToDictionary (kv => kv.Key, kv => kv.Value);
		}
		Save ();
	}

	public string Clear () {
		// Returns Save's error message, or null when the save succeeded or saving is off.
		lock (sync) { log.Clear (); daily.Clear (); }
		return Save ();
	}

	public List<LogEntry> LogSnapshot () {
		lock (sync) return log.ToList ();
	}

	public int EndedSince (DateTime since) {
		// Only successes strictly later than since are counted.
		lock (sync) return log.Count (e => e.Status == "Success" && e.Time > since);
	}

	// total kills per process, summed over all days
	public Dictionary<string, int> Totals () {
		var result = new Dictionary<string, int> (StringComparer.OrdinalIgnoreCase);
		lock (sync) {
			foreach (var kv in daily) {
				var process = kv.Key.Substring (kv.Key.IndexOf ('|') + 1);
				int n;
				result.TryGetValue (process, out n);
				// Counters under the same name in different letter case are summed together,
				// because the result dictionary ignores case.
				result [process] = n + kv.Value;
			}
		}
		return result;
	}

	public string ToJson () {
		lock (sync) {
			var data = new Dictionary<string, object> {
				{ "format_version", FormatVersion },
				{ "log", log.Select (e => new Dictionary<string, object> {
					{ "time", e.Time.ToString (TimeFormat, CultureInfo.InvariantCulture) },
					{ "process", e.Process },
					{ "path", e.Path },
					{ "rule", e.Rule },
					{ "status", e.Status },
					{ "parent", e.Parent ?? "" }
				}).ToArray () },
				{ "daily", daily.OrderBy (kv => kv.Key).Select (kv => new Dictionary<string, object> {
					{ "date", kv.Key.Split ('|') [0] },
					{ "process", kv.Key.Substring (kv.Key.IndexOf ('|') + 1) },
					{ "count", kv.Value }
				}).ToArray () }
			};
			// Save calls this while already holding sync. Monitor locks are re-entrant on the same
			// thread, so the nested lock doesn't block.
			return new JavaScriptSerializer ().Serialize (data);
		}
	}

	/// <summary>Writes history.json. Returns an error message, or null on success.</summary>
	public string Save () {
		// Returns null when saving is off as well, so a null result alone doesn't mean anything
		// was written.
		if (!CanSave) return null;
		try {
			string json;
			// Only one thread at a time takes the snapshot and writes it, so an older snapshot is never
			// written after a newer one.
			lock (saveSync) {
				// The flag is cleared together with taking the snapshot, so an Add made after this
				// point sets it again and is written by a later save.
				lock (sync) { json = ToJson (); changed = false; }
				WorkingFolder.WriteAtomic (path, json);
			}
			return null;
		} catch (Exception e) {
			// The flag is set back on failure so that a later SaveIfChanged tries the write again.
			lock (sync) changed = true;
			return "⚠ Couldn't save the history to " + path + ": " + e.Message;
		}
	}
}
}
