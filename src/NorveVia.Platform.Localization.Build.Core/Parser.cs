/*
 * Parses a line-based text format into a List of Item values using memoized recursive descent; the
 * format has key = expression entries, semicolon comments and blank lines. TryParse resets all
 * per-rule state, stores the source and runs ParseStart from position 0. ParseStart repeatedly
 * tries the key-value, comment and blank-line rules, and key-value descends through the
 * expression, operand, literal, parameter, reference and plural-form rules. Each Parse method
 * returns the end position or -1, checks a single-slot memo first, and calls a lowercase action
 * method only on success to build the result from tokens. Each rule also records the furthest
 * position where it failed, which GetMaxRollbackPosAndIds and GetMaxRollbackPosAndNames report
 * after a parse.
 */
using System.Collections.Generic;
using System.Text;
using Nemerle.Core;
using Nemerle.Peg;

namespace NorveVia.Platform.Localization.Build.Core
{
  public sealed class Parser
  {
    /// <summary>
    /// Single-slot memo for one rule, holding only its most recent attempt, so a call at another
    /// position overwrites it. Pos is that attempt's start (-1 for none), End is where the match
    /// ended or -1 for a remembered failure, and MaxRollback is the furthest start position at
    /// which the rule has failed.
    /// </summary>
    private sealed class RuleMemo<T>
    {
      public int Pos = -1;
      public int End = -1;
      public T Result;
      public int MaxRollback = -1;

      /// <summary>
      /// Clears the cached attempt but leaves MaxRollback, which ResetMaxRollbackPos clears
      /// separately.
      /// </summary>
      public void Reset()
      {
        Pos = -1;
        End = -1;
        Result = default(T);
      }
    }

    private readonly RuleMemo<List<Item>> _startMemo = new RuleMemo<List<Item>>();
    private readonly RuleMemo<Item> _newLineMemo = new RuleMemo<Item>();
    private readonly RuleMemo<Item> _commentMemo = new RuleMemo<Item>();
    private readonly RuleMemo<string> _inlineCommentMemo = new RuleMemo<string>();
    private readonly RuleMemo<Item> _keyValueMemo = new RuleMemo<Item>();
    private readonly RuleMemo<list<Operand>> _expressionMemo = new RuleMemo<list<Operand>>();
    private readonly RuleMemo<Operand> _operandMemo = new RuleMemo<Operand>();
    private readonly RuleMemo<Operand> _pluralFormMemo = new RuleMemo<Operand>();
    private readonly RuleMemo<Operand> _referenceMemo = new RuleMemo<Operand>();
    private readonly RuleMemo<Operand> _parameterMemo = new RuleMemo<Operand>();
    private readonly RuleMemo<Operand> _literalMemo = new RuleMemo<Operand>();

    /// <summary>
    /// Set by TryParse and read by GetText, so the action methods take token text from the source
    /// currently being parsed.
    /// </summary>
    private SourceSnapshot _parsingSource;

    public Parser()
    {
    }

    public SourceSnapshot ParsingSource
    {
      get { return _parsingSource; }
    }

    /// <summary>
    /// Every blank line maps to the same shared NewLine instance, and the token is not used.
    /// </summary>
    private Item.NewLine newLine(NToken lineEnd)
    {
      return Item.NewLine.cached_object;
    }

    /// <summary>
    /// Returns the text after the semicolon up to the line end, including any spaces right after
    /// the semicolon.
    /// </summary>
    private string inlineComment(NToken semicolon, NToken value)
    {
      return GetText(value);
    }

    private Item comment(string inlineComment, Item lineEnd)
    {
      return new Item.Comment(inlineComment);
    }

    /// <summary>
    /// Puts the single quotes back around the value and keeps escape sequences as written. For
    /// example, the input 'a\'b' yields the string 'a\'b', not an unescaped form.
    /// </summary>
    private Operand literal(NToken open, NToken value, NToken close)
    {
      StringBuilder sb = new StringBuilder();
      return new Operand.Literal(sb.Append('\'').Append(GetText(value)).Append('\'').ToString());
    }

    private Operand.Parameter parameter(NToken dollar, NToken name)
    {
      return new Operand.Parameter(GetText(name));
    }

