using System.Collections;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.Internals;

/// <summary>
/// Provides helper methods for document patch operations including conversion, comparison, and merging of tokens and holders.
/// Contains algorithms for computing differences between document versions and resolving access control patches.
/// </summary>
internal static class PatchHelper
{
	/// <summary>
	/// These shared empty arrays are returned in patches to mean "no change", so nothing may write
	/// into them.
	/// </summary>
	private static readonly Guid[]    _emptyGuidArray      = [];
	private static readonly TokenPatch[] _emptyTokenPatchArray = [];
	private static readonly TokensComparer _tokensComparer = new();

	#region Public API

	/// <summary>
	/// Converts an API document to a database document entity by resolving tokens and holders.
	/// Validates holder access constraints and filters tokens based on document and token holder rules.
	/// </summary>
	/// <param name="document">The API document to convert.</param>
	/// <returns>A DocumentEntity ready for database insertion.</returns>
	/// <remarks>
	/// - Document holders are sorted for efficient set operations
	/// - Token holders are resolved against document holders using binary search
	/// - Public holder in token overrides document-level access
	/// - Tokens with invalid holder references are skipped
	/// </remarks>
	public static DocumentEntity ConvertApiDocumentToDocumentEntity(Document document)
	{
		// Sorts document.Holders in place. The binary searches over token holders below need this
		// order.
		var documentHolders = SortDocumentHolders(document.Holders);
		var tokens = ConvertApiTokensToTokenEntities(document.Tokens, documentHolders);

		return new DocumentEntity
		{
			Id = document.Id, Holders = documentHolders, Tokens = tokens
		};

		#region Local methods

		// Tokens with no valid holder are dropped. The rest are sorted by name (ignoring case) and
		// ValueId, and entities with equal keys are merged into one.
		static TokenEntity[] ConvertApiTokensToTokenEntities(Token[] tokens, Guid[] documentHolders) =>
			MergeTokens(tokens
				.Select(x =>
				{
					var text        = GetText(x);
					var stringValue = GetStringValue(x);
					var terms       = GetTerms(x);
					var tokenHolders = SortAndFilterTokenHolders(x.Holders, documentHolders);
					
					// In case of invalid token holders → skip token
					if(tokenHolders == null)
						return null;

					return new TokenEntity
					{
						Name        = x.TokenName.ToLower(),
						ValueId     = x.ValueId,
						Guid        = x.GuidValue,
						Int         = x.NumberValue,
						Money       = ScalarStorage.Money(x.DecimalValue),
						DateTime    = ScalarStorage.Timestamp(x.DateTimeValue),
						String      = stringValue,
						Text        = text,
						Terms       = terms,
						Holders     = tokenHolders
					};
				})
				.Where(x => x != null)
				.OrderBy(x => x, _tokensComparer))
			.ToArray();

		#endregion
	}


	#endregion

	#region Inner impementation

	private static Guid[] SortDocumentHolders(Guid[] holders)
	{
		// Empty or single-element arrays don't need sorting; Public holder may be included in multi-element arrays
		if(holders.Length < 2)
			return holders;

		Array.Sort(holders);

		return holders;
	}

	/// <summary>
	/// Returns the holders that restrict the token: empty means public, null means the document
	/// allows none of them and the token is dropped. Sorts tokenHolders in place. Example: document
	/// {A,B} with token {B,C} gives {B}; token {C} gives null.
	/// </summary>
	private static Guid[] SortAndFilterTokenHolders(Guid[] tokenHolders, Guid[] documentHolders)
	{
		// If token is public, ignore document holders
		if(tokenHolders.Contains(SearchEngine.PublicHolder))
			return [];

		// If any constraint is null, no any validation
		if(tokenHolders.Length == 0)
			return tokenHolders;

		// Quick filtration for single holders
		if(tokenHolders.Length == 1)
		{
			// If document didn't have any holder means it is public document
			// so any of holders are valid or document contains this holder
			// or not → suits
			if(documentHolders.Length == 0 || Array.BinarySearch(documentHolders, tokenHolders[0]) >= 0)
				return tokenHolders;

			// Not suits
			return null;
		}

		Array.Sort(tokenHolders);

		// A document without holders is public, so every token holder is kept.
		if(documentHolders.Length == 0)
			return tokenHolders;

		bool allHoldersValid = true;

		// Quick validation in case of all holders are valid
		for(int i = 0; i < tokenHolders.Length; i++)
		{
			if(Array.BinarySearch(documentHolders, tokenHolders[i]) < 0)
			{
				allHoldersValid = false;
				break;
			}
        }

		if(allHoldersValid)
			return tokenHolders;

		tokenHolders = tokenHolders
			.Where(x => Array.BinarySearch(documentHolders, x) >= 0)
			.ToArray();

		// If no any valid holder → not suits
		if(tokenHolders.Length == 0)
			return null;

		return tokenHolders;
	}

