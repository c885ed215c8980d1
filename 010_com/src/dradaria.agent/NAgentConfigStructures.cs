using System;
using System.Collections.Generic;
using System.Management;

/// <summary>
/// declaration of data structures
/// </summary>

namespace dradaria.agent
{
	//for permissions/filenames
	using Permission = Dictionary<string, int>;
	//for Values (hidden/logging)
	using KeyValue = Dictionary<string, Int32>;
}

/// <summary>
/// Both tables start null and nothing here assigns them, so check before use.
/// </summary>
internal class AgentConfigTables
{
	//for permissions/filenames
	internal static Dictionary<string, int> Permissions;
	//for Values (hidden/logging)
	internal static Dictionary<string, int> Values;
}
