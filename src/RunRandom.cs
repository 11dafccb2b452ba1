/*
 * Xorshift generator (shifts 13, 17, 5) whose entire state is one public uint, so callers can save
 * and restore the sequence exactly.
 */
namespace OdinsTrials {
    internal sealed class RunRandom {
        internal uint State;

        internal RunRandom(int seed) {
            State = (uint)seed;
            // Xorshift maps zero to zero forever, so a zero seed gets a fixed nonzero state.
            if (State == 0u)
                State = 2463534242u;
        }

        internal int Next() {
            uint value = State;
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            State = value;
            return (int)value & int.MaxValue;
        }

        internal int Next(int maximum) {
            return Next() % maximum;
        }
    }
}