    private Operand.Reference reference(NToken key)
    {
      return new Operand.Reference(GetText(key));
    }

    /// <summary>
    /// The casts hold because ParsePluralForm passes only a parameter from ParseParameter and
    /// options from ParseLiteral. The first option heads an immutable list, and the rest follow in
    /// source order.
    /// </summary>
    private Operand.PluralForm pluralForm(NToken open, Operand parameter, NToken colon, Operand head, List<Nemerle.Builtins.Tuple<NToken, Operand>> tail, NToken close)
    {
      string name = ((Operand.Parameter)parameter).Name;
      Operand.Literal first = (Operand.Literal)head;
      List<Operand.Literal> rest = new List<Operand.Literal>();
      foreach (Nemerle.Builtins.Tuple<NToken, Operand> item in tail)
        rest.Add((Operand.Literal)item.Field1);
      return new Operand.PluralForm(name, new list<Operand.Literal>.Cons(first, Nemerle.Collections.NList.ToList(rest)));
    }

    /// <summary>
    /// Drops the plus tokens and keeps the operands in source order, head first, so the list is
    /// never empty.
    /// </summary>
    private list<Operand> expression(Operand head, List<Nemerle.Builtins.Tuple<NToken, Operand>> tail)
    {
      List<Operand> rest = new List<Operand>();
      foreach (Nemerle.Builtins.Tuple<NToken, Operand> item in tail)
        rest.Add(item.Field1);
      return new list<Operand>.Cons(head, Nemerle.Collections.NList.ToList(rest));
    }

    private Item keyValue(NToken key, NToken equals, list<Operand> expression, option<string> inlineComment, option<Item> lineEnd)
    {
      // An entry without an inline comment stores an empty comment string, and the line-end option
      // is not kept.
      return new Item.KeyValue(GetText(key), expression, inlineComment.WithDefault(string.Empty));
    }

    private List<Item> start(List<Item> lines)
    {
      return lines;
    }

    /// <summary>
    /// Returns true when the memo holds an attempt at exactly this position. It then gives that
    /// attempt's end (-1 for a remembered failure) and, only for a success, its result. When it
    /// returns false, end holds a leftover value that callers overwrite or ignore.
    /// </summary>
    private static bool TryRecall<T>(RuleMemo<T> memo, int pos, ref T result, out int end)
    {
      end = memo.End;
      if (memo.Pos != pos)
        return false;
      if (memo.End >= 0)
        result = memo.Result;
      return true;
    }

    /// <summary>
    /// Stores the outcome of the attempt at pos and calls build only on success, so actions never
    /// see the default tokens left by a partial match. On failure the ref result is untouched, and
    /// MaxRollback rises to pos if pos is further than before.
    /// </summary>
    private static int Complete<T>(RuleMemo<T> memo, int pos, int end, System.Func<T> build, ref T result)
    {
      memo.Pos = pos;
      memo.End = end;
      if (end >= 0)
      {
        result = build();
        memo.Result = result;
      }
      else if (memo.MaxRollback < pos)
      {
        memo.MaxRollback = pos;
      }
      return end;
    }

    /// <summary>
    /// Returns the position after expected, or -1 when pos is at the end or holds another char.
    /// </summary>
    private static int MatchChar(int pos, string text, char expected)
    {
      if (pos < text.Length && text[pos] == expected)
        return pos + 1;
      return -1;
    }

    /// <summary>
    /// Covers tab, vertical tab, form feed and the Unicode space separators. Line breaks are
    /// excluded so the newline rules still see them.
    /// </summary>
    private static bool IsSpace(char ch)
    {
      return ch == '\t' || ch == '\v' || ch == '\f' || ch == ' ' || ch == '\u00A0' || ch == '\u1680'
        || (ch >= '\u2000' && ch <= '\u200A') || ch == '\u202F' || ch == '\u205F' || ch == '\u3000';
    }

    private static int SkipSpaces(int pos, string text)
    {
      int current = pos;
      while (current < text.Length && IsSpace(text[current]))
        current++;
      return current;
    }

