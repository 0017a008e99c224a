// Stand-in for the program's hidden-string table. The program reads every literal through
// StringLookup.nk(id); those strings stay hidden, so this returns a placeholder token made from
// the id and never a real string.

/// <summary>
/// Placeholder lookup of the program's hidden strings.
/// </summary>
internal static class StringLookup {
	/// <summary>
	/// Returns the placeholder token for a string id, "nk" followed by the id.
	/// </summary>
	/// <param name="id">The id of the hidden string.</param>
	/// <returns>The token, such as "nk-283194228".</returns>
	public static string nk(int id) {
		return "nk" + id;
	}
}
