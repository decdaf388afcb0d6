/*
 * Keeps a case-insensitive map from process name to the moment its allowance ends, with every read
 * and write taken under one lock. Format writes the entries as "time>name" items joined by '|',
 * earliest end first, and Parse reads that text back, keeping only entries that are still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TrayProcessSniper {
internal class AllowList {
	private readonly Dictionary<string, DateTime> until = new Dictionary<string, DateTime> (StringComparer.OrdinalIgnoreCase);
	private readonly object sync = new object ();
	private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

	public void Allow (string name, DateTime end) {
		lock (sync) until [name] = end;
	}

	public void Remove (string name) {
		lock (sync) until.Remove (name);
	}

	public bool IsAllowed (string name, DateTime now) {
		DateTime end;
		// A name counts as allowed only while now is strictly before its end, so at the exact end
		// time it is already expired, which matches the >= used by RemoveExpired.
		lock (sync) return until.TryGetValue (name, out end) && now < end;
	}

	public List<string> RemoveExpired (DateTime now) {
		lock (sync) {
			// The names are copied into a list first because entries can't be removed from the
			// dictionary while it is being enumerated.
			var expired = until.Where (kv => now >= kv.Value).Select (kv => kv.Key).ToList ();
			foreach (var name in expired) until.Remove (name);
			return expired;
		}
	}

	public List<KeyValuePair<string, DateTime>> Entries () {
		lock (sync) return until.OrderBy (kv => kv.Value).ToList ();
	}

	public string Format () {
		return string.Join (
			"|",
			Entries ().Select (kv => kv.Value.ToString (TimeFormat, CultureInfo.InvariantCulture) + ">" + kv.Key));
	}

	public static AllowList Parse (string text, DateTime now) {
		var list = new AllowList ();
		foreach (var item in (text ?? "").Split ('|')) {
			var sep = item.IndexOf ('>');
			DateTime end;
			// Items with no '>', or with '>' as the first character, are skipped because they have
			// no time part.
			if (sep <= 0) continue;
			if (item.Substring (sep + 1).Trim () == "") continue;
			if (!DateTime.TryParseExact (item.Substring (0, sep).Trim (), TimeFormat,
				CultureInfo.InvariantCulture, DateTimeStyles.None, out end)) continue;
			// The name is everything after the first '>', trimmed, and entries whose end has
			// already passed are dropped while the text is read.
			if (end > now) list.Allow (item.Substring (sep + 1).Trim (), end);
		}
		return list;
	}
}
}
