/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): one row of a reading's summary
 * table. Group names the table a row belongs to (the PDF pages pick rows by it), Label the item,
 * Value the number or result, Note the short meaning beside it.
 */
namespace FortuneKit.Application.Operations;

public sealed record ReadingLineDto(string Group, string Label, string Value, string Note);