	/// <summary>
	/// Null when TextValue is blank. Otherwise StringValue and the term values are appended; e.g.
	/// "abc", "X" and terms "t1","t2" give "abc X t1 t2".
	/// </summary>
	private static string GetText(Token token)
	{
		if(string.IsNullOrWhiteSpace(token.TextValue))
			return null;

		var text = token.TextValue;

		// To make both StringValue and TextValue available for searching
		if(!string.IsNullOrWhiteSpace(token.StringValue))
			text += " " + token.StringValue;

		// To make both Terms and TextValue available for searching
		if(token.Terms != null && token.Terms.Length > 0)
			text += " " + string.Join(" ", token.Terms.Select(x => x.Value));

		return text;
	}

	private static string GetStringValue(Token token)
	{
		if(token.StringValue == null)
			return null;

		// The stored string is cut to its first 300 chars.
		return token.StringValue.Length <= 300
			? token.StringValue
			: token.StringValue.Substring(0, 300);
    }

    /// <summary>
    /// Terms are built only for tokens without text, because GetText already folds them into the
    /// text. The result is lower-cased, de-duplicated, cut to 300 chars and sorted. TermsEquals and
    /// MergeTokenTerms rely on that order. Null when nothing remains.
    /// </summary>
    private static string[] GetTerms(Token token)
	{
		if(!string.IsNullOrWhiteSpace(token.TextValue))
			return null;

		HashSet<string> terms = null;

		// To make StringValue available for searching
		if(token.StringValue != null)
		{
			terms = new HashSet<string>
			{
				token.StringValue.ToLower()
			};
		}

		// Because these terms are only for excluding
		if(token.Terms is { Length: > 0 })
		{
			terms ??= new HashSet<string>();

            foreach(var term in token.Terms)
				ExpandAndAddTerm(term, terms);
		}

		return terms?.Count > 0
			? terms
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(x => x.Length <= 300 ? x : x.Substring(0, 300))
				.Select(x => x.ToLower())
				.OrderBy(x => x)
				.ToArray()
			: null;
	}