    /// <summary>
    /// Accepts only \n or \r\n, so a lone \r is not a line break.
    /// </summary>
    private static int MatchLineBreak(int pos, string text)
    {
      if (pos < text.Length)
      {
        char ch = text[pos];
        if (ch == '\n')
          return pos + 1;
        if (ch == '\r' && pos + 1 < text.Length && text[pos + 1] == '\n')
          return pos + 2;
      }
      return -1;
    }

    /// <summary>
    /// Allows spaces before the line break. ParseInlineComment uses this to find where a comment
    /// stops.
    /// </summary>
    private static int MatchNewLine(int pos, string text)
    {
      return MatchLineBreak(SkipSpaces(pos, text), text);
    }

    private static bool IsLetter(char ch)
    {
      return (ch >= 'A' && ch <= 'Z') || ch == '_' || (ch >= 'a' && ch <= 'z');
    }

    private static bool IsIdentifierPart(char ch)
    {
      return ch == '.' || (ch >= '0' && ch <= '9') || IsLetter(ch);
    }

    /// <summary>
    /// An identifier starts with an ASCII letter or underscore and continues with those, digits and
    /// dots. For example, menu.file_2 matches whole while 2menu fails.
    /// </summary>
    private static int MatchIdentifier(int pos, string text)
    {
      if (pos >= text.Length || !IsLetter(text[pos]))
        return -1;
      int current = pos + 1;
      while (current < text.Length && IsIdentifierPart(text[current]))
        current++;
      return current;
    }

    private static int MatchEscapeSequence(int pos, string text)
    {
      // A backslash escapes any single following char, including a quote or another backslash. A
      // backslash that is the last char of the text does not match.
      if (pos < text.Length && text[pos] == '\\' && pos + 1 < text.Length)
        return pos + 2;
      return -1;
    }

    private static int MatchRegularCharacter(int pos, string text)
    {
      // Quote and backslash are excluded so the literal loop stops at the closing quote and hands
      // escapes to MatchEscapeSequence.
      if (pos < text.Length && text[pos] != '\'' && text[pos] != '\\')
        return pos + 1;
      return -1;
    }

    /// <summary>
    /// This rule never fails: it collects as many lines as match and returns the position where
    /// none does. That position is below the text length when trailing input fits no rule.
    /// </summary>
    private int ParseStart(int pos, string text, ref List<Item> result)
    {
      int end;
      if (TryRecall(_startMemo, pos, ref result, out end))
        return end;

      List<Item> lines = new List<Item>();
      Item line = null;
      int current = pos;
      while (true)
      {
        // Key-value is tried first, then comment, then blank line. Each has a distinct first
        // non-space char, so the order only decides which rule records the failure.
        int next = ParseKeyValue(current, text, ref line);
        if (next < 0)
          next = ParseComment(current, text, ref line);
        if (next < 0)
          next = ParseNewLine(current, text, ref line);
        if (next < 0)
          break;
        // line holds the result of whichever rule matched, because a failed rule leaves the ref
        // value untouched.
        lines.Add(line);
        current = next;
      }
      return Complete(_startMemo, pos, current, () => start(lines), ref result);
    }

    private int ParseNewLine(int pos, string text, ref Item result)
    {
      int end;
      if (TryRecall(_newLineMemo, pos, ref result, out end))
        return end;

      NToken lineEnd = default(NToken);
      // Spaces before the break belong to the blank line, so a line of only spaces counts as
      // blank.
      int lineStart = SkipSpaces(pos, text);
      end = MatchLineBreak(lineStart, text);
      if (end >= 0)
        lineEnd = new NToken(lineStart, end);
      return Complete(_newLineMemo, pos, end, () => newLine(lineEnd), ref result);
    }

    /// <summary>
    /// A comment line needs a line break after it. A comment on the last line with no break is
    /// therefore not matched, and ParseStart stops before it.
    /// </summary>
    private int ParseComment(int pos, string text, ref Item result)
    {
      int end;
      if (TryRecall(_commentMemo, pos, ref result, out end))
        return end;

      string commentText = null;
      Item lineEnd = null;
      int afterComment = ParseInlineComment(pos, text, ref commentText);
      end = afterComment < 0 ? -1 : ParseNewLine(afterComment, text, ref lineEnd);
      return Complete(_commentMemo, pos, end, () => comment(commentText, lineEnd), ref result);
    }

