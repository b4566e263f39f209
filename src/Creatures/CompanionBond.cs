using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures;

// The bond a companion accumulates: pets, feeds, kills and time spent near its owner add to a
// numeric bond, which feeds its rank. The rank scales health, damage and size, tints the coat, and
// from rank three on adds a glow, from rank four the game's upgrade sparks.
// The bond is stored on the companion's ZDO, so it travels with the companion.
internal sealed class CompanionBond : MonoBehaviour
{
    internal const int PetBond = 15;
    internal const int FeedBond = 10;
    internal const int TogetherBond = 2;
    internal const float TogetherInterval = 60f;
    internal const float TogetherRange = 30f;
    internal const float AssistRange = 20f;

    /// <summary>
    /// These names are stored on ZDOs and used between peers. Renaming them loses saved bonds.
    /// </summary>
    private const string BondKey = "ValneToCompanions_bond";
    private const string PetDayKey = "ValneToCompanions_petDay";
    private const string AddRpc = "ValneToCompanions_AddBond";
    private const string GlowName = "ValneToCompanions_BondGlow";
    private const string SparksName = "ValneToCompanions_BondSparks";

    /// <summary>
    /// Holds the enabled companions registered in Awake. It is scanned for owner-kill assists.
    /// </summary>
    private static readonly List<CompanionBond> s_all = new List<CompanionBond>();
    internal static IEnumerable<CompanionBond> All => s_all;

    private static readonly Action<Character> s_setupMaxHealth = AccessTools.MethodDelegate<Action<Character>>(
        AccessTools.Method(typeof(Character), "SetupMaxHealth"));

    // The iron sword's upgrade glow, found once and cloned onto each companion that reaches the rank.
    private static GameObject s_sparkTemplate;
    /// <summary>
    /// Set once the lookup fails, so the search and the warning happen only once.
    /// </summary>
    private static bool s_sparkTemplateMissing;

    private static readonly AccessTools.FieldRef<ParticleIntensityScaler, int> s_maxQuality =
        AccessTools.FieldRefAccess<ParticleIntensityScaler, int>("maxQuality");
    private static readonly AccessTools.FieldRef<ParticleIntensityScaler, float> s_intensity =
        AccessTools.FieldRefAccess<ParticleIntensityScaler, float>("intensity");

    private const float RefreshInterval = .5f;

    private ZNetView _nview;
    private Humanoid _character;
    private Tameable _tameable;
    private CreatureBrain _brain;
    private MonsterAI _ai;
    private Renderer _coat;
    private MaterialPropertyBlock _block;
    private LevelEffects _levels;
    private Vector3 _baseScale;
    private float _baseHue, _baseSaturation, _baseValue;
    private bool _captured;
    private float _nextRefresh;
    private float _nextTogether;
    /// <summary>
    /// -1 means nothing applied yet, so the first refresh always applies looks and never counts as
    /// a rank-up.
    /// </summary>
    private int _appliedRank = -1;
    private GameObject _glow;
    private GameObject _sparks;

    internal CreatureBrain Brain => _brain != null ? _brain : (_brain = GetComponent<CreatureBrain>());

