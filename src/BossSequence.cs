using System.Collections.Generic;

namespace OneMoreDawn
{
    /// <summary>
    /// One day's bosses, begun one at a time. A boss counts as finished once its reward path is done,
    /// so Finished is also the position of the boss being begun.
    /// </summary>
    internal sealed class BossSequence<T>
    {
        private readonly List<T> spawned = new List<T>();
        private readonly HashSet<T> reinforced = new HashSet<T>(), defeated = new HashSet<T>(), finished = new HashSet<T>();
        private int begun;

        internal BossSequence(int total) => Total = total;

        internal int Total { get; }
        internal int Finished => finished.Count;
        internal bool Complete => Finished >= Total;
        internal bool Reinforced => reinforced.Count > 0;

        /// <summary>
        /// A next boss is due: every begun boss is finished and not all are.
        /// </summary>
        internal bool Ready => begun == Finished && !Complete;

        /// <summary>
        /// Reserves the next boss's slot, unless a boss is under way or all have begun.
        /// </summary>
        internal bool TryBegin()
        {
            if (begun > Finished || begun >= Total) return false;
            begun++;
            return true;
        }

        /// <summary>
        /// Ties the reserved slot to the boss that took it.
        /// </summary>
        internal void Spawned(T boss)
        {
            if (spawned.Count < begun) spawned.Add(boss);
        }

        internal bool Owns(T boss) => spawned.Contains(boss);

        internal bool TryStartReinforcements(T boss) => Owns(boss) && !defeated.Contains(boss) && reinforced.Add(boss);

        internal bool TryDefeat(T boss) => Owns(boss) && defeated.Add(boss);

        internal bool FinishRewards(T boss) => defeated.Contains(boss) && finished.Add(boss);

        internal bool WasFinished(T boss) => finished.Contains(boss);
    }
}
