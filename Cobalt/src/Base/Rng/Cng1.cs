/*
 * A linear congruential generator with one 32-bit word of state. The parameterless constructor
 * seeds it from Seed.Generate(). Seed also calls the static GetNext step to expand a single seed
 * into a vector.
 */
using System;

namespace Cobalt.Base.Rng
{
  /// <summary>
  /// A linear congruential RNG.
  /// </summary>
  public class Cng1
    : IRng
  {
    UInt32 state;

    public Cng1()         { Reset(Seed.Generate()); }
    public Cng1(UInt32 seed) { Reset(seed); }
    public Cng1(UInt32[] seed) { Reset(seed); }

    public Int32 SeedLength { get { return 1; } }

    public void Reset(UInt32 seed)
    {
      state = seed;
    }

    /// <summary>
    /// Only seed[0] is used, and any further elements are ignored.
    /// </summary>
    public void Reset(UInt32[] seed)
    {
      if (seed == null)
      {
        throw new ArgumentNullException ("seed");
      }
      if (seed.Length < 1)
      {
        throw new ArgumentException ("Seed is too short.", "seed");
      }

      state = seed[0];
    }

    public UInt32 MaxValue
    {
      get { return 0x7fff; }
    }

    public UInt32 GetNext()
    {
      return GetNext(ref state);
    }

    /// <summary>
    /// The multiply-add works modulo 2^32, and the output is bits 16 to 30 of the new state, which
    /// gives 0..32767. For example, state 0 becomes 2531011 and yields 38.
    /// </summary>
    internal static UInt32 GetNext(ref UInt32 state)
    {
      state = state * 214013 + 2531011;
      return (state >> 16) & 0x7fff;
    }

    /// <summary>
    /// A one-element vector, which is the only length LoadState accepts.
    /// </summary>
    public UInt32[] SaveState()
    {
      return new UInt32[] { state };
    }

    public void LoadState(UInt32[] state)
    {
      if (state == null)
      {
        throw new ArgumentNullException ("state");
      }
      if (state.Length != 1)
      {
        throw new ArgumentException ("Invalid state vector.", "state");
      }
      this.state = state[0];
    }
  }
}
