/*
 * A networked ground rune arms after a delay, detonates when a hostile monster comes near, then
 * flashes and removes itself. All shared state is read from the ZDO: spawn time, damage
 * multiplier, kind index, fired flag and caster id. Every client animates the ring and the
 * optional light from the shared age and fired flag. Only the ZDO owner scans for enemies, applies
 * damage and destroys the object, either after the flash or once the lifetime runs out. Update
 * does nothing until the kind key has arrived; the texture and light colour are applied at that
 * point.
 */
using System;
using UnityEngine;

namespace RuneTraps
{
    public class RuneTrap : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys. KeyBorn holds DateTime ticks of network time, which GetAge reads.
        /// KeyCasterUser and KeyCasterId are combined into the attacker ZDOID in Detonate.
        /// </summary>
        public const string KeyBorn = "rt_born";
        public const string KeyMult = "rt_mult";
        public const string KeyKind = "rt_kind";
        public const string KeyFired = "rt_fired";
        public const string KeyCasterUser = "rt_cu";
        public const string KeyCasterId = "rt_ci";

        /// <summary>
        /// Seconds the detonation flash lasts. Animate uses it to time the expansion and fade, and
        /// the owner waits this long before destroying the object, so the flash finishes first.
        /// </summary>
        private const float FlashDuration = 0.7f;

        private ZNetView _nview;
        private Transform _ring;
        private Light _light;
        private Material _mat;
        private RuneKind _kind;
        private bool _kindApplied;
        private bool _fired;
        private float _firedAt;
        private float _scanTimer;
        private float _spin;
        /// <summary>
        /// Static, so it is shared by every rune: the component dump and the hidden-renderer log
        /// are written only for the first SuppressStrayRenderers call in the process.
        /// </summary>
        private static bool _dumped;
        /// <summary>
        /// Makes sure the second clean-up pass runs once, when the kind data first arrives.
        /// </summary>
        private bool _suppressedLate;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ring = transform.Find("Ring");

            RemoveColliders();
            SuppressStrayRenderers();

            if (_ring != null)
            {
                var r = _ring.GetComponent<Renderer>();
                if (r != null)
                {
                    // Renderer.material gives this rune its own material copy, so alpha and
                    // texture changes affect only this rune. OnDestroy frees the copy. It starts
                    // fully transparent until Animate runs.
                    _mat = r.material;
                    _mat.color = new Color(1f, 1f, 1f, 0f);
                }
            }

            // The null check covers the case where the config entry has not been bound yet.
            if (RuneTrapsPlugin.UseLight != null && RuneTrapsPlugin.UseLight.Value)
            {
                var lightGo = new GameObject("RuneLight");
                lightGo.transform.SetParent(transform, false);
                lightGo.transform.localPosition = new Vector3(0f, 0.6f, 0f);
                _light = lightGo.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.range = 6f;
                // Starts dark; Animate drives the intensity from the glow value every frame.
                _light.intensity = 0f;
                _light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Includes inactive children. Destroy is deferred to the end of the frame. Any exception
        /// is only logged, so Awake still goes on to hide renderers and create the light.
        /// </summary>
        private void RemoveColliders()
        {
            try
            {
                foreach (var col in GetComponentsInChildren<Collider>(true))
                {
                    if (col != null) Destroy(col);
                }
                foreach (var rb in GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb != null) Destroy(rb);
                }
            }
            catch (Exception e)
            {
                RuneTrapsPlugin.Log.LogWarning("Não consegui remover os colisores da runa: " + e.Message);
            }
        }

        // A runa devia ser só um círculo. Em jogo aparecem várias pegadas/cópias.
        // Aqui a gente descobre o que é cada renderer extra (pra gente saber o
        // caminho exato no inspector) e esconde tudo que não é o Ring.
        private void SuppressStrayRenderers()
        {
            // Diagnostic dump that logs each child transform with its component type names, to
            // locate extra renderers.
            if (!_dumped)
            {
                foreach (var go in GetComponentsInChildren<Transform>(true))
                {
                    var names = new System.Text.StringBuilder();
                    foreach (var c in go.GetComponents<Component>())
                    {
                        if (c != null) names.Append(c.GetType().Name).Append(' ');
                    }
                    RuneTrapsPlugin.Log.LogInfo("[diagnóstico] runa: '" + go.name + "' -> " + names);
                }
            }

            foreach (var rend in GetComponentsInChildren<Renderer>(true))
            {
                // Only the Ring's renderer stays on. Every other renderer is disabled, not
                // destroyed.
                if (_ring != null && rend.transform == _ring) continue;
                if (!_dumped)
                {
                    RuneTrapsPlugin.Log.LogInfo("[diagnóstico] renderer extra escondido: '"
                        + rend.gameObject.name + "' (" + rend.GetType().Name + ")");
                }
                rend.enabled = false;
            }
            // Set after the first call, so later runes and the late pass in Update skip the
            // logging but still hide renderers.
            _dumped = true;
        }