    /// <summary>
    /// Spaces before the semicolon are skipped. The value runs to the first point where optional
    /// spaces and a line break follow, or to the end of the text, leaving trailing spaces for the
    /// newline rule. For "; note  \n" the value is " note".
    /// </summary>
    private int ParseInlineComment(int pos, string text, ref string result)
    {
      int end;
      if (TryRecall(_inlineCommentMemo, pos, ref result, out end))
        return end;

      NToken semicolon = default(NToken);
      NToken value = default(NToken);
      end = -1;
      int beforeSemicolon = SkipSpaces(pos, text);
      int afterSemicolon = MatchChar(beforeSemicolon, text, ';');
      if (afterSemicolon >= 0)
      {
        semicolon = new NToken(beforeSemicolon, afterSemicolon);
        int current = afterSemicolon;
        while (MatchNewLine(current, text) < 0 && current < text.Length)
          current++;
        value = new NToken(afterSemicolon, current);
        end = current;
      }
      return Complete(_inlineCommentMemo, pos, end, () => inlineComment(semicolon, value), ref result);
    }

    /// <summary>
    /// The key must start exactly at pos with no leading spaces, while spaces are allowed around
    /// the equals sign. After the expression, both the inline comment and the line break are
    /// optional, so the last line of the text may end without a break.
    /// </summary>
    private int ParseKeyValue(int pos, string text, ref Item result)
    {
      int end;
      if (TryRecall(_keyValueMemo, pos, ref result, out end))
        return end;

      NToken key = default(NToken);
      NToken equals = default(NToken);
      list<Operand> operands = null;
      option<string> commentValue = null;
      option<Item> lineEnd = null;
      end = -1;

      int afterKey = MatchIdentifier(pos, text);
      if (afterKey >= 0)
      {
        key = new NToken(pos, afterKey);
        int beforeEquals = SkipSpaces(afterKey, text);
        int afterEquals = MatchChar(beforeEquals, text, '=');
        if (afterEquals >= 0)
        {
          equals = new NToken(beforeEquals, afterEquals);
          int afterExpression = ParseExpression(SkipSpaces(afterEquals, text), text, ref operands);
          if (afterExpression >= 0)
          {
            string commentText = null;
            int afterComment = ParseInlineComment(afterExpression, text, ref commentText);
            int current;
            if (afterComment >= 0)
            {
              commentValue = new option<string>.Some(commentText);
              current = afterComment;
            }
            else
            {
              commentValue = option<string>.None._N_constant_object;
              current = afterExpression;
            }

            Item newLineItem = null;
            // If other text remains before the line break, the entry ends at current, and
            // ParseStart then fails to match there.
            int afterNewLine = ParseNewLine(current, text, ref newLineItem);
            if (afterNewLine >= 0)
            {
              lineEnd = new option<Item>.Some(newLineItem);
              end = afterNewLine;
            }
            else
            {
              lineEnd = option<Item>.None._N_constant_object;
              end = current;
            }
          }
        }
      }
      return Complete(_keyValueMemo, pos, end, () => keyValue(key, equals, operands, commentValue, lineEnd), ref result);
    }

    /// <summary>
    /// Each plus must directly follow the previous operand's end, which works because operands
    /// already consume their trailing spaces. For a + $n the tail holds one entry. A plus with no
    /// operand after it stops the loop before that plus and leaves it unconsumed.
    /// </summary>
    private int ParseExpression(int pos, string text, ref list<Operand> result)
    {
      int end;
      if (TryRecall(_expressionMemo, pos, ref result, out end))
        return end;

      Operand head = null;
      List<Nemerle.Builtins.Tuple<NToken, Operand>> tail = null;
      end = -1;
      int afterHead = ParseOperand(pos, text, ref head);
      if (afterHead >= 0)
      {
        tail = new List<Nemerle.Builtins.Tuple<NToken, Operand>>();
        Operand next = null;
        int current = afterHead;
        while (true)
        {
          int afterPlus = MatchChar(current, text, '+');
          if (afterPlus < 0)
            break;
          NToken plus = new NToken(current, afterPlus);
          int afterOperand = ParseOperand(SkipSpaces(afterPlus, text), text, ref next);
          if (afterOperand < 0)
            break;
          tail.Add(new Nemerle.Builtins.Tuple<NToken, Operand>(plus, next));
          current = afterOperand;
        }
        end = current;
      }
      return Complete(_expressionMemo, pos, end, () => expression(head, tail), ref result);
    }