    internal int Bond
    {
        get
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            // Reads 0 until the net view and its ZDO are valid.
            return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(BondKey, 0) : 0;
        }
    }

    internal int Rank => RankOf(this);
    internal static int RankOf(CompanionBond bond) => bond != null ? BondRanks.RankOf(bond.Bond) : 0;
    private bool IsOwner => _nview != null && _nview.IsValid() && _nview.IsOwner();

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Humanoid>();
        _tameable = GetComponent<Tameable>();
        _brain = GetComponent<CreatureBrain>();
        if (_nview == null || !_nview.IsValid() || _character == null)
        {
            // A disabled companion never joins s_all and never runs Update. Removing it in
            // OnDestroy then does nothing.
            enabled = false;
            return;
        }

        _nview.Register<int, string>(AddRpc, RPC_AddBond);
        // The first time-together award comes a full interval after spawning.
        _nextTogether = Time.time + TogetherInterval;
        s_all.Add(this);
    }

    private void OnDestroy() => s_all.Remove(this);

    // Adds to a companion's bond, by its character. Routed through the companion's owner, like all
    // bond changes.
    internal static void Give(Character companion, int amount, string reason)
    {
        CompanionBond bond = companion != null ? companion.GetComponent<CompanionBond>() : null;
        // The RPC reaches the owner, where RPC_AddBond repeats its own checks.
        if (bond != null && amount > 0 && Settings.BondEnabled && bond._nview != null && bond._nview.IsValid())
            bond._nview.InvokeRPC(AddRpc, amount, reason ?? "");
    }

    // Kills by a companion itself earn it the full bond; kills by its owner earn the owner's nearby
    // companions a third as much.
    internal static void OnKill(Character victim, Character killer)
    {
        // Players and tamed victims earn nothing, so companions gain no bond from killing each
        // other.
        if (!Settings.BondEnabled || victim == null || killer == null || victim.IsPlayer() || victim.IsTamed()) return;

        int gain = BondRanks.ForKill(victim);
        if (killer.GetComponent<CompanionBond>() != null)
        {
            Give(killer, gain, "kill");
            return;
        }

        if (killer is not Player owner) return;

        long friendId = owner.GetPlayerID();
        // A 60-bond kill gives each assisting companion 20. A 2-bond kill still gives 1.
        int assist = Mathf.Max(1, gain / 3);
        foreach (CompanionBond bond in s_all)
        {
            // Only living companions bound to the killing player share the assist.
            if (bond == null || bond.Brain == null || bond.Brain.FriendId != friendId || bond._character.IsDead()) continue;
            if (Vector3.Distance(bond.transform.position, victim.transform.position) > AssistRange) continue;
            Give(bond._character, assist, "assist");
        }
    }

    // A raised companion keeps what it earned.
    internal void Restore(int bond)
    {
        // Only the owner writes. A bond of 0 leaves the fresh companion's default.
        if (IsOwner && bond > 0) _nview.GetZDO().Set(BondKey, bond);
    }

    private void RPC_AddBond(long sender, int amount, string reason)
    {
        // Checked again here because any peer can send the RPC. Unbound companions (FriendId 0)
        // and dead ones gain nothing.
        if (!IsOwner || amount <= 0 || !Settings.BondEnabled || Brain == null || Brain.FriendId == 0 || _character.IsDead()) return;

        ZDO zdo = _nview.GetZDO();
        if (reason == "pet")
        {
            // Petting counts once a day.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // The -1 default lets the first pet always count. Without EnvMan the day is 0, so
            // petting counts only once.
            if (zdo.GetInt(PetDayKey, -1) == day) return;
            zdo.Set(PetDayKey, day);
        }

        // The floor of 1 keeps small awards from rounding away. With a multiplier of 0.1, a 2-bond
        // award gives 0.2, which rounds to 0 and becomes 1.
        int awarded = Mathf.Max(1, Mathf.RoundToInt(amount * Settings.BondGainMultiplier));
        zdo.Set(BondKey, zdo.GetInt(BondKey, 0) + awarded);
    }

    // Following its owner and staying close earns bond once a minute, through the same gain
    // multiplier as every other bond source.
    private void UpdateTogether()
    {
        if (Time.time < _nextTogether) return;
        // The timer resets even when nothing is awarded, so the check runs at most once per
        // interval.
        _nextTogether = Time.time + TogetherInterval;

        long friendId = Brain != null ? Brain.FriendId : 0L;
        Player owner = friendId != 0L ? Player.GetPlayer(friendId) : null;
        MonsterAI ai = _ai != null ? _ai : (_ai = GetComponent<MonsterAI>());
        if (owner == null || ai == null || ai.GetFollowTarget() != owner.gameObject) return;
        if (Vector3.Distance(owner.transform.position, transform.position) > TogetherRange) return;

        // Called directly, not by RPC, because Update only calls this on the owner.
        RPC_AddBond(0L, TogetherBond, "together");
    }

    private void Update()
    {
        // Only the owner earns time-together bond. Every client still refreshes the looks below.
        if (IsOwner && !_character.IsDead()) UpdateTogether();

        // Looks refresh every half second, not every frame.
        if (Time.time < _nextRefresh) return;
        _nextRefresh = Time.time + RefreshInterval;

        if (!_captured) Capture();

        int rank = Settings.BondEnabled ? Rank : 0;
        if (rank == _appliedRank)
        {
            // The coat is re-applied even when the rank is unchanged.
            ApplyCoat(rank);
            return;
        }

        // Moving from -1 is not a rank-up, so a loaded ranked companion isn't healed or
        // celebrated.
        bool rankedUp = _appliedRank >= 0 && rank > _appliedRank;
        _appliedRank = rank;
        ApplyLooks(rank);
        // Only the owner changes health.
        if (IsOwner) ApplyHealth(rankedUp);
        if (rankedUp) Celebrate(rank);
    }

    // Records the creature's own look the first time the bond is shown, so every later
    // application is computed from the baseline and nothing drifts or compounds.
    private void Capture()
    {
        // The baseline must be taken before ApplyLooks first scales the transform, because later
        // sizes multiply it.
        _captured = true;
        _baseScale = transform.localScale;
        _levels = GetComponentInChildren<LevelEffects>(true);
        _coat = _levels != null && _levels.m_mainRender != null ? _levels.m_mainRender : FindLargestSkin();
        Material material = _coat != null ? _coat.sharedMaterial : null;
        // Only materials with a _Hue property get a tint. Otherwise _block stays null and
        // ApplyCoat does nothing.
        if (material != null && material.HasProperty("_Hue"))
        {
            _baseHue = material.GetFloat("_Hue");
            _baseSaturation = material.GetFloat("_Saturation");
            _baseValue = material.GetFloat("_Value");
            _block = new MaterialPropertyBlock();
        }
    }

    private Renderer FindLargestSkin()
    {
        Renderer best = null;
        // Inactive children count too. The largest is picked by the squared diagonal of its
        // bounds.
        foreach (SkinnedMeshRenderer candidate in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (best == null || candidate.bounds.size.sqrMagnitude > best.bounds.size.sqrMagnitude) best = candidate;
        return best;
    }

    private void ApplyLooks(int rank)
    {
        // Size follows the rank on top of the creature's own scale.
        transform.localScale = _baseScale * BondRanks.SizeFactor(rank);
        ApplyCoat(rank, true);

        if (_levels != null && _levels.m_levelSetups != null)
        {
            // The lowest level effect shown: index 1 at rank 5, index 0 at ranks 3 and 4. At -1 no
            // index matches, so every effect is switched off.
            int minimum = !Settings.BondEnabled ? -1 : rank >= 5 ? 1 : rank >= 3 ? 0 : -1;
            int target = Mathf.Max(_character.GetLevel() - 2, minimum);
            for (int i = 0; i < _levels.m_levelSetups.Count; i++)
            {
                GameObject effect = _levels.m_levelSetups[i]?.m_enableObject;
                // At most one level effect is active, the one at the target index.
                if (effect != null) effect.SetActive(i == target);
            }
        }

        bool cosmetic = Settings.BondEnabled && Settings.BondGlow;
        SetGlow(cosmetic && rank >= 3 ? rank : 0);
        SetSparks(cosmetic && rank >= 4 ? rank : 0);
    }

    // The coat tint tracks the rank itself. rankChanged re-tints on load and when the rank goes
    // down; rank zero restores the base colour.
    private void ApplyCoat(int rank, bool rankChanged = false)
    {
        // On routine refreshes rank 0 leaves the renderer alone. On a change it writes the base
        // values, because the rank 0 offsets are zero.
        if (_coat == null || _block == null || (rank == 0 && !rankChanged)) return;

        _coat.GetPropertyBlock(_block);
        _block.SetFloat("_Hue", _baseHue);
        _block.SetFloat("_Saturation", _baseSaturation + BondRanks.Saturation(rank));
        _block.SetFloat("_Value", _baseValue + BondRanks.Value(rank));
        _coat.SetPropertyBlock(_block);
    }

    // The variant's celebration colour, shared by the glow and the sparks; bright amber otherwise.
    private Color Aura => Brain?.Def?.Companion?.Aura ?? new Color(1f, .75f, .4f);

    // A point light at the companion's chest that brightens and widens through the top ranks.
    private void SetGlow(int rank)
    {
        if (rank == 0)
        {
            if (_glow != null) _glow.SetActive(false);
            return;
        }

        if (_glow == null)
        {
            _glow = new GameObject(GlowName);
            _glow.transform.SetParent(transform, false);
            _glow.transform.position = _character.GetCenterPoint();
            Light light = _glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
        }

        Light source = _glow.GetComponent<Light>();
        source.color = Aura;
        // Rank 3 gives intensity 1 and range 3; rank 5 gives 2 and 5. The range is multiplied by
        // the base height, never less than 1.
        source.intensity = 1f + .5f * (rank - 3);
        // Scales with the creature's base size.
        source.range = (3f + (rank - 3f)) * Mathf.Max(1f, _baseScale.y);
        _glow.SetActive(true);
    }

    // The game's upgrade glow, cloned onto the companion, shaped to its body and tinted with its
    // colour; rank five raises the quality and doubles the emission.
    private void SetSparks(int rank)
    {
        if (rank == 0)
        {
            if (_sparks != null) _sparks.SetActive(false);
            return;
        }

        if (_sparks == null)
        {
            GameObject template = SparkTemplate();
            if (template == null) return;
            // The clone is parented to the companion; the template itself is never changed.
            _sparks = Instantiate(template, transform, false);
            _sparks.name = SparksName;
            _sparks.transform.position = _character.GetCenterPoint();
            _sparks.transform.localRotation = Quaternion.identity;

            // The emitter boxes are local to the cloned system and match the companion's size.
            Bounds body = BodyBounds();
            Vector3 lossyScale = transform.lossyScale;
            // Shape scale is local, so the world-space body size is divided by the lossy scale.
            // The .01 guards against a zero scale.
            Vector3 target = new Vector3(body.size.x / Mathf.Max(.01f, lossyScale.x),
                body.size.y / Mathf.Max(.01f, lossyScale.y), body.size.z / Mathf.Max(.01f, lossyScale.z));
            foreach (ParticleSystem ps in _sparks.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                // 80% of the body, but never below 0.1 per axis.
                shape.scale = Vector3.Max(target * .8f, Vector3.one * .1f);
            }
        }

        foreach (ParticleIntensityScaler scaler in _sparks.GetComponentsInChildren<ParticleIntensityScaler>(true))
            scaler.SetQuality(s_maxQuality(scaler) + (rank >= 5 ? 3 : 2));
        foreach (ParticleSystem ps in _sparks.GetComponentsInChildren<ParticleSystem>(true))
            if (!ps.isPlaying) ps.Play();
        foreach (ParticleSystem ps in _sparks.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.startColor = Aura;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTimeMultiplier = rank >= 5 ? 2f : 1f;
        }
        _sparks.SetActive(true);
    }

    // The world-space box around the companion's visible renderers, so the sparks can fit whatever
    // form the variant wears.
    private Bounds BodyBounds()
    {
        Bounds? sum = null;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(false))
        {
            // Particle renderers, including the sparks themselves, would inflate the box.
            if (renderer is ParticleSystemRenderer) continue;
            if (sum == null) sum = renderer.bounds;
            else { Bounds all = sum.Value; all.Encapsulate(renderer.bounds); sum = all; }
        }
        // With no visible renderer, a one-unit box at the companion's centre is used.
        if (sum == null) return new Bounds(_character.GetCenterPoint(), Vector3.one);

        return sum.Value;
    }

    // Looked up once and parented per companion.
    private static GameObject SparkTemplate()
    {
        if (s_sparkTemplate != null || s_sparkTemplateMissing) return s_sparkTemplate;

        GameObject sword = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SwordIron") : null;
        Transform glow = sword != null ? FindChild(sword.transform, "UpgraderGlow") : null;
        if (glow == null)
        {
            s_sparkTemplateMissing = true;
            CreatureFactory.Warn("bond sparks", "The game's upgrade glow was not found; high-rank companions won't give off sparks.");
            return null;
        }

        s_sparkTemplate = glow.gameObject;
        return s_sparkTemplate;
    }

    private static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            // Depth-first, so the first match in child order wins.
            Transform deeper = FindChild(child, name);
            if (deeper != null) return deeper;
        }
        return null;
    }

    // Everything the bond could have changed about a companion, on one line: numbers, scale,
    // glow and sparks - live light and particle readings straight from the scene.
    internal string Diagnose()
    {
        string label = Brain != null ? Brain.Describe(_tameable) : name;
        var status = new System.Text.StringBuilder(
            $"{label}: bond {Bond} ({BondRanks.Names[Rank]}), shown as rank {_appliedRank}, " +
            $"size x{transform.localScale.y / Mathf.Max(.001f, _baseScale.y):0.00}, " +
            $"health {_character.GetHealth():0}/{_character.GetMaxHealth():0}");

        Light light = _glow != null ? _glow.GetComponent<Light>() : null;
        status.Append(light == null ? "; no glow"
            : $"; glow {(light.isActiveAndEnabled ? "on" : "off")} {light.intensity:0.0}/{light.range:0.0}m {light.renderMode}");

        if (_sparks == null) status.Append("; no sparks");
        else
        {
            status.Append("; sparks " + (_sparks.activeInHierarchy ? "on" : "off"));
            foreach (ParticleIntensityScaler scaler in _sparks.GetComponentsInChildren<ParticleIntensityScaler>(true))
                status.Append($", intensity {s_intensity(scaler):0.0} (max quality {s_maxQuality(scaler)})");
            foreach (ParticleSystem ps in _sparks.GetComponentsInChildren<ParticleSystem>(true))
                status.Append($", {ps.name} {(ps.isPlaying ? "playing" : "stopped")} {ps.particleCount}");
        }

        return status.ToString();
    }

    // The maximum changes instantly, but never kills: the companion keeps its share of its health.
    // A rank-up heals it in full.
    private void ApplyHealth(bool rankedUp)
    {
        float oldMax = _character.GetMaxHealth();
        // The health share is taken before the maximum is recomputed. A zero maximum counts as
        // full health.
        float fraction = oldMax > 0f ? Mathf.Clamp01(_character.GetHealth() / oldMax) : 1f;
        s_setupMaxHealth?.Invoke(_character);
        // At 50 of 100 health, a new maximum of 130 gives 65. A rank-up gives the full 130.
        _character.SetHealth(rankedUp ? _character.GetMaxHealth() : _character.GetMaxHealth() * fraction);
    }

    private void Celebrate(int rank)
    {
        Vector3 at = _character.GetCenterPoint();
        // The tamed effect is preferred, then the pet effect. Without a Tameable there is no
        // effect.
        EffectList celebration = _tameable != null && _tameable.m_tamedEffect != null && _tameable.m_tamedEffect.HasEffects()
            ? _tameable.m_tamedEffect
            : _tameable?.m_petEffect;
        celebration?.Create(at, Quaternion.identity, null, 1f);

        Player player = Player.m_localPlayer;
        // The message shows only on the client of the player the companion is bound to.
        if (player != null && Brain != null && player.GetPlayerID() == Brain.FriendId)
        {
            string label = Brain.Describe(_tameable);
            player.Message(MessageHud.MessageType.Center, label + " is now " + BondRanks.Names[rank] + ": tougher and stronger.");
        }
    }
}
