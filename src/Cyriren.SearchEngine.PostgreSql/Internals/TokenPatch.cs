using System.Text.Json.Serialization;

namespace Cyriren.SearchEngine.Internals;

/// <summary>
/// Represents a patch operation for a token, tracking changes in holders and token values.
/// </summary>
internal class TokenPatch
{
	/// <summary>
	/// Shared instance returned by TokensDiff for an unchanged token. It is mutable, so writing to
	/// it affects every reference. In AddedHolders and RemovedHolders, PatchHelper uses null for
	/// the side where the token is or becomes public, and empty arrays for no change.
	/// </summary>
	public static readonly TokenPatch Empty = new();

	/// <summary>
	/// Gets or sets the unique identifier for the token value variant.
	/// Used to distinguish between different variants of the same token name.
	/// </summary>
	public long ValueId { get; set; }

	/// <summary>
	/// Gets or sets the complete set of (token) holders after applying this patch.
	/// </summary>
	public Guid[] Holders { get; set; }

	/// <summary>
	/// Gets or sets the array of (token) holders to be added to the token.
	/// </summary>
	public Guid[] AddedHolders { get; set; }

	/// <summary>
	/// Gets or sets the array of (token) holders to be removed from the token.
	/// </summary>
	public Guid[] RemovedHolders { get; set; }

	/// <summary>
	/// Gets or sets the token name. Mandatory field.
	/// </summary>
	public string Name { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the indexed GUID value (for exact matching).
	/// </summary>
	public Guid? Guid { get; set; }

	/// <summary>
	/// Gets or sets the indexed binary bitset value (for exact matching).
	/// </summary>
	public long? Int { get; set; }

	/// <summary>
	/// Gets or sets the DateTime value (for exact matching and range comparisons).
	/// </summary>
	public DateTime? DateTime { get; set; }

	/// <summary>
	/// Gets or sets the decimal value interpreted according to a fixed fractional scale.
	/// The decimal value is scaled by <c>10000m</c>, rounded to the nearest integer, and stored as <c>money</c> (not to use in queries).
	/// </summary>
	public decimal? Money { get; set; }

	/// <summary>
	/// Gets or sets the indexed string value (for exact matching and range comparisons).
	/// </summary>
	public string String { get; set; }

	/// <summary>
	/// Gets or sets the text value for full-text search indexing.
	/// </summary>
	public string Text { get; set; }

	/// <summary>
	/// Gets an array of search-optimized lexemes for efficient text searching.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string[] NumberSearchLexemes
		=> Text == null ? null : DocumentNumberSearch.Extract(Text);

	/// <summary>
	/// Gets or sets the array of searchable terms derived from this token.
	/// </summary>
	public string[] Terms { get; set; }

	/// <summary>
	/// Gets or sets the checksum used to detect collisions due to hash code function.
	/// </summary>
	public int Checksum { get; set; }
}
