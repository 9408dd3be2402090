/*
 * Represents the parts of a KeyValue expression: literal text, a reference to a key, a named
 * parameter, and a plural choice driven by a parameter. Each part's ToString gives its text form,
 * and KeyValue joins these with " + ". Parameters get a $ prefix and plural forms are wrapped in
 * braces. Literals and references print bare, so the text alone does not tell them apart.
 */
using System.Text;

namespace NorveVia.Platform.Localization.Build.Core;

public abstract class Operand
{
  public class Literal : Operand
  {
    public readonly string value;

    public Literal(string value)
    {
      this.value = value;
    }

    public override string ToString()
    {
      return value;
    }
    
    public string Value => value;
  }
  
  public class Reference : Operand
  {
    public readonly string key;

    public Reference(string key)
    {
      this.key = key;
    }

    public override string ToString()
    {
      // Prints with no marker, the same way as Literal.
      return key;
    }
    
    public string Key => key;
  }
  
  public class Parameter : Operand
  {
    public readonly string name;

    public Parameter(string name)
    {
      this.name = name;
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      return sb.
        Append('$').
        Append(name).
        ToString();
    }
    
    public string Name => name;
  }
  
  public class PluralForm : Operand
  {
    public readonly string parameterName;
    public readonly Nemerle.Core.list<Operand.Literal> values;

    public PluralForm(string parameterName, Nemerle.Core.list<Operand.Literal> values)
    {
      this.parameterName = parameterName;
      this.values = values;
    }

    public override string ToString()
    {
      // For parameter "n" with values "file" and "files", this gives "{$n: file, files}". Each
      // value is written through Literal.ToString.
      var sb = new StringBuilder();
      return sb.
        Append('{').
        Append('$').
        Append(parameterName).
        Append(": ").
        Append(string.Join(", ", values)).
        Append("}").
        ToString();
    }
    
    public string ParameterName => parameterName;
    public Nemerle.Core.list<Operand.Literal> Values => values;
  }
}
