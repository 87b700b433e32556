namespace Thea2.Common
{
	/// <summary>
	/// Special values of ItemBase.librarySource. The field otherwise holds the ID of the library
	/// item an item was made from (library items have negative IDs) or 0 when it was never set,
	/// so a marker must lie outside every ID that can occur.
	/// </summary>
	public static class LibrarySource
	{
		/// <summary>
		/// Marks an item whose library source is still to be resolved; such an item must not be
		/// stored in a group (Group.AddItem logs an error for it).
		/// </summary>
		public const int NEW = int.MinValue;
	}
}
