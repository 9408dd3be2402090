// A stand-in for the Nemerle runtime (Nemerle.dll and Nemerle.Peg.dll), which no package registry serves.
// Written from the callers in this repository, with only the members they use.
using System.Collections;
using System.Collections.Generic;

#pragma warning disable CS8981 // Nemerle names its list and option types in lower case.

namespace Nemerle.Core
{
  public abstract class list<T> : IEnumerable<T>
  {
    public sealed class Cons : list<T>
    {
      public readonly T hd;
      public readonly list<T> tl;

      public Cons(T hd, list<T> tl)
      {
        this.hd = hd;
        this.tl = tl;
      }
    }

    public sealed class Nil : list<T>
    {
      public static readonly list<T>.Nil _N_constant_object = new list<T>.Nil();

      private Nil()
      {
      }
    }

    public IEnumerator<T> GetEnumerator()
    {
      for (list<T> current = this; current is Cons cons; current = cons.tl)
        yield return cons.hd;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  public abstract class option<T>
  {
    public sealed class Some : option<T>
    {
      public readonly T val;

      public Some(T val)
      {
        this.val = val;
      }
    }

    public sealed class None : option<T>
    {
      public static readonly option<T>.None _N_constant_object = new option<T>.None();

      private None()
      {
      }
    }

    public T WithDefault(T defaultValue)
    {
      return this is Some some ? some.val : defaultValue;
    }
  }
}

namespace Nemerle.Builtins
{
  public sealed class Tuple<T0, T1>
  {
    public readonly T0 Field0;
    public readonly T1 Field1;

    public Tuple(T0 field0, T1 field1)
    {
      Field0 = field0;
      Field1 = field1;
    }
  }
}

namespace Nemerle.Collections
{
  using Nemerle.Core;

  public static class NList
  {
    public static list<T> ToList<T>(List<T> items)
    {
      list<T> result = list<T>.Nil._N_constant_object;
      for (int i = items.Count - 1; i >= 0; i--)
        result = new list<T>.Cons(items[i], result);
      return result;
    }
  }
}

namespace Nemerle.Peg
{
  public struct NToken
  {
    public readonly int StartPos;
    public readonly int EndPos;

    public NToken(int startPos, int endPos)
    {
      StartPos = startPos;
      EndPos = endPos;
    }
  }

  public class SourceSnapshot
  {
    public readonly string OriginalText;
    public readonly string Text;

    /// <summary>
    /// This stub ignores fileIndex and fileName, whereas the Nemerle.Peg class keeps them.
    /// </summary>
    public SourceSnapshot(string text, int fileIndex, string fileName)
    {
      OriginalText = text;
      Text = text;
    }
  }

  public struct Location
  {
    public readonly SourceSnapshot Source;
    public readonly int StartPos;
    public readonly int EndPos;

    public Location(SourceSnapshot source, int startPos, int endPos)
    {
      Source = source;
      StartPos = startPos;
      EndPos = endPos;
    }
  }
}