    /// <summary>
    /// Alternatives are tried in the order literal, parameter, reference, plural form. Each starts
    /// with a different char (quote, dollar, letter or underscore, brace), so at most one can match
    /// at a position. Trailing spaces after the operand are consumed here.
    /// </summary>
    private int ParseOperand(int pos, string text, ref Operand result)
    {
      int end;
      if (TryRecall(_operandMemo, pos, ref result, out end))
        return end;

      Operand operand = null;
      int afterOperand = ParseLiteral(pos, text, ref operand);
      if (afterOperand < 0)
        afterOperand = ParseParameter(pos, text, ref operand);
      if (afterOperand < 0)
        afterOperand = ParseReference(pos, text, ref operand);
      if (afterOperand < 0)
        afterOperand = ParsePluralForm(pos, text, ref operand);
      end = afterOperand < 0 ? -1 : SkipSpaces(afterOperand, text);
      return Complete(_operandMemo, pos, end, () => operand, ref result);
    }

    /// <summary>
    /// Matches a form like {$n: 'one', 'many'}, with spaces allowed after the brace, around the
    /// colon and after commas, and at least one option required. A comma not followed by a literal
    /// ends the option loop. The closing brace must then be at the current position, or the whole
    /// form fails.
    /// </summary>
    private int ParsePluralForm(int pos, string text, ref Operand result)
    {
      int end;
      if (TryRecall(_pluralFormMemo, pos, ref result, out end))
        return end;

      NToken open = default(NToken);
      NToken colon = default(NToken);
      NToken close = default(NToken);
      Operand parameterOperand = null;
      Operand head = null;
      List<Nemerle.Builtins.Tuple<NToken, Operand>> tail = null;
      end = -1;

      int afterOpen = MatchChar(pos, text, '{');
      if (afterOpen >= 0)
      {
        open = new NToken(pos, afterOpen);
        int afterParameter = ParseParameter(SkipSpaces(afterOpen, text), text, ref parameterOperand);
        if (afterParameter >= 0)
        {
          int beforeColon = SkipSpaces(afterParameter, text);
          int afterColon = MatchChar(beforeColon, text, ':');
          if (afterColon >= 0)
          {
            colon = new NToken(beforeColon, afterColon);
            int afterHead = ParseLiteral(SkipSpaces(afterColon, text), text, ref head);
            if (afterHead >= 0)
            {
              tail = new List<Nemerle.Builtins.Tuple<NToken, Operand>>();
              Operand option = null;
              int current = afterHead;
              while (true)
              {
                int afterComma = MatchChar(current, text, ',');
                if (afterComma < 0)
                  break;
                NToken comma = new NToken(current, afterComma);
                int afterOption = ParseLiteral(SkipSpaces(afterComma, text), text, ref option);
                if (afterOption < 0)
                  break;
                tail.Add(new Nemerle.Builtins.Tuple<NToken, Operand>(comma, option));
                current = afterOption;
              }

              int afterClose = MatchChar(current, text, '}');
              if (afterClose >= 0)
                close = new NToken(current, afterClose);
              end = afterClose;
            }
          }
        }
      }
      return Complete(_pluralFormMemo, pos, end, () => pluralForm(open, parameterOperand, colon, head, tail, close), ref result);
    }

    /// <summary>
    /// A bare identifier becomes a Reference operand carrying that identifier's text.
    /// </summary>
    private int ParseReference(int pos, string text, ref Operand result)
    {
      int end;
      if (TryRecall(_referenceMemo, pos, ref result, out end))
        return end;

      NToken key = default(NToken);
      end = MatchIdentifier(pos, text);
      if (end >= 0)
        key = new NToken(pos, end);
      return Complete(_referenceMemo, pos, end, () => reference(key), ref result);
    }

