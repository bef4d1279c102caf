namespace Bellemex.Toolbox.Example
{
	/// <summary>
	/// The environment a program runs in.
	/// </summary>
	public enum RunMode
	{
		/// <summary>
		/// Bound from text by member name, with case ignored ("fast" gives Fast).
		/// </summary>
		Development,
		Production
	}
}
