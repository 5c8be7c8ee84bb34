/*
 * Contract for random generators seeded by a uint array, with savable and restorable state.
 */
namespace Cobalt.Base.Rng
{
	public interface IRng
	{
		int SeedLength { get; }
		void Reset(uint[] seed);
		uint MaxValue { get; }
		uint GetNext();
		uint[] SaveState();
		void LoadState(uint[] state);
	}
}
