/*
 * Holds a document's Guid id together with its holder Guids and tokens; both arrays default to
 * empty.
 */
using System;

namespace Cyriren.SearchEngine.Internals;

internal class DocumentEntity
{
    public Guid Id { get; set; }
    public Guid[] Holders { get; set; } = [];
    public TokenEntity[] Tokens { get; set; } = [];

    public override string ToString() => $"Document '{Id}'";
}
