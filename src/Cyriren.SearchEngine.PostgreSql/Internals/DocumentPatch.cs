namespace Cyriren.SearchEngine.Internals;

/// <summary>
/// Represents a patch operation for a document, tracking changes in holders and tokens.
/// Contains information about added/removed access holders and token modifications.
/// </summary>
internal class DocumentPatch
{
	/// <summary>
	/// Gets or sets the unique identifier of the document being patched.
	/// </summary>
	public Guid Id { get; set; }

	/// <summary>
	/// Gets or sets the complete set of (document) holders after applying this patch.
	/// </summary>
	public Guid[] Holders { get; set; }

	/// <summary>
	/// Gets or sets the array of (document) holders to be added to the document.
	/// </summary>
	public Guid[] AddedHolders { get; set; }

	/// <summary>
	/// Gets or sets the array of (document) holders to be removed from the document.
	/// </summary>
	public Guid[] RemovedHolders { get; set; }

	/// <summary>
	/// Gets or sets the token patches of this document patch.
	/// </summary>
	public TokenPatch[] Tokens { get; set; }
}
