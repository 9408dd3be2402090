/*
 * xUnit tests that run Parser.TryParse on short localization texts and check the returned pair,
 * where Field0 is how far parsing got and Field1 the parsed items. The shared Source covers a
 * comment line, a blank line, a key with literal, parameter and reference operands plus a trailing
 * comment, and a plural form. Other tests cover writing items back to text, escaped quotes, a last
 * line without a break, null input, and the furthest-failure report read from the same parser
 * after TryParse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nemerle.Peg;
using Xunit;

namespace NorveVia.Platform.Localization.Build.Core.Tests;

public class ParserTests
{
  /// <summary>
  /// The empty last element makes the text end with a line break.
  /// </summary>
  private static readonly string Source = string.Join(Environment.NewLine,
    ";Greetings",
    "",
    "Hello = 'Hello, ' + $name + Greeting.Suffix ;shown on start",
    "Apples = {$count: 'apple', 'apples'}",
    "");

  [Fact]
  public void ParsesCommentsBlankLinesAndEveryOperandKind()
  {
    var parsed = new Parser().TryParse(Source);

    Assert.Equal(Source.Length, parsed.Field0);
    List<Item> items = parsed.Field1;
    // The blank line becomes a NewLine item, but the line breaks that end the other lines do not.
    Assert.Equal(4, items.Count);
    // The semicolon is dropped from the comment's value.
    Assert.Equal("Greetings", Assert.IsType<Item.Comment>(items[0]).Value);
    Assert.IsType<Item.NewLine>(items[1]);

    var hello = Assert.IsType<Item.KeyValue>(items[2]);
    Assert.Equal("Hello", hello.Name);
    Assert.Equal("shown on start", hello.KeyValueComment);
    // Literals keep their quotes, while parameter names lose the dollar sign.
    Assert.Collection(hello.Expression,
      operand => Assert.Equal("'Hello, '", Assert.IsType<Operand.Literal>(operand).Value),
      operand => Assert.Equal("name", Assert.IsType<Operand.Parameter>(operand).Name),
      operand => Assert.Equal("Greeting.Suffix", Assert.IsType<Operand.Reference>(operand).Key));

    var apples = Assert.IsType<Item.KeyValue>(items[3]);
    Assert.Equal("Apples", apples.Name);
    // A key with no trailing comment gets an empty string, not null.
    Assert.Equal(string.Empty, apples.KeyValueComment);
    var plural = Assert.IsType<Operand.PluralForm>(Assert.Single(apples.Expression));
    Assert.Equal("count", plural.ParameterName);
    Assert.Equal(new[] { "'apple'", "'apples'" }, plural.Values.Select(value => value.Value));
  }

  [Fact]
  public void ReportsWhereParsingStopsAndWhatWasExpected()
  {
    var parser = new Parser();
    string text = "A = 'x'" + Environment.NewLine + "B = ";

    var parsed = parser.TryParse(text);
    var rollback = parser.GetMaxRollbackPosAndNames();

    // The unfinished line is not consumed at all, so Field0 points at its first character.
    Assert.Equal(text.IndexOf('B'), parsed.Field0);
    Assert.Equal(text.Length, rollback.Field0);
    // The furthest failure is at the end of the text, where an expression was expected, and the
    // names are listed in this order.
    Assert.Equal(new[] { "expression", "operand", "pluralForm", "reference", "parameter", "literal" }, rollback.Field1);
  }

  [Fact]
  public void WritesItemsBackAsTheParsedText()
  {
    var items = new Parser().TryParse(Source).Field1;

    // string.Concat calls each item's ToString, and together they must rebuild Source exactly.
    Assert.Equal(Source, string.Concat(items));
  }

  [Fact]
  public void LiteralKeepsAnEscapedQuote()
  {
    // In a verbatim string the backslash is a real character in the text.
    string text = @"Text = 'it\'s'" + Environment.NewLine;

    var parsed = new Parser().TryParse(text);

    Assert.Equal(text.Length, parsed.Field0);
    var keyValue = Assert.IsType<Item.KeyValue>(Assert.Single(parsed.Field1));
    Assert.Equal(@"'it\'s'", Assert.IsType<Operand.Literal>(Assert.Single(keyValue.Expression)).Value);
  }

  [Fact]
  public void ParsesKeyValueOnLastLineWithoutLineBreak()
  {
    string text = "A = 'x'" + Environment.NewLine + "B = A";

    var parsed = new Parser().TryParse(text);

    Assert.Equal(text.Length, parsed.Field0);
    Assert.Equal("B", Assert.IsType<Item.KeyValue>(parsed.Field1[1]).Name);
  }

  [Fact]
  public void TryParseRejectsNullSource()
  {
    Assert.Throws<ArgumentNullException>(() => new Parser().TryParse((SourceSnapshot)null));
  }
}
