using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RE4Ganados
{
    /// <summary>
    /// One brain per spawned ganado.
    /// </summary>
    public sealed partial class GanadoBrain
    {
        /// <summary>The lit bomb detonates where it was released or where it came to rest, then the enemy fetches the weapon back.</summary>
        public void DetonateBomb()
        {
            if (!WeaponLit) return;
            // Captured before Armed is cleared below, since it picks both the explosion point and
            // whether the enemy takes the blast.
            bool flying = Armed;
            bombDetonating = flying;
            ExplosionPosition = flying ? Plugin.Instance.AxeRelease(this) : DropPosition;
            Armed = false;                    // the bare weapon can neither damage nor be thrown again
            WeaponLit = false;
            InFlight = false;
            WeaponLost = true;
            WeaponVelocity = Vector3.zero;
            // Bumped once per detonation, so each explosion gets a distinct serial.
            ExplosionSerial++;
            FuseAt = Plugin.Now;
            retrieveAt = Plugin.Now + 1.0;    // the enemy fetches it back
            Plugin.Instance.Dirty = true;
            // The finally clears bombDetonating even if the explosion or the hit throws.
            try
            {
                Plugin.Instance.DynamiteExplosion(this, ExplosionPosition);
                if (flying && !Enemy.isEnemyDead)
                    Hit(10000f, null, HitRegion.Head, false, false, ImpactKind.Blast);
            }
            finally { bombDetonating = false; }
        }

        /// <summary>Keep the bomb throw reserved until at least <paramref name="until"/>.</summary>
        public void ReserveThrow(double until)
        {
            // Max means a later call can extend the reservation but never shorten it.
            throwAt = Math.Max(throwAt, until);
        }

        /// <summary>
        /// Static, so every brain shares one owner per ladder.
        /// </summary>
        private static readonly Dictionary<InteractTrigger, GanadoBrain> ladderOwners = new Dictionary<InteractTrigger, GanadoBrain>();
        /// Ladder bottom's squared distance to our enemy.
        private float LadderBottomDistance(InteractTrigger t) => (t.bottomOfLadderPosition.position - Enemy.transform.position).sqrMagnitude;

        /// <summary>
        /// Example: a fuse due at now+5 becomes now+3, while one due at now+1 stays.
        /// </summary>
        void StartBombThrow(GanadoState state, double now)
        {
            // A new throw with the bomb still lit keeps an earlier deadline, but never lets it lie further than
            // three seconds out; an expired deadline is reset to three seconds from now.
            if (state == GanadoState.BombThrow && WeaponLit)
                FuseAt = FuseAt > now ? Math.Min(FuseAt, now + 3.0) : now + 3.0;
        }

        void DropWeapon()
        {
            // The chainsaw is never dropped; it only goes out when its holder dies.
            if (Weapon == VillageWeapon.Chainsaw)
            {
                if (Enemy.isEnemyDead || HitPoints <= 0f) WeaponLit = false;
                return;
            }
            if (!Armed) return;
            // A lit bomb held by a dead enemy goes off almost at once.
            if (Weapon == VillageWeapon.Dynamite)
            {
                if (WeaponLit && (Enemy.isEnemyDead || HitPoints <= 0f))
                {
                    // A fuse of zero or less counts as unset; otherwise Min keeps a sooner
                    // deadline than now plus about 0.033 s.
                    FuseAt = FuseAt > 0 ? Math.Min(FuseAt, Plugin.Now + 1.0 / 30.0) : Plugin.Now + 1.0 / 30.0;
                    Plugin.Instance.Dirty = true;
                }
                return;
            }
            // Any other weapon falls where the enemy stands and is fetched back later.
            WeaponLit = false;
            Armed = false;
            LandWeapon(Enemy.transform.position + Vector3.up * 0.3f);
            retrieveAt = Plugin.Now + 3.0;
        }
    }
}