	private static void ExpandAndAddTerm(Term term, HashSet<string> terms)
	{
		if(string.IsNullOrEmpty(term.Value))
			return;

		var value = term.Value.ToLower();

		// KeepAsIs adds the whole lower-cased value. SpaceSplit splits on spaces, and any other
		// rule splits on punctuation. Empty pieces are dropped.
		if(term.SplitRule == TermSplitRule.KeepAsIs)
		{
			terms.Add(value);
			return;
		}

		if(term.SplitRule == TermSplitRule.SpaceSplit)
		{
			terms.UnionWith(value.Split(Separators.Spaces, StringSplitOptions.RemoveEmptyEntries));
			return;
		}

		terms.UnionWith(value.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries));
	}

	public static DocumentPatch CreateEmptyPatch(Guid documentId) => new()
	{
		Id = documentId, 
		AddedHolders = _emptyGuidArray, 
		RemovedHolders = _emptyGuidArray,
		Tokens = _emptyTokenPatchArray
	};

	/// <summary>
	/// Null when there is no base, or when neither holders nor tokens differ. Token arrays must be
	/// in TokensComparer order and holder arrays sorted.
	/// </summary>
	public static DocumentPatch BuildDiffPatch(DocumentEntity document, DocumentEntity @base)
	{
		// In case of no base document no patch is built
		if(@base == null)
			return null;

		var holdersDiff = HoldersDiff(document.Holders, @base.Holders, out var addedHolders, out var removedHolders);
		var tokensDiff = TokensDiff(document.Tokens, @base.Tokens, out var diffTokens);

		// If base document is not identical to document → patch is generated
		if(!holdersDiff && !tokensDiff)
			return null;

		return new DocumentPatch
		{
			Id = document.Id, 
			AddedHolders = addedHolders, 
			RemovedHolders = removedHolders,
			Tokens = diffTokens
		};
	}

	/// <summary>
	/// Walks two sorted token arrays together. A token only on the new side is an add whose
	/// AddedHolders are its holders, or null when it is public. A token only on the old side is a
	/// remove, set the same way through RemovedHolders.
	/// </summary>
	private static bool TokensDiff(TokenEntity[] newTokens, TokenEntity[] oldTokens, out TokenPatch[] diff)
	{
		var n = 0;
		var o = 0;
		List<TokenPatch> list = null;

		while(n < newTokens.Length && o < oldTokens.Length)
		{
			var nt = newTokens[n];
			var ot = oldTokens[o];
			var compare = _tokensComparer.Compare(nt, ot);

			if(compare < 0)
			{
				list ??= [];
				list.Add(CreateTokenPatch(nt, nt.Holders.Length == 0 ? null : nt.Holders, _emptyGuidArray)); // Add

				n++;
			}
			else if(compare > 0)
			{
				list ??= [];
				list.Add(CreateTokenPatch(ot, _emptyGuidArray, ot.Holders.Length == 0 ? null : ot.Holders)); // Remove

				o++;
			}
			else
			{
				if(TokensDiff(nt, ot, out var patch))
				{
					list ??= [];
					list.Add(patch); // Modify
				}

				n++;
				o++;
			}
		}

		while(n < newTokens.Length)
		{
			var nt = newTokens[n];
			// Add
			list ??= [];
			list.Add(CreateTokenPatch(nt, nt.Holders.Length == 0 ? null : nt.Holders, _emptyGuidArray));

			n++;
		}

		while(o < oldTokens.Length)
		{
			var ot = oldTokens[o];
			// Remove
			list ??= [];
			list.Add(CreateTokenPatch(ot, _emptyGuidArray, ot.Holders.Length == 0 ? null : ot.Holders));

			o++;
		}

		diff = list?.ToArray() ?? _emptyTokenPatchArray;

		return list != null;
	}

	/// <summary>
	/// The patch carries the new token's values. Matching tokens whose holders and values agree
	/// produce no patch.
	/// </summary>
	private static bool TokensDiff(TokenEntity x, TokenEntity y, out TokenPatch diff)
	{
		var holdersDiff  = HoldersDiff(x.Holders, y.Holders, out var addedHolders, out var removedHolders);
		var valuesDiff   = !TokensAllValuesEquals(x, y);

		if(!holdersDiff && !valuesDiff)
		{
			diff = TokenPatch.Empty;
			return false;
		}

		diff = CreateTokenPatch(x, addedHolders, removedHolders);
		return true;
    }

	private static TokenPatch CreateTokenPatch(TokenEntity prototype, Guid[] addedHolders, Guid[] removedHolders) =>
		new()
		{
			AddedHolders = addedHolders,
			RemovedHolders = removedHolders,
			Name = prototype.Name,
			ValueId = prototype.ValueId,
			Guid = prototype.Guid,
			Int = prototype.Int,
			DateTime = prototype.DateTime,
			Money = prototype.Money,
			String = prototype.String,
			Text = prototype.Text,
			Terms = prototype.Terms,
			Checksum = prototype.Checksum
		};

	/// <summary>
	/// Strings compare ignoring case, so a change in case alone is not a difference.
	/// </summary>
	private static bool TokensAllValuesEquals(TokenEntity x, TokenEntity y) =>
		string.Equals(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase) &&
		x.ValueId == y.ValueId &&
		x.DateTime == y.DateTime &&
		x.Int == y.Int &&
		x.Guid == y.Guid &&
		x.Money == y.Money &&
		string.Equals(x.String, y.String, StringComparison.InvariantCultureIgnoreCase) &&
		string.Equals(x.Text, y.Text, StringComparison.InvariantCultureIgnoreCase) &&
		TermsEquals(x.Terms, y.Terms);

	/// <summary>
	/// Empty holders mean public. Turning public returns added null and all old holders as removed;
	/// turning private does the reverse. Otherwise both sorted arrays are walked together: new
	/// {A,C} and old {B,C} give added {A}, removed {B}.
	/// </summary>
	private static bool HoldersDiff(Guid[] newHolders, Guid[] oldHolders, out Guid[] added, out Guid[] removed)
	{
		// If new document is public and base document is private
		// so all old holders are removed
		if(newHolders.Length == 0 && oldHolders.Length != 0)
		{
			added = null;
			removed = oldHolders;
            return true;
		}

        // If new document is private and base document is public
        // so all new holders are added
        if(newHolders.Length != 0 && oldHolders.Length == 0)
        {
            added = newHolders;
            removed = null;
            return true;
        }

        var n = 0;
		var o = 0;
		List<Guid> adds = null;
		List<Guid> remove = null;
		
		while(n < newHolders.Length && o < oldHolders.Length)
		{
            if(newHolders[n] == oldHolders[o])
			{
				n++;
				o++;

				continue;
			}

			// Add
			if(newHolders[n].CompareTo(oldHolders[o]) < 0)
			{
				adds ??= [];
				adds.Add(newHolders[n]);

				n++;

				continue;
            }

			// Remove
			remove ??= [];
			remove.Add(oldHolders[o]);

			o++;
        }

		while(n < newHolders.Length)
		{
            adds ??= [];
			adds.Add(newHolders[n]);

			n++;
        }

		while(o < oldHolders.Length)
		{
            remove ??= [];
            remove.Add(oldHolders[o]);

            o++;
        }

		added = adds?.ToArray() ?? _emptyGuidArray;
		removed = remove?.ToArray() ?? _emptyGuidArray;
        
		return adds != null || remove != null;
    }

	/// <summary>
	/// Two nulls are equal, but null and empty are not. The element-by-element check assumes both
	/// arrays are sorted.
	/// </summary>
	private static bool TermsEquals(string[] x, string[] y)
	{
		if(x == null && y == null)
			return true;

        if(x == null || y == null)
			return false;

        if(x.Length != y.Length)
			return false;

		// Arrays are sorted
		for(int i = 0; i < x.Length; i++)
		{
            if(!string.Equals(x[i], y[i], StringComparison.InvariantCultureIgnoreCase))
				return false;
        }

		return true;
    }

	/// <summary>
	/// Equal keys must be adjacent, so the input has to be sorted by TokensComparer. Duplicates
	/// fold into the first entity, which is modified in place.
	/// </summary>
	private static IEnumerable<TokenEntity> MergeTokens(IEnumerable<TokenEntity> tokens)
	{
		TokenEntity head = null;

		foreach(var token in tokens)
		{
            if(head == null || _tokensComparer.Compare(head, token) != 0)
			{
				if(head != null)
					yield return head;

                head = token;
            }
            else
			{
				head = MergeTokens(head, token);
            }
		}

		if(head != null)
			yield return head;
	}

	private static TokenEntity MergeTokens(TokenEntity x, TokenEntity y)
	{
        x.Holders = MergeTokenHolders(x.Holders, y.Holders) ?? _emptyGuidArray;
		x.Terms   = MergeTokenTerms(x.Terms, y.Terms);

		return x;
    }

	/// <summary>
	/// Union of two sorted holder arrays. An empty side is public, so the merged token is public
	/// (empty). Example: {A,C} and {B,C} give {A,B,C}.
	/// </summary>
	private static Guid[] MergeTokenHolders(Guid[] x, Guid[] y)
	{
		// As many constraints required and if number of holders is different
		if(x == null || y == null)
			return null;

		if(x.Length == 0)
            return x;

        if(y.Length == 0)
            return y;

        // As many constraints needed
        var list = new List<Guid>();
		var xi = 0;
		var yi = 0;

		while(xi < x.Length && yi < y.Length)
		{
			var compare = x[xi].CompareTo(y[yi]);

            if(compare == 0)
			{
				list.Add(x[xi]);

				xi++;
				yi++;
			}
			else if(compare < 0)
			{
				list.Add(x[xi]);

				xi++;
			}
			else if(compare > 0)
			{
				list.Add(y[yi]);

				yi++;
			}
		}

		while(xi < x.Length)
		{
			list.Add(x[xi]);

			xi++;
		}

        while(yi < y.Length)
        {
            list.Add(y[yi]);

            yi++;
        }

        return list.ToArray();
    }

    /// <summary>
    /// Sorted union of terms. A null or empty side returns the other unchanged.
    /// </summary>
    private static string[] MergeTokenTerms(string[] x, string[] y)
	{
		if(x == null || x.Length == 0)
			return y;

        if(y == null || y.Length == 0)
            return x;

        // Here we need “or” operation
        var list = new List<string>();
        var xi = 0;
        var yi = 0;

		while(xi < x.Length && yi < y.Length)
		{
			var compare = x[xi].CompareTo(y[yi]);

			if(compare == 0)
			{
				list.Add(x[xi]);

				xi++;
				yi++;
			}
			else if(compare < 0)
			{
				list.Add(x[xi]);

				xi++;
			}
			else if(compare > 0)
			{
				list.Add(y[yi]);

				yi++;
			}
		}

		while(xi < x.Length)
		{
			list.Add(x[xi]);

			xi++;
		}

		while(yi < y.Length)
		{
			list.Add(y[yi]);

			yi++;
        }

        return list.ToArray();
    }

    #endregion

    #region Nested types

    private class TokensComparer : IComparer<TokenEntity>
	{
		#region Public API

		/// <summary>
		/// A token's identity is its name ignoring case, then its ValueId. Nulls sort first.
		/// </summary>
		public int Compare(TokenEntity x, TokenEntity y)
		{
			if(x == null && y == null)
				return 0;

			if(x == null)
				return -1;

			if(y == null)
				return 1;

			var compareNames = string.Compare(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase);

			return compareNames != 0
				? compareNames
				: x.ValueId.CompareTo(y.ValueId);
		}
		#endregion
	}

	#endregion
}