        private void OnDestroy()
        {
            if (_mat != null)
            {
                // Frees the per-instance material copy made in Awake.
                Destroy(_mat);
            }
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid()) return;
            var zdo = _nview.GetZDO();
            if (zdo == null) return;

            if (!_kindApplied)
            {
                // A value of -1 means the kind has not synced yet. Returning here skips Animate,
                // so the ring stays at the alpha 0 set in Awake.
                int k = zdo.GetInt(KeyKind, -1);
                if (k < 0) return; // os dados ainda não chegaram
                _kind = RuneKinds.Get(k);
                if (_kind == null) return;
                if (_mat != null) _mat.mainTexture = _kind.Texture;
                if (_light != null) _light.color = _kind.LightColor;
                _kindApplied = true;

                // The second clean-up pass catches colliders and renderers that appear after
                // Awake.
                if (!_suppressedLate)
                {
                    _suppressedLate = true;
                    RemoveColliders();
                    SuppressStrayRenderers();
                }
            }

            float age = GetAge(zdo);

            // detonação: qualquer jogador que esteja com a runa na rede dispara o efeito visual
            if (!_fired && zdo.GetInt(KeyFired, 0) == 1)
            {
                _fired = true;
                _firedAt = Time.time;
            }

            Animate(age);

            // Everything below runs only on the owner: destruction, expiry, arming and scanning.
            if (!_nview.IsOwner()) return;

            if (_fired)
            {
                if (Time.time - _firedAt > FlashDuration)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }

            if (age > RuneTrapsPlugin.Lifetime.Value)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // Until the arm delay passes, no scanning happens.
            if (age < RuneTrapsPlugin.ArmDelay.Value) return;

