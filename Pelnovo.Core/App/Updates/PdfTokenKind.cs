namespace App.Updates;

/// <summary>
/// Kind of a content-stream token, as PdfLexer sets it.
/// </summary>
internal enum PdfTokenKind
{
    Number = 0,
    Name = 1,
    LiteralString = 2,
    HexString = 3,
    ArrayStart = 4,
    ArrayEnd = 5,
    DictionaryStart = 6,
    DictionaryEnd = 7,
    Operator = 8,
    InlineImageData = 9,
    Other = 10,
}