    /// <summary>
    /// The identifier must follow the dollar sign immediately, with no space between them.
    /// </summary>
    private int ParseParameter(int pos, string text, ref Operand result)
    {
      int end;
      if (TryRecall(_parameterMemo, pos, ref result, out end))
        return end;

      NToken dollar = default(NToken);
      NToken name = default(NToken);
      end = -1;
      int afterDollar = MatchChar(pos, text, '$');
      if (afterDollar >= 0)
      {
        dollar = new NToken(pos, afterDollar);
        end = MatchIdentifier(afterDollar, text);
        if (end >= 0)
          name = new NToken(afterDollar, end);
      }
      return Complete(_parameterMemo, pos, end, () => parameter(dollar, name), ref result);
    }

    /// <summary>
    /// Scans from the opening quote to the next unescaped quote. The closing quote is required, and
    /// spaces after it are consumed. An unterminated literal, or a backslash as the last char of
    /// the text, makes the rule fail.
    /// </summary>
    private int ParseLiteral(int pos, string text, ref Operand result)
    {
      int end;
      if (TryRecall(_literalMemo, pos, ref result, out end))
        return end;

      NToken open = default(NToken);
      NToken value = default(NToken);
      NToken close = default(NToken);
      end = -1;

      int afterOpen = MatchChar(pos, text, '\'');
      if (afterOpen >= 0)
      {
        open = new NToken(pos, afterOpen);
        int current = afterOpen;
        while (current < text.Length && text[current] != '\'')
        {
          int next = MatchEscapeSequence(current, text);
          if (next < 0)
            next = MatchRegularCharacter(current, text);
          if (next < 0)
            break;
          current = next;
        }
        value = new NToken(afterOpen, current);

        int afterClose = MatchChar(current, text, '\'');
        if (afterClose >= 0)
          close = new NToken(current, afterClose);
        end = afterClose < 0 ? -1 : SkipSpaces(afterClose, text);
      }
      return Complete(_literalMemo, pos, end, () => literal(open, value, close), ref result);
    }

    /// <summary>
    /// Keeps the furthest failure position seen so far and the ids of the rules that failed there,
    /// clearing the list when a further position appears. A failure at position 0 raises maxPos but
    /// adds no id.
    /// </summary>
    private static void CollectRollback(int rollback, int id, ref int maxPos, List<int> ids)
    {
      if (maxPos < rollback)
      {
        maxPos = rollback;
        ids.Clear();
      }
      if (rollback > 0 && maxPos == rollback)
        ids.Add(id);
    }

    /// <summary>
    /// Ids are added in the call order below. For example, comment failing at 3 and parameter and
    /// literal both failing at 7 give (7, [9, 6]). If no rule failed past position 0, the list is
    /// empty.
    /// </summary>
    public Nemerle.Builtins.Tuple<int, List<int>> GetMaxRollbackPosAndIds()
    {
      int maxPos = -1;
      List<int> ids = new List<int>(42);
      CollectRollback(_startMemo.MaxRollback, 15, ref maxPos, ids);
      CollectRollback(_newLineMemo.MaxRollback, 1, ref maxPos, ids);
      CollectRollback(_commentMemo.MaxRollback, 3, ref maxPos, ids);
      CollectRollback(_inlineCommentMemo.MaxRollback, 2, ref maxPos, ids);
      CollectRollback(_keyValueMemo.MaxRollback, 14, ref maxPos, ids);
      CollectRollback(_expressionMemo.MaxRollback, 13, ref maxPos, ids);
      CollectRollback(_operandMemo.MaxRollback, 12, ref maxPos, ids);
      CollectRollback(_pluralFormMemo.MaxRollback, 11, ref maxPos, ids);
      CollectRollback(_referenceMemo.MaxRollback, 10, ref maxPos, ids);
      CollectRollback(_parameterMemo.MaxRollback, 9, ref maxPos, ids);
      CollectRollback(_literalMemo.MaxRollback, 6, ref maxPos, ids);
      return new Nemerle.Builtins.Tuple<int, List<int>>(maxPos, ids);
    }

    /// <summary>
    /// Returns the same position, with each id turned into a rule name through GetRuleName.
    /// </summary>
    public Nemerle.Builtins.Tuple<int, List<string>> GetMaxRollbackPosAndNames()
    {
      Nemerle.Builtins.Tuple<int, List<int>> rollback = GetMaxRollbackPosAndIds();
      List<int> ids = rollback.Field1;
      List<string> names = new List<string>(ids.Count);
      foreach (int id in ids)
        names.Add(GetRuleName(id));
      return new Nemerle.Builtins.Tuple<int, List<string>>(rollback.Field0, names);
    }

