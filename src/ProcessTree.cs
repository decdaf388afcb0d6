using System;
using System.Collections.Generic;
using System.Linq;

namespace TrayProcessSniper {
internal class ProcessInfo {
	public int Id;
	public int ParentId;
	public string Name;
	public DateTime? Started;
}

// Finds the processes a launcher process started, directly or indirectly,
// using the process' ParentId. Windows reuses PIDs once a process exits,
// so children are only attributed to a parent whose Started time they
// actually postdate.
internal static class ProcessTree {
	/// <summary>
	/// The result never includes rootId itself; an unknown root gives an empty list.
	/// </summary>
	public static List<int> Descendants (List<ProcessInfo> processes, int rootId) {
		var result = new List<int> ();
		var root = processes.FirstOrDefault (p => p.Id == rootId);
		if (root == null) return result;
		var seen = new HashSet<int> { rootId };
		Collect (processes, root, seen, result);
		return result;
	}

	private static void Collect (List<ProcessInfo> processes, ProcessInfo parent, HashSet<int> seen, List<int> result) {
		// Without a start time the parent can't be compared with its children, so this branch
		// stops.
		if (!parent.Started.HasValue) return;
		foreach (var p in processes.Where (p => p.ParentId == parent.Id && p.Id != parent.Id)) {
			if (!p.Started.HasValue) continue;
			if (p.Started.Value < parent.Started.Value) continue;
			if (!seen.Add (p.Id)) continue;
			Collect (processes, p, seen, result);
			// Added after recursing, so deeper descendants come before their parents in the list.
			result.Add (p.Id);
		}
	}
}
}
