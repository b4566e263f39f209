using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalveVio.Creatures
{
  /// <summary>
  /// Per-creature behaviour layered on the vanilla Valheim AI. Reads its
  /// definition by prefab name.
  /// </summary>
  internal sealed class CreatureBrain : MonoBehaviour
  {
    /// <summary>
    /// Stored in the ZDO so a creature calls its helpers only once, even after another peer takes
    /// ownership or the area reloads.
    /// </summary>
    private const string SummonedKey = "ValneToCreatures_summoned";

    private const string FriendKey = "ValneToCompanions_friend";
    private const string FriendNameKey = "ValneToCompanions_friendName";
    private const string TokenKey = "ValneToCompanions_token";
    private const string BindRpc = "ValneToCompanions_Bind2";
    private const string AdoptRpc = "ValneToCompanions_Adopt";
    private const string FeedRpc = "ValneToCompanions_Feed";

    /// <summary>Seconds between checks of the companion's record.</summary>
    private const float FriendCheckInterval = 2f;
    private float _nextFriendCheck;

    /// <summary>Seconds allowed, from the frame StartAttack is called, for the
    /// character to switch into an attack state. After that the attempt is
    /// abandoned.</summary>
    private const float AttackStartTimeout = 1.5f;

    /// <summary>Seconds a queued follow-up waits after an attack ends before the
    /// combo is dropped and the creature falls back to normal AI.</summary>
    private const float ComboWindow = 0.75f;

    /// <summary>Radius within which players see the summoner's message.</summary>
    private const float MessageRange = 60f;

    private CreatureDef _def;
    private Humanoid _humanoid;
    private ZNetView _nview;
    private BaseAI _ai;
    private Animator _animator;
    private Rigidbody _body;

    /// <summary>Attack speed multiplier from the definition.</summary>
    internal float Tempo
    {
      // Falls back to 1, which leaves the animation speed unchanged, when there is no definition.
      get { return _def?.Tempo ?? 1f; }
    }

    private bool _tempoApplied;
    private bool _summoned;
    /// <summary>
    /// The token this copy last gave its friend's record. It lets UpdateAsFriend recognise its own
    /// adoption while the owner has not yet stored it.
    /// </summary>
    private long _pendingToken;

    private void Awake()
    {
      // Without a definition, a Humanoid or a ZNetView, the component disables itself and none of
      // its updates run.
      CreatureContent.ById.TryGetValue(Utils.GetPrefabName(gameObject), out _def);
      _humanoid = GetComponent<Humanoid>();
      _nview = GetComponent<ZNetView>();
      _ai = GetComponent<BaseAI>();
      _animator = GetComponentInChildren<Animator>();
      _body = GetComponent<Rigidbody>();

      if (_def == null || _humanoid == null || _nview == null)
      {
        enabled = false;
        return;
      }

      // The RPCs are registered only on companions, so Bind, Adopt and Feed do nothing on other
      // creatures.
      if (IsCompanion && _nview.IsValid())
      {
        _nview.Register<long, string, long>(BindRpc, RPC_Bind);
        _nview.Register<long>(AdoptRpc, RPC_Adopt);
        _nview.Register<float>(FeedRpc, (sender, amount) =>
            CompanionHealing.AddFood(_nview, amount));
        _humanoid.m_onDeath += OnCompanionDeath;
        CompanionHealing.Track(_ai);
      }
    }

    /// <summary>True for a tamable friendly creature.</summary>
    internal bool IsCompanion
    {
      get { return _def?.Companion != null; }
    }

    internal CreatureDef Def
    {
      get { return _def; }
    }

    /// <summary>
    /// Hover text for a tameable companion: the chosen name followed by the
    /// creature's own name, or just the creature's name when the player never
    /// changed it.
    /// </summary>
    internal string Describe(Tameable tameable)
    {
      string named = tameable != null ? tameable.GetHoverName() : "";
      if (string.IsNullOrEmpty(named) || named == _def.Name)
      {
        return _def.Name;
      }

      return named + " the " + _def.Name;
    }

    internal long FriendId
    {
      get
      {
        if (_nview == null || !_nview.IsValid())
        {
          return 0L;
        }

        return _nview.GetZDO().GetLong(FriendKey, 0L);
      }
    }

    internal string FriendName
    {
      get
      {
        if (_nview == null || !_nview.IsValid())
        {
          return "";
        }

        return _nview.GetZDO().GetString(FriendNameKey, "");
      }
    }

    private long Token
    {
      get
      {
        if (_nview == null || !_nview.IsValid())
        {
          return 0L;
        }

        return _nview.GetZDO().GetLong(TokenKey, 0L);
      }
    }

    /// <summary>
    /// Binds this companion to a friend: records it as the friend's active
    /// companion and asks the owner to store the binding in the creature's
    /// replicated ZDO.
    /// </summary>
    internal void Bind(Player friend)
    {
      if (friend == null || _nview == null || !_nview.IsValid())
      {
        return;
      }

      // The record is written locally at once. The ZDO gets the friend and token only when the
      // owner handles the RPC.
      long token = NewToken();
      _pendingToken = token;
      CompanionRecords.SetActive(friend, Snapshot(token));
      _nview.InvokeRPC(BindRpc, friend.GetPlayerID(), friend.GetPlayerName(), token);
    }

    private static long NewToken()
    {
      // The first eight bytes of a new GUID serve as a random 64-bit token. Zero is remapped
      // because zero means "no token".
      long token = BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(), 0);
      return token == 0L ? 1L : token;
    }

    private FallenCompanion Snapshot(long token)
    {
      return new FallenCompanion
      {
        Id = _def.Id,
        Level = _humanoid.GetLevel(),
        Name = _nview.GetZDO().GetString(ZDOVars.s_tamedName),
        Bond = GetComponent<CompanionBond>()?.Bond ?? 0,
        Token = token
      };
    }

    private void RPC_Bind(long sender, long friendId, string friendName, long token)
    {
      // the first binding wins: a companion that already has a friend stays his
      if (IsOwner() && FriendId == 0L)
      {
        // Friend, name and token are written together, so a bound companion carries the token of
        // the record made in Bind.
        ZDO zdo = _nview.GetZDO();
        zdo.Set(FriendKey, friendId);
        zdo.Set(FriendNameKey, friendName ?? "");
        zdo.Set(TokenKey, token);
      }
    }

    /// <summary>
    /// Feeds the companion: broadcast to every peer, so whichever peer owns
    /// it adds the food.
    /// </summary>
    internal void Feed(float amount)
    {
      if (_nview != null && _nview.IsValid())
      {
        _nview.InvokeRPC(FeedRpc, amount);
      }
    }

    /// <summary>
    /// Stores the adopted record token on the owner, unless a token is
    /// already set.
    /// </summary>
    private void RPC_Adopt(long sender, long token)
    {
      // The guard keeps the first adoption if two arrive.
      if (IsOwner() && Token == 0L)
      {
        _nview.GetZDO().Set(TokenKey, token);
      }
    }

    /// <summary>
    /// Keeps the friend's active companion record in step with this copy. A
    /// companion that is not the active one goes to rest.
    /// </summary>
    private void UpdateAsFriend()
    {
      // Throttled: this runs for every loaded companion every frame.
      if (Time.time < _nextFriendCheck)
      {
        return;
      }

      // The next check is scheduled before the early returns, so every path runs at most once per
      // interval.
      _nextFriendCheck = Time.time + FriendCheckInterval;

      Player local = Player.m_localPlayer;
      // Only the friend's own client keeps the record. A dead companion is left to
      // OnCompanionDeath.
      if (local == null || _humanoid.IsDead() || FriendId != local.GetPlayerID())
      {
        return;
      }

      long token = Token;
      FallenCompanion active = CompanionRecords.GetActive(local);

      // This copy is the active companion, so refresh the record to keep its level, name and bond
      // current.
      if (token != 0L && active != null && active.Token == token)
      {
        CompanionRecords.SetActive(local, Snapshot(token));
        return;
      }

      // adoption requested, waiting for the token to arrive
      if (token == 0L && active != null && active.Token == _pendingToken)
      {
        return;
      }

      if (token == 0L && active == null)
      {
        // No active record yet: this companion becomes it.
        _pendingToken = NewToken();
        CompanionRecords.SetActive(local, Snapshot(_pendingToken));
        _nview.InvokeRPC(AdoptRpc, _pendingToken);
        return;
      }

      // A copy that already has a token but is not the active one goes to rest without adding
      // another record.
      if (token == 0L)
      {
        // Another companion is active: keep this one as a resting record.
        CompanionRecords.AddResting(local, Snapshot(0L));
      }

      Rest(local);
    }

    private void Rest(Player friend)
    {
      friend.Message(MessageHud.MessageType.Center,
          Describe(GetComponent<Tameable>()) + " goes to rest at the Companion Cairn: you can only have one companion.");
      GameObject effect = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_summon_skeleton_spawn") : null;
      if (effect != null)
      {
        UnityEngine.Object.Instantiate(effect, transform.position, Quaternion.identity);
      }

      // ZNetScene.Destroy removes the networked object for everyone only when this peer owns it.
      if (!_nview.IsOwner())
      {
        _nview.ClaimOwnership();
      }

      ZNetScene.instance.Destroy(gameObject);
    }

    private void OnCompanionDeath()
    {
      long friendId = FriendId;
      // Only the owner records the death, so it is remembered once, under the friend's id.
      if (!IsOwner() || friendId == 0L)
      {
        return;
      }

      CompanionRecords.Remember(friendId, Snapshot(Token));
    }

    private void OnDestroy()
    {
      if (_humanoid != null && IsCompanion)
      {
        _humanoid.m_onDeath -= OnCompanionDeath;
      }

      CompanionHealing.Untrack(_ai);
    }

    /// <summary>
    /// On the owner, lets vanilla MonsterAI remove a creature marked
    /// DespawnInDay by day.
    /// </summary>
    private void Start()
    {
      // _def is set here: Awake disables the component without it, and Unity does not call Start
      // on a disabled component.
      if (!_def.DespawnInDay || !IsOwner() || !(_ai is MonsterAI monsterAI))
      {
        return;
      }

      monsterAI.SetDespawnInDay(true);
    }

    private bool IsOwner()
    {
      return _nview != null && _nview.IsValid() && _nview.IsOwner();
    }

    private void Update()
    {
      if (IsCompanion)
      {
        UpdateAsFriend();
        // UpdateAsFriend may have sent this companion to rest and destroyed it.
        if (_nview == null || !_nview.IsValid())
        {
          return;
        }
      }

      if (!IsOwner() || _humanoid.IsDead())
      {
        return;
      }

      UpdateCombo();
      UpdateSummon();
    }

    private void LateUpdate()
    {
      if (!IsOwner() || _animator == null || Mathf.Approximately(Tempo, 1f))
      {
        return;
      }

      // A flag, not a speed comparison, so the tempo is applied once per attack.
      if (!_humanoid.InAttack())
      {
        _tempoApplied = false;
        return;
      }

      // A stopped animator (speed near zero) is skipped without setting the flag, so the tempo
      // still applies once it moves. Example: speed 1 with Tempo 1.25 runs the attack at 1.25.
      if (!_tempoApplied && _animator.speed > 0.01f)
      {
        _animator.speed *= Tempo;
        _tempoApplied = true;
      }
    }

    /// <summary>
    /// Scales a clip speed by the tempo and marks the current attack as
    /// already scaled.
    /// </summary>
    internal float ScaleClipSpeed(float speed)
    {
      // Setting the flag stops LateUpdate from scaling again. A clip at 1 with Tempo 1.2 plays at
      // 1.2, not 1.44.
      _tempoApplied = true;
      return speed * Tempo;
    }

    /// <summary>
    /// Called when the creature starts an attack. Arms the follow-up-attack
    /// state machine: a combo row whose first entry is the attack just started
    /// may queue its remaining entries.
    /// </summary>
    internal void OnAttackStarted()
    {
      _waitingForAttack = true;
      _sawAttack = false;
      _attackStartedAt = Time.time;

      // A queued follow-up started this attack itself: keep the rest of the
      // combo. Any other attack replaces a combo that was waiting.
      if (_startingCombo)
      {
        _startingCombo = false;
        return;
      }

      _combo.Clear();

      // This is the weapon prefab name without the "<Id>_" prefix. For Id "ValneToCreatures_X",
      // "ValneToCreatures_X_bite" becomes "bite". Names without the prefix pass unchanged.
      string started = SourceOf(_humanoid.GetCurrentWeapon());
      // A row needs a trigger and at least one follow-up, so shorter rows are ignored.
      string[][] rows = _def.Combos
        .Where(c => c.Length > 1 && c[0] == started)
        .ToArray();

      // ComboChance 1 always chains, and 0.5 chains about half the time.
      if (rows.Length == 0 || UnityEngine.Random.value > _def.ComboChance)
      {
        return;
      }

      // Random.Range with ints excludes the upper bound, so each matching row is equally likely.
      foreach (string follow in rows[UnityEngine.Random.Range(0, rows.Length)].Skip(1))
      {
        _combo.Enqueue(follow);
      }
    }

    private string SourceOf(ItemDrop.ItemData item)
    {
      string prefab = item?.m_dropPrefab?.name;
      string own = _def.Id + "_";
      return prefab != null && prefab.StartsWith(own) ? prefab.Substring(own.Length) : prefab;
    }

    private readonly Queue<string> _combo = new Queue<string>();

    // StartAttack begins an attack only some frames after the call, hence the
    // wait-for-attack-to-start.
    private bool _startingCombo;
    private bool _waitingForAttack;
    private bool _sawAttack;
    private float _attackStartedAt;
    private float _attackEndedAt;

    private void UpdateCombo()
    {
      if (_combo.Count == 0)
      {
        return;
      }

      bool attacking = _humanoid.InAttack();

      // The combo window starts when the attack has been seen and has ended, or when it never
      // started within AttackStartTimeout.
      if (_waitingForAttack)
      {
        if (attacking)
        {
          _sawAttack = true;
        }
        else if (_sawAttack || Time.time - _attackStartedAt > AttackStartTimeout)
        {
          _waitingForAttack = false;
          _attackEndedAt = Time.time;
        }

        return;
      }

      if (attacking)
      {
        return;
      }

      // If a follow-up cannot start within ComboWindow of the last attack ending, the whole queue
      // is dropped.
      if (Time.time - _attackEndedAt > ComboWindow)
      {
        _combo.Clear();
        return;
      }

      Character target = _ai != null ? _ai.GetTargetCreature() : null;
      ItemDrop.ItemData item = FindAttack(_combo.Peek());
      if (target == null || target.IsDead() || item == null)
      {
        _combo.Clear();
        return;
      }

      // yaw only, towards the target; out of the attack's reach drops the combo
      Vector3 toTarget = target.transform.position - transform.position;
      toTarget.y = 0f;
      // With an AI range of 2 m, the follow-up still fires up to 3.6 m away.
      if (toTarget.magnitude > item.m_shared.m_aiAttackRange * 1.3f + 1f)
      {
        _combo.Clear();
        return;
      }

      // Skips LookRotation on a near-zero vector when the target stands on the creature.
      if (toTarget.sqrMagnitude > 0.01f)
      {
        Quaternion rotation = Quaternion.LookRotation(toTarget);
        transform.rotation = rotation;
        if (_body != null)
        {
          _body.rotation = rotation;
        }
      }

      if (_humanoid.GetCurrentWeapon() != item)
      {
        _humanoid.EquipItem(item);
      }

      // Set before StartAttack so OnAttackStarted, run for this attack, keeps the rest of the
      // queue instead of clearing it.
      _startingCombo = true;
      if (_humanoid.StartAttack(target, false))
      {
        // Only a started attack is dequeued. A refused one is retried next frame until the window
        // runs out.
        _combo.Dequeue();
        return;
      }

      _startingCombo = false;
    }

    private ItemDrop.ItemData FindAttack(string source)
    {
      string id = CreatureFactory.AttackId(_def, source);
      Inventory inventory = _humanoid.GetInventory();
      return inventory?.GetAllItems().FirstOrDefault(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == id);
    }

    /// <summary>
    /// Once, when the creature falls below a health fraction, calls helpers
    /// that are alerted at once, shows its message and joins in with its own
    /// attack.
    /// </summary>
    private void UpdateSummon()
    {
      SummonDef summon = _def.Summon;
      if (summon == null || _summoned)
      {
        return;
      }

      ZDO zdo = _nview.GetZDO();
      // Cached in _summoned, so the ZDO is read only until the flag is found.
      if (zdo.GetBool(SummonedKey, false))
      {
        _summoned = true;
        return;
      }

      float max = _humanoid.GetMaxHealth();
      // A max of zero would divide by zero. With HealthFraction 0.5, 400 of 1000 health (0.4)
      // triggers the call.
      if (max <= 0f || _humanoid.GetHealth() / max > summon.HealthFraction)
      {
        return;
      }

      // Marked before spawning, so a missing helper prefab still uses up the one call.
      _summoned = true;
      zdo.Set(SummonedKey, true);
      SpawnHelpers(summon);
      if (!string.IsNullOrEmpty(summon.Message))
      {
        Player.MessageAllInRange(transform.position, MessageRange, MessageHud.MessageType.Center, summon.Message);
      }

      // the summoner joins in with its own attack
      ItemDrop.ItemData attack = string.IsNullOrEmpty(summon.Attack) ? null : FindAttack(summon.Attack);
      Character target = _ai != null ? _ai.GetTargetCreature() : null;
      if (attack != null && target != null && !_humanoid.InAttack())
      {
        // Drops any pending follow-ups. _startingCombo stops OnAttackStarted from building a new
        // combo for this attack.
        _combo.Clear();
        _humanoid.EquipItem(attack);
        _startingCombo = true;
        if (!_humanoid.StartAttack(target, false))
        {
          _startingCombo = false;
        }
      }
    }

    private void SpawnHelpers(SummonDef summon)
    {
      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(summon.Prefab) : null;
      if (prefab == null)
      {
        CreatureFactory.Warn("summon " + summon.Prefab,
            "The " + _def.Name + " could not call " + summon.Prefab + ": it does not exist in this game version.");
        return;
      }

      // a ring of helpers around the summoner, starting at a random angle
      float distance = 1.5f + 1.2f * _def.Scale;
      float rotation = UnityEngine.Random.Range(0f, 360f);
      for (int i = 0; i < summon.Count; i++)
      {
        // Helpers are evenly spaced: Count 3 places them 120 degrees apart, and Count 0 spawns
        // none.
        Vector3 offset = (Quaternion.Euler(0f, rotation + i * 360f / summon.Count, 0f) * Vector3.forward) * distance;
        Vector3 position = transform.position + offset;

        // grounded, but never far below the summoner
        if (ZoneSystem.instance != null)
        {
          // Ground more than 2 m below the summoner is ignored. The 0.3 m lift keeps the helper
          // out of the ground.
          position.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(position), transform.position.y - 2f) + 0.3f;
        }

        // Each helper faces away from the summoner, along its offset.
        BaseAI helper = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(offset)).GetComponent<BaseAI>();
        if (helper != null)
        {
          // Alert puts each helper straight into its alerted state.
          helper.Alert();
        }
      }
    }
  }
}
