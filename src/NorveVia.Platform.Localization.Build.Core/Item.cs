/*
 * Models the lines of a key/value text format as three kinds of item, each of which writes itself
 * back to text through ToString: a key assignment built from operands, a comment, and a blank
 * line. Every rendering ends with Environment.NewLine, so concatenating the items' strings in
 * order rebuilds the text line by line.
 */
using System;
using System.Text;

namespace NorveVia.Platform.Localization.Build.Core;

public abstract class Item
{
  public class KeyValue : Item
  {
    public readonly string name;
    public readonly Nemerle.Core.list<Operand> expression;
    public readonly string keyValueComment;

    public KeyValue(string name, Nemerle.Core.list<Operand> expression, string keyValueComment)
    {
      this.name = name;
      this.expression = expression;
      this.keyValueComment = keyValueComment;
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      // Joins the operands with " + " through each operand's ToString. For name "Title", operands
      // Literal "Hi" and Parameter "user", and comment "note", this gives "Title = Hi + $user
      // ;note" and a newline. A null or whitespace-only comment adds nothing.
      return sb.
        Append(name).
        Append(" = ").
        Append(string.Join(" + ", expression)).
        Append(string.IsNullOrWhiteSpace(keyValueComment) ? string.Empty : " ;" + keyValueComment).
        Append(Environment.NewLine).
        ToString();
    }
    
    public string Name => name;
    public Nemerle.Core.list<Operand> Expression => expression;
    public string KeyValueComment => keyValueComment;
  }
  
  public class Comment : Item
  {
    public readonly string value;

    public Comment(string value)
    {
      this.value = value;
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      // Puts the text after a semicolon, the same marker KeyValue uses before a trailing comment.
      return sb.
        Append(';').
        Append(value).
        Append(Environment.NewLine).
        ToString();
    }
    
    public string Value => value;
  }
  
  public class NewLine : Item
  {
    /// <summary>
    /// The private constructor makes this the only instance, so every blank line shares one object.
    /// </summary>
    public static readonly Item.NewLine cached_object = new Item.NewLine();

    private NewLine()
    {
    }

    public override string ToString()
    {
      return Environment.NewLine;
    }
  }
}
