/*
 * Two value types: a pair of ally and enemy counts, and a key made of a player, session, portal
 * and policy object together with the portal's prefab name and tag and the ally and enemy
 * settings. The key's equality compares the four object fields by reference, the strings ordinally
 * and the flags and modes by value. Its hash mirrors that with identity hashes, so two keys match
 * only when they hold the very same objects and equal settings. IsForPortal tests one key against
 * a portal by reference.
 */
using System;

namespace TeleportCreatures
{
    internal readonly struct CreaturePreviewCounts : IEquatable<CreaturePreviewCounts>
    {
        public CreaturePreviewCounts(int allyCount, int enemyCount)
        {
            AllyCount = allyCount;
            EnemyCount = enemyCount;
        }

        public int AllyCount { get; }
        public int EnemyCount { get; }

        public bool Equals(CreaturePreviewCounts other) =>
            AllyCount == other.AllyCount && EnemyCount == other.EnemyCount;

        public override bool Equals(object obj) =>
            obj is CreaturePreviewCounts other && Equals(other);

        /// <summary>
        /// Multiplying by 397 before the XOR keeps swapped counts apart: (2, 3) hashes to 794 ^ 3 =
        /// 793, while (3, 2) gives 1191 ^ 2 = 1189.
        /// </summary>
        public override int GetHashCode() => (AllyCount * 397) ^ EnemyCount;
    }

    internal readonly struct CreaturePreviewCacheKey : IEquatable<CreaturePreviewCacheKey>
    {
        /// <summary>
        /// Gives a null player, session or portal one shared identity to hash, so keys whose null
        /// fields compare equal under == also hash alike.
        /// </summary>
        private static class NullIdentity
        {
            public static readonly object Value = new object();
        }

        private readonly object _player;
        private readonly object _session;
        private readonly object _portal;
        private readonly object _policy;
        private readonly string _prefabName;
        private readonly string _tag;
        private readonly bool _includeAllies;
        private readonly AllyTransportMessageMode _allyDisplayMode;
        private readonly AllySelectionMode _allyMode;
        private readonly bool _includeEnemies;
        private readonly AllyTransportMessageMode _enemyDisplayMode;
        private readonly EnemyPortalMode _enemyMode;

        public CreaturePreviewCacheKey(
            object player,
            object session,
            object portal,
            object policy,
            string prefabName,
            string tag,
            bool includeAllies,
            AllyTransportMessageMode allyDisplayMode,
            AllySelectionMode allyMode,
            bool includeEnemies,
            AllyTransportMessageMode enemyDisplayMode,
            EnemyPortalMode enemyMode)
        {
            _player = player;
            _session = session;
            _portal = portal;
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            // Null prefab names and tags become empty, so null and "" make equal keys and the
            // ordinal string hash never receives null.
            _prefabName = prefabName ?? string.Empty;
            _tag = tag ?? string.Empty;
            _includeAllies = includeAllies;
            _allyDisplayMode = allyDisplayMode;
            _allyMode = allyMode;
            _includeEnemies = includeEnemies;
            _enemyDisplayMode = enemyDisplayMode;
            _enemyMode = enemyMode;
        }

        public bool IsForPortal(object portal) => _portal == portal;

        public bool Equals(CreaturePreviewCacheKey other)
        {
            // == on the object fields compares references, so two distinct objects with the same
            // contents give different keys.
            return _player == other._player
                && _session == other._session
                && _portal == other._portal
                && _policy == other._policy
                && string.Equals(_prefabName, other._prefabName, StringComparison.Ordinal)
                && string.Equals(_tag, other._tag, StringComparison.Ordinal)
                && _includeAllies == other._includeAllies
                && _allyDisplayMode == other._allyDisplayMode
                && _allyMode == other._allyMode
                && _includeEnemies == other._includeEnemies
                && _enemyDisplayMode == other._enemyDisplayMode
                && _enemyMode == other._enemyMode;
        }

        public override bool Equals(object obj)
            => obj is CreaturePreviewCacheKey other && Equals(other);

        public override int GetHashCode()
        {
            // RuntimeHelpers.GetHashCode ignores any GetHashCode override, which keeps the hash
            // consistent with the reference comparisons in Equals.
            int hash = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_player ?? NullIdentity.Value);
            hash = AddHash(hash, System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_session ?? NullIdentity.Value));
            hash = AddHash(hash, System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_portal ?? NullIdentity.Value));
            hash = AddHash(hash, System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_policy));
            hash = AddHash(hash, StringComparer.Ordinal.GetHashCode(_prefabName));
            hash = AddHash(hash, StringComparer.Ordinal.GetHashCode(_tag));
            hash = AddHash(hash, _includeAllies ? 1 : 0);
            hash = AddHash(hash, (int)_allyDisplayMode);
            hash = AddHash(hash, (int)_allyMode);
            hash = AddHash(hash, _includeEnemies ? 1 : 0);
            hash = AddHash(hash, (int)_enemyDisplayMode);
            hash = AddHash(hash, (int)_enemyMode);
            return hash;
        }

        private static int AddHash(int hash, int value) => (hash * 397) ^ value;
    }
}
