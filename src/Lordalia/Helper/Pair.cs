/*
 * Serializable struct holding two settable values, with a generic factory method.
 */
using System;

namespace Lordalia.Helper
{
  [Serializable]
  public struct Pair<FIRST, SECOND>
  { 
    public FIRST First { get; set; }
    public SECOND Second { get; set; }

    public static Pair<A, B> MakePair<A, B>(A first, B second)
    {
      return new Pair<A, B>() { First = first, Second = second };
    }
  }
}
