using System.Text.Json.Serialization;

namespace Cyriren.SearchEngine.Internals;

/// <summary>
/// Represents a token entity stored in the database.
/// Contains indexed values, search terms, and holder information.
/// </summary>
internal class TokenEntity
{
	/// <summary>
	/// Gets or sets the token name.
	/// </summary>
	public string Name { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the unique identifier for the token value variant.
	/// </summary>
	public long ValueId { get; set; }

	/// <summary>
	/// Gets or sets the document holders associated with this token.
	/// </summary>
	public Guid[] Holders { get; set; } = [];

	/// <summary>
	/// Gets or sets the indexed GUID value.
	/// </summary>
	public Guid? Guid { get; set; }

	/// <summary>
	/// Gets or sets the indexed binary bitset value.
	/// </summary>
	public long? Int { get; set; }

	/// <summary>
	/// Gets or sets the DateTime value.
	/// </summary>
	public DateTime? DateTime { get; set; }

	/// <summary>
	/// Gets or sets the decimal value interpreted according to a fixed fractional scale.
	/// The decimal value is scaled by <c>10000m</c>, rounded to the nearest integer, and stored as <c>money</c> (not to use in queries).
	/// </summary>
	public decimal? Money { get; set; }

	/// <summary>
	/// Gets or sets the indexed string value.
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
	/// Hashes the values and the terms in order. Name, ValueId and Holders take no part, and null
	/// and empty Terms hash alike.
	/// </summary>
	public int Checksum
	{
		get
		{
			var hashCode = new HashCode();

			if(Terms != null && Terms.Length > 0)
			{
				for(int i = 0; i < Terms.Length; i++)
					hashCode.Add(Terms[i]);
			}

			return HashCode.Combine(Guid, Int, DateTime, Money, String, Text, hashCode.ToHashCode());
		}
    }

	public override string ToString() => $"Token '{Name}', ValueId: '{ValueId}'";
}