            // Scans at most every 0.1 s. _scanTimer starts at 0, so the first scan happens on the
            // first armed frame.
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f) return;
            _scanTimer = 0.1f;

            if (HasEnemyInTriggerRadius())
            {
                Detonate(zdo);
            }
        }

        private static float GetAge(ZDO zdo)
        {
            // A missing spawn time gives an age of 0, so the rune counts as just created: it stays
            // unarmed and the lifetime check never passes.
            long born = zdo.GetLong(KeyBorn, 0L);
            if (born == 0L || ZNet.instance == null) return 0f;
            // Born ticks are turned back into a DateTime and subtracted from network time. For
            // example, a spawn 5 s ago gives an age of 5.
            return (float)(ZNet.instance.GetTime() - new DateTime(born)).TotalSeconds;
        }

        private static bool IsTriggerTarget(Character c)
        {
            // Triggering requires a MonsterAI component. IsDamageTarget does not, so
            // non-player-faction characters without MonsterAI can be hurt but cannot set the rune
            // off.
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) return false;
            if (c.GetFaction() == Character.Faction.Players) return false;
            return c.GetComponent<MonsterAI>() != null;
        }

        private static bool IsDamageTarget(Character c)
        {
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) return false;
            return c.GetFaction() != Character.Faction.Players;
        }

        private bool HasEnemyInTriggerRadius()
        {
            var pos = transform.position;
            float r = RuneTrapsPlugin.TriggerRadius.Value;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!IsTriggerTarget(c)) continue;
                var p = c.transform.position;
                float dx = p.x - pos.x;
                float dz = p.z - pos.z;
                // Horizontal distance only, in the XZ plane, plus half the character's radius.
                // With a trigger radius of 2.5 and a character radius of 0.8, the rune fires
                // within 2.9 m.
                if (Mathf.Sqrt(dx * dx + dz * dz) > r + c.GetRadius() * 0.5f) continue;
                // The vertical gap must also be under 2.5 m, so creatures far above or below are
                // ignored.
                if (Mathf.Abs(p.y - pos.y) >= 2.5f) continue;
                return true;
            }
            return false;
        }

        private void Detonate(ZDO zdo)
        {
            // The fired flag is written first so other clients start their flash. Damage itself is
            // applied only here, on the owner.
            zdo.Set(KeyFired, 1);
            _fired = true;
            _firedAt = Time.time;

            float mult = zdo.GetFloat(KeyMult, 1f);
            long casterUser = zdo.GetLong(KeyCasterUser, 0L);
            long casterId = zdo.GetLong(KeyCasterId, 0L);
            // The attacker id is rebuilt from the two stored longs. If they are missing it becomes
            // (0, 0).
            var attacker = new ZDOID(casterUser, (uint)casterId);
            var center = transform.position;
            float radius = _kind.Radius.Value;

            foreach (var c in Character.GetAllCharacters())
            {
                if (!IsDamageTarget(c)) continue;
                float d = Vector3.Distance(c.transform.position, center);
                // Damage uses 3D distance against the kind's radius plus the full character
                // radius, unlike the trigger's horizontal half-radius test.
                if (d > radius + c.GetRadius()) continue;

                var hit = new HitData();
                // Each element is scaled by the multiplier, which defaults to 1. For example, fire
                // 20 with a multiplier of 1.5 deals 30.
                hit.m_damage.m_fire = _kind.Fire.Value * mult;
                hit.m_damage.m_frost = _kind.Frost.Value * mult;
                hit.m_damage.m_lightning = _kind.Lightning.Value * mult;
                hit.m_damage.m_poison = _kind.Poison.Value * mult;
                hit.m_damage.m_blunt = _kind.Blunt.Value * mult;

                var point = c.GetCenterPoint();
                var dir = point - center;
                // The push direction gets an upward component of at least 0.3 before normalising,
                // so targets at the same height are knocked up as well as outward.
                dir.y = Mathf.Max(dir.y, 0.3f);
                hit.m_point = point;
                hit.m_dir = dir.normalized;
                hit.m_pushForce = _kind.Push.Value;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                hit.m_attacker = attacker;
                hit.m_blockable = false;
                hit.m_dodgeable = false;

                c.Damage(hit);
            }
        }

        private void Animate(float age)
        {
            // The 0.01 floor keeps age / arm from dividing by zero when the arm delay is 0.
            float arm = Mathf.Max(0.01f, RuneTrapsPlugin.ArmDelay.Value);
            float alpha;
            float glow;
            // The resting ring is a little wider than the trigger area: a radius of 2.5 gives a
            // scale of 5.5.
            float ringScale = RuneTrapsPlugin.TriggerRadius.Value * 2.2f;

            if (_fired)
            {
                float t = Mathf.Clamp01((Time.time - _firedAt) / FlashDuration);
                // Quadratic ease-out: t = 0.5 gives 0.75, so the expansion is fast at first and
                // slows down.
                float eased = 1f - (1f - t) * (1f - t);
                // During the flash the ring grows from its resting size to the kind's damage
                // diameter.
                ringScale = Mathf.Lerp(ringScale, _kind.Radius.Value * 2f, eased);
                alpha = 1f - t;
                glow = Mathf.Lerp(6f, 0f, t);
            }
            else
            {
                bool armed = age >= arm;
                // Fades in from 0.15 to 0.95 over the arm delay. With an arm delay of 1 s, an age
                // of 0.5 gives 0.55.
                alpha = armed ? 0.95f : Mathf.Lerp(0.15f, 0.95f, Mathf.Clamp01(age / arm));
                // Once armed, the glow pulses between 0.9 and 1.5. Before that it stays at 0.4.
                glow = armed ? 1.2f + 0.3f * Mathf.Sin(Time.time * 4f) : 0.4f;

                float remaining = RuneTrapsPlugin.Lifetime.Value - age;
                // In the last 3 seconds alpha and glow fall linearly to zero. With 1.5 s remaining
                // the factor is 0.5.
                if (remaining < 3f)
                {
                    float f = Mathf.Clamp01(remaining / 3f);
                    alpha *= f;
                    glow *= f;
                }
            }

            if (_ring != null)
            {
                _spin += Time.deltaTime * (_fired ? 240f : 12f);
                // Euler(90, 0, 0) lays the quad flat, matching the prefab; the extra rotation
                // spins it around its own Z, which points along world up.
                _ring.localRotation = Quaternion.Euler(90f, 0f, 0f) * Quaternion.Euler(0f, 0f, _spin);
                _ring.localScale = new Vector3(ringScale, ringScale, 1f);
            }

            // Alpha is written only when the shader exposes _Color.
            if (_mat != null && _mat.HasProperty("_Color"))
            {
                _mat.color = new Color(1f, 1f, 1f, alpha);
            }

            if (_light != null)
            {
                _light.intensity = Mathf.Max(0f, glow);
            }
        }
    }
}
