/*
 * Parses the file named by the first argument and echoes every item; if parsing stops early, it
 * reports where and what was expected, exiting with 1.
 */
using System;
using System.IO;
using NorveVia.Platform.Localization.Build.Core;

string text = File.ReadAllText(args[0]);
Parser parser = new Parser();
var parsed = parser.TryParse(text);
foreach (Item item in parsed.Field1)
  Console.Write(item);

if (parsed.Field0 < text.Length)
{
  var rollback = parser.GetMaxRollbackPosAndNames();
  Console.Error.WriteLine($"Parsing stopped at position {parsed.Field0}.");
  Console.Error.WriteLine($"Furthest position {rollback.Field0} expected: {string.Join(", ", rollback.Field1)}");
  return 1;
}
return 0;