    /// <summary>
    /// Unknown ids yield a message string instead of an exception.
    /// </summary>
    public string GetRuleName(int id)
    {
      switch (id)
      {
        case 0: return "s";
        case 1: return "newLine";
        case 2: return "inlineComment";
        case 3: return "comment";
        case 4: return "escapeSequence";
        case 5: return "regularCharacter";
        case 6: return "literal";
        case 7: return "letter";
        case 8: return "identifier";
        case 9: return "parameter";
        case 10: return "reference";
        case 11: return "pluralForm";
        case 12: return "operand";
        case 13: return "expression";
        case 14: return "keyValue";
        case 15: return "start";
        default: return "Unknown rule id.";
      }
    }

    private void ResetMaxRollbackPos()
    {
      _startMemo.MaxRollback = -1;
      _newLineMemo.MaxRollback = -1;
      _commentMemo.MaxRollback = -1;
      _inlineCommentMemo.MaxRollback = -1;
      _keyValueMemo.MaxRollback = -1;
      _expressionMemo.MaxRollback = -1;
      _operandMemo.MaxRollback = -1;
      _pluralFormMemo.MaxRollback = -1;
      _referenceMemo.MaxRollback = -1;
      _parameterMemo.MaxRollback = -1;
      _literalMemo.MaxRollback = -1;
    }

    private void ResetMemoization()
    {
      _startMemo.Reset();
      _newLineMemo.Reset();
      _commentMemo.Reset();
      _inlineCommentMemo.Reset();
      _keyValueMemo.Reset();
      _expressionMemo.Reset();
      _operandMemo.Reset();
      _pluralFormMemo.Reset();
      _referenceMemo.Reset();
      _parameterMemo.Reset();
      _literalMemo.Reset();
    }

    /// <summary>
    /// Wraps TryParse and returns None only when the end position is negative.
    /// </summary>
    public option<List<Item>> Parse(string text)
    {
      Nemerle.Builtins.Tuple<int, List<Item>> parsed = TryParse(text);
      if (parsed.Field0 < 0)
        return option<List<Item>>.None._N_constant_object;
      return new option<List<Item>>.Some(parsed.Field1);
    }

    public option<List<Item>> Parse(SourceSnapshot source)
    {
      Nemerle.Builtins.Tuple<int, List<Item>> parsed = TryParse(source);
      if (parsed.Field0 < 0)
        return option<List<Item>>.None._N_constant_object;
      return new option<List<Item>>.Some(parsed.Field1);
    }

    /// <summary>
    /// Wraps the text in a new SourceSnapshot and parses it.
    /// </summary>
    public Nemerle.Builtins.Tuple<int, List<Item>> TryParse(string text)
    {
      return TryParse(new SourceSnapshot(text, 0, ""));
    }

    /// <summary>
    /// Both resets must run before parsing. Otherwise a memo slot left at position 0 by an earlier
    /// parse on this instance would be recalled, and old failure positions would be reported. The
    /// returned end is where ParseStart stopped, and the list holds the lines matched up to there.
    /// </summary>
    public Nemerle.Builtins.Tuple<int, List<Item>> TryParse(SourceSnapshot source)
    {
      if (source == null)
        throw new System.ArgumentNullException("source");
      ResetMemoization();
      ResetMaxRollbackPos();
      _parsingSource = source;
      List<Item> items = null;
      int end = ParseStart(0, _parsingSource.Text, ref items);
      return new Nemerle.Builtins.Tuple<int, List<Item>>(end, items);
    }

    private string GetText(NToken tok)
    {
      // Token positions come from scanning ParsingSource.Text, while the substring is taken from
      // OriginalText.
      return _parsingSource.OriginalText.Substring(tok.StartPos, tok.EndPos - tok.StartPos);
    }

    private Location GetLocation(NToken tok)
    {
      // Builds a location spanning the token's start and end in the current source.
      return new Location(_parsingSource, tok.StartPos, tok.EndPos);
    }
  }
}
