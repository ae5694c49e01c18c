/*
 * Runs a networked enemy that searches, stalks a player, pins them on contact and lands one slap,
 * keeping every client's view of it consistent. The owner's AI interval picks behaviour states and
 * stalk targets and sends the target to all clients through ServerRpc/ClientRpc pairs. A collision
 * on any client asks the server to begin a pin, and the server broadcasts the victim, position and
 * yaw so each client lays the body down. Each client's Update then follows the synced state and
 * pinnedPlayerId to drive animators, sounds, movement hindering and the pin. The pinned player's
 * own client moves its camera in LateUpdate, applies the damage and ends the pin for everyone, and
 * ReleasePinOnLocalClient undoes every local change.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using LogLevel = BepInEx.Logging.LogLevel;

namespace RickSanchez
{
    /// <summary>
    /// Behaviour state indices come from the State enum below, and the pin fields are written only
    /// by the pin RPCs and the local release.
    /// </summary>
    class RickSanchezAI : EnemyAI
    {

        // MAIN LOGIC
        #region Variables

        public Transform turnCompass;
        public Transform attackArea;

        /// <summary>
        /// Multiplied into the spawned transform's scale once in Start, so a unit-scale prefab ends
        /// up at 0.75.
        /// </summary>
        private const float RickScale = 0.75f;

        /// <summary>
        /// Animator playback speed used only in the Slapping state.
        /// </summary>
        private const float SlapSpeed = 1.13f;
        /// <summary>
        /// Seconds of pinTime after which the pinned player's client applies the slap damage,
        /// counted from BeginPinClientRpc on that client.
        /// </summary>
        private const float SlapImpactTime = 1.9174042f;
        /// <summary>
        /// Passed to DamagePlayer as the slap's damage amount.
        /// </summary>
        private const int SlapDamage = 100;
        private const float KnockdownTime = 0.35f; // time for the pinned player's camera to fall to the floor

        private const float SearchSpeed = 3f;
        private const float StalkSpeed = 0.6f; // slow while stalking
        private const float AttackSpeed = 0.7f; // slightly faster while attacking
        /// <summary>
        /// Used as the sight-based detection range in FoundClosestPlayerInRange.
        /// </summary>
        private const float SightRange = 14f;
        private const float SenseRange = 7f; // close sense range if sight range doesn't detect a player
        /// <summary>
        /// Checked in UpdateStalkTarget, and only together with a failed line-of-sight check, so a
        /// target 20 units away that is still visible is kept.
        /// </summary>
        private const float LoseTargetDistance = 16f; // will give up on target if they ever get this far away and have no line of sight
        /// <summary>
        /// Being closer than this to the target switches stalking to HeadSwingAttackInProgress,
        /// which changes only the speed.
        /// </summary>
        private const float AttackDistance = 2.3f;
        /// <summary>
        /// Example: stalked player at 8 units, another at 4.5, so 4.5 + 3 = 7.5 &lt; 8 and the
        /// target switches. With the other at 5.5, 8.5 is not below 8 and the target is kept.
        /// </summary>
        private const float RetargetBuffer = 3f; // won't switch to a closer player unless they are this much closer than current target
        /// <summary>
        /// Distance from the pinned body's position, along PinForward, at which the owner places
        /// the enemy.
        /// </summary>
        private const float KneelDistance = 1.05f;
        private const float PlayerBodyLength = 2.2f; // roughly the playermodel height, so the corpse is laid out from head to toe

        /// <summary>
        /// The integer values are used as behaviour state indices, and Start pads
        /// enemyBehaviourStates to one entry per value, so reordering these changes which state
        /// index means what.
        /// </summary>
        private enum State
        {
            SearchingForPlayer,
            StickingInFrontOfPlayer,
            HeadSwingAttackInProgress,
            Slapping,
        }

        /// <summary>
        /// True while this enemy has added its own increment to the local player's hinder count, so
        /// the increment is taken back once and only once.
        /// </summary>
        private bool hinderingLocalPlayer;
        private float timeSinceHittingLocalPlayer;
        /// <summary>
        /// Counts down each frame and is reset from NextCatchphraseDelay when it reaches zero.
        /// </summary>
        private float catchphraseTimer;
        /// <summary>
        /// Set when a death has begun, so the AI interval, collisions and further hits stop acting
        /// before isEnemyDead becomes true.
        /// </summary>
        private bool dying;
        /// <summary>
        /// Seeded in Start from the round's map seed plus this enemy's index.
        /// </summary>
        private System.Random enemyRandom;
        /// <summary>
        /// playerClientId of the stalked player, used as an index into allPlayerScripts. -1 means
        /// no target.
        /// </summary>
        private int stalkedPlayerId = -1;
        /// <summary>
        /// Start sets this to the initial state, so spawning does not count as a state change.
        /// </summary>
        private int lastSeenState = -1;
        /// <summary>
        /// Empty until Start fills it, so the animator helpers do nothing if they are called
        /// earlier.
        /// </summary>
        private Animator[] animators = System.Array.Empty<Animator>();

        // "Dancing" is a bool on the animator; true in every state except searching
        private const string DancingParameter = "Dancing";
        private const string SlappingParameter = "Slapping";

        // Pinning (all synced per client through the state machine)
        private int pinnedPlayerId = -1;
        /// <summary>
        /// The victim's position as sent with the pin request. The body, the kneel spot and the
        /// camera target are all placed relative to it.
        /// </summary>
        private Vector3 pinPosition;
        /// <summary>
        /// World yaw in degrees pointing from the victim toward where the enemy stood at contact.
        /// </summary>
        private float pinYaw;
        /// <summary>
        /// Seconds since this client received BeginPinClientRpc. It drives both the camera fall and
        /// the slap timing.
        /// </summary>
        private float pinTime;
        /// <summary>
        /// Stays at 0 until the slap lands and then becomes 1, so the damage is applied once per
        /// pin.
        /// </summary>
        private int slapsLanded;
        /// <summary>
        /// Starts at 10 so the 0.5 second request cooldown does not block the first contact.
        /// </summary>
        private float timeSinceAskingToPin = 10f;
        /// <summary>
        /// Makes the owner's warp to the kneel spot happen once per pin rather than every frame.
        /// </summary>
        private bool ownerPlacedForPin;
        /// <summary>
        /// Used both as the hinder factor (10x) and as the base of the catchphrase delay.
        /// </summary>
        private const float HinderMultiplier = 10f;

        // Avoid having to pass extra arguments between local method calls
        private PlayerControllerB posedPlayer;
        private Vector3 posedMeshLocalPosition;
        private Quaternion posedMeshLocalRotation;
        /// <summary>
        /// True only on the victim's own client, from BeginLocalKnockdown until the release.
        /// </summary>
        private bool localPlayerPinned;

        // Taken and restored exactly, so nothing carries over between pins
        private Vector3 savedCameraLocalPosition;
        private Quaternion savedCameraLocalRotation;
        /// <summary>
        /// World-space camera pose at the moment of knockdown, used as the start of the fall
        /// interpolation.
        /// </summary>
        private Vector3 knockdownStartCameraPosition;
        private Quaternion knockdownStartCameraRotation;

        // Calls vanish from release builds
        [System.Diagnostics.Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }
        #endregion
        #region Life Cycle

        public override void Start()
        {
            base.Start();
            // Gives each enemy its own random sequence, which here only sets the catchphrase
            // timing.
            enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
            catchphraseTimer = NextCatchphraseDelay();
            timeSinceHittingLocalPlayer = 0f;
            // Scales whatever scale the prefab spawned with instead of overwriting it.
            transform.localScale *= RickScale;
            movingTowardsTargetPlayer = false;
            // Sets the starting state directly on the field, without a state switch.
            currentBehaviourStateIndex = (int)State.SearchingForPlayer;
            lastSeenState = currentBehaviourStateIndex;

            agent.speed = SearchSpeed;

            // Makes sure there is an entry for every State value. Entries that already exist are
            // kept, and missing ones are created and named after the enum value. Example: with two
            // entries already set, indices 2 and 3 get new entries named HeadSwingAttackInProgress
            // and Slapping.
            int stateCount = System.Enum.GetValues(typeof(State)).Length;
            if (enemyBehaviourStates == null || enemyBehaviourStates.Length < stateCount)
            {
                EnemyBehaviourState[] states = new EnemyBehaviourState[stateCount];
                for (int i = 0; i < stateCount; i++)
                {
                    states[i] = (enemyBehaviourStates != null && i < enemyBehaviourStates.Length)
                        ? enemyBehaviourStates[i]
                        : new EnemyBehaviourState { name = ((State)i).ToString() };
                }
                enemyBehaviourStates = states;
            }

            // Find the body animators. Only ones with the Dancing parameter are kept, so anything else that ends up in the hierarchy is safe to include
            animators = System.Array.FindAll(GetComponentsInChildren<Animator>(true), HasDancingParameter);
            // Puts the animators into the searching pose, matching the starting state.
            SetDancing(false);
            SetAnimatorBool(SlappingParameter, false);
        }
        
        /// <summary>
        /// Example: 10 + NextDouble() * 10 gives a delay in seconds from 10 up to, but not
        /// including, 20.
        /// </summary>
        private float NextCatchphraseDelay()
        {
            return HinderMultiplier + (float)enemyRandom.NextDouble() * HinderMultiplier;
        }
        public override void Update()
        {
            base.Update();
            // Each frame after death this lifts the hinder and undoes any pin pose. Both calls
            // return early once there is nothing left to undo.
            if (isEnemyDead)
            {
                SetLocalPlayerHindered(false);
                ReleasePinOnLocalClient();
                return;
            }

            timeSinceHittingLocalPlayer += Time.deltaTime;
            timeSinceAskingToPin += Time.deltaTime;
            catchphraseTimer -= Time.deltaTime;

            // Catchphrase only while searching
            if (catchphraseTimer <= 0)
            {
                // The timer resets even when the sound is skipped, so a catchphrase comes at most
                // once per delay window.
                catchphraseTimer = NextCatchphraseDelay();
                if (creatureSFX != null && currentBehaviourStateIndex == (int)State.SearchingForPlayer)
                {
                    creatureSFX.Play();
                }
            }

            // pinnedPlayerId is set by BeginPinClientRpc / EndPinClientRpc, so the state follows it on every client
            if (pinnedPlayerId != -1 && currentBehaviourStateIndex != (int)State.Slapping)
            {
                SwitchToBehaviourStateOnLocalClient((int)State.Slapping);
            }
            else if (pinnedPlayerId == -1 && currentBehaviourStateIndex == (int)State.Slapping)
            {
                SwitchToBehaviourStateOnLocalClient((int)State.SearchingForPlayer);
            }

            // Every client sees states change through the state sync, so state sounds key off the change instead of being played in AI logic that only the owner runs
            if (currentBehaviourStateIndex != lastSeenState)
            {
                OnStateChangedOnLocalClient(currentBehaviourStateIndex);
                lastSeenState = currentBehaviourStateIndex;
            }

            // These run after the state-change handling above, so hindering, the pin and the
            // animator speed all read this frame's state.
            UpdateLocalPlayerHinder();
            UpdatePinOnLocalClient();
            UpdateAnimatorSpeed();

            // While he is stunned the owner holds him still
            if (IsOwner && stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
            }
        }

        // LateUpdate runs after every Animator, so the pin camera is the last position written this frame
        private void LateUpdate()
        {
            UpdatePinnedCamera();
        }

        /// <summary>
        /// Rejects null animators and animators without a controller before it reads their
        /// parameters.
        /// </summary>
        private static bool HasDancingParameter(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return false;
            }
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.name == DancingParameter)
                {
                    return true;
                }
            }
            return false;
        }
        private void SetDancing(bool dancing)
        {
            SetAnimatorBool(DancingParameter, dancing);
        }
        private void UpdateAnimatorSpeed()
        {
            // Pinned slap plays at SlapSpeed, searching at 4/3, everything else at normal speed
            float speed = 1f;
            if (currentBehaviourStateIndex == (int)State.Slapping)
            {
                speed = SlapSpeed;
            }
            else if (currentBehaviourStateIndex == (int)State.SearchingForPlayer)
            {
                speed = 4f / 3f;
            }
            // Applied to every kept animator each frame, so a speed set elsewhere does not last.
            foreach (Animator animator in animators)
            {
                if (animator != null)
                {
                    animator.speed = speed;
                }
            }
        }
        /// <summary>
        /// Used only on state changes and in Start, so its linear scan of each animator's
        /// parameters does not run every frame.
        /// </summary>
        private void SetAnimatorBool(string parameterName, bool value)
        {
            foreach (Animator animator in animators)
            {
                if (animator == null)
                {
                    continue;
                }
                // Only sets bools the animator actually has
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.name == parameterName)
                    {
                        animator.SetBool(parameterName, value);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Runs once on each client for each state change it sees, so all clients update their
        /// animators and sounds the same way.
        /// </summary>
        private void OnStateChangedOnLocalClient(int newState)
        {
            // Dancing is on in the three states other than searching, and Slapping is on only in
            // Slapping.
            SetDancing(newState != (int)State.SearchingForPlayer);
            SetAnimatorBool(SlappingParameter, newState == (int)State.Slapping);

            if (newState != (int)State.Slapping)
            {
                // Ends the pin locally when state syncs
                ReleasePinOnLocalClient();
            }

            // The search sound only plays while searching
            if (newState != (int)State.SearchingForPlayer && creatureSFX != null)
            {
                creatureSFX.Stop();
            }

            // Slap always plays its sound, the other states only when the voice is quiet
            if (creatureVoice == null)
            {
                return;
            }
            // Stalking and the head swing leave a voice clip that is already playing alone, so
            // switching between them does not restart it.
            switch (newState)
            {
                case (int)State.Slapping:
                    creatureVoice.Stop();
                    if (dieSFX != null)
                    {
                        creatureVoice.PlayOneShot(dieSFX);
                    }
                    break;
                case (int)State.StickingInFrontOfPlayer:
                    if (!creatureVoice.isPlaying)
                    {
                        creatureVoice.Play();
                    }
                    break;
                case (int)State.HeadSwingAttackInProgress:
                    if (!creatureVoice.isPlaying)
                    {
                        creatureVoice.Play();
                    }
                    break;
                default:
                    creatureVoice.Stop();
                    break;
            }
        }

        /// <summary>
        /// Each client checks only its own player, so the hinder is applied on the client of the
        /// player being hindered.
        /// </summary>
        private void UpdateLocalPlayerHinder()
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer == null)
            {
                return;
            }
            // Hinder the local player while they are the stalked target and alive, but not while
            // the pin holds them, as the knockdown lifts the hinder for the pin
            bool hindering = currentBehaviourStateIndex != (int)State.SearchingForPlayer && stalkedPlayerId == (int)localPlayer.playerClientId
                && localPlayer.isPlayerControlled && !localPlayer.isPlayerDead && !localPlayerPinned;
            // Back up for anything that resets the hinder count elsewhere, so it never goes negative
            if (hinderingLocalPlayer && localPlayer.isMovementHindered <= 0)
            {
                // Clearing the flag makes a later request to hinder add a fresh increment instead
                // of taking one away from a count that is already zero.
                hinderingLocalPlayer = false;
            }
            SetLocalPlayerHindered(hindering);
        }
        /// <summary>
        /// Changes the player only on a transition. Example: a multiplier of 1 becomes 10 when
        /// hindering starts and goes back to 1 when it stops. The count is clamped at 0 and the
        /// multiplier at 1 when undoing.
        /// </summary>
        private void SetLocalPlayerHindered(bool hinder)
        {
            if (hinder == hinderingLocalPlayer)
            {
                return;
            }
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer == null)
            {
                return;
            }
            if (hinder)
            {
                localPlayer.isMovementHindered++;
                localPlayer.hinderedMultiplier *= HinderMultiplier;
            }
            else
            {
                // The clamps stop the values going below normal if something else has already
                // lowered the count or the multiplier.
                localPlayer.isMovementHindered = Mathf.Max(localPlayer.isMovementHindered - 1, 0);
                localPlayer.hinderedMultiplier = Mathf.Max(localPlayer.hinderedMultiplier / HinderMultiplier, 1f);
            }
            hinderingLocalPlayer = hinder;
        }
        public override void OnDestroy()
        {
            // Undoes this client's hinder and pose before the object goes away, so the player is
            // not left slowed or locked.
            SetLocalPlayerHindered(false);
            ReleasePinOnLocalClient();
            base.OnDestroy();
        }
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // While dying, agent speeds and targets are left as they are.
            if (isEnemyDead || dying || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            switch (currentBehaviourStateIndex)
            {
                case (int)State.SearchingForPlayer:
                    // Resets the speed that the other states lowered.
                    agent.speed = SearchSpeed;
                    if (FoundClosestPlayerInRange(SightRange, SenseRange))
                    {
                        StopSearch(currentSearch);
                        PlayerControllerB player = targetPlayer; // keep the found player for stalking
                        // The state switch comes before the target change, because SetStalkTarget
                        // hands ownership to the found player's client.
                        SwitchToBehaviourState((int)State.StickingInFrontOfPlayer);
                        SetStalkTarget(player);
                        MoveInFrontOf(player);
                        return;
                    }
                    // Starts a new search only when none is running, so an ongoing search is not
                    // restarted every interval.
                    if (!currentSearch.inProgress)
                    {
                        StartSearch(transform.position);
                    }
                    break;
                case (int)State.StickingInFrontOfPlayer:
                    agent.speed = StalkSpeed;
                    if (!UpdateStalkTarget())
                    {
                        ReturnToSearching();
                        break;
                    }
                    // Being in range only changes the state. Following the player continues below
                    // in both states.
                    if (Vector3.Distance(transform.position, targetPlayer.transform.position) < AttackDistance)
                    {
                        SwitchToBehaviourState((int)State.HeadSwingAttackInProgress);
                    }
                    MoveInFrontOf(targetPlayer);
                    break;
                case (int)State.HeadSwingAttackInProgress:
                    // Keeps stalking; the pin itself starts from OnCollideWithPlayer
                    agent.speed = AttackSpeed;
                    if (!UpdateStalkTarget())
                    {
                        ReturnToSearching();
                        break;
                    }
                    MoveInFrontOf(targetPlayer);
                    break;
                case (int)State.Slapping:
                    // Holding still is also done each frame in UpdatePinOnLocalClient. Here the
                    // owner only checks whether the pin should end.
                    agent.speed = 0f;
                    // Nothing to hold anymore once the pinned player is dead or disconnected, or he is stunned
                    PlayerControllerB pinnedPlayer = PinnedPlayer();
                    if (pinnedPlayer == null || pinnedPlayer.isPlayerDead || !pinnedPlayer.isPlayerControlled || stunNormalizedTimer > 0f)
                    {
                        // Ends the pin for every client through the server, including the case
                        // where the victim's client can no longer do it.
                        EndPinServerRpc();
                    }
                    break;
            }
        }
        /// <summary>
        /// First tries the sight-based TargetClosestPlayer call against the full range. Only when
        /// that finds nothing does it use the parameterless call and the shorter range. Example: a
        /// sighted player at 10 units returns true, while with nobody sighted a player at 6 returns
        /// true and one at 9 returns false.
        /// </summary>
        private bool FoundClosestPlayerInRange(float range, float senseRange)
        {
            TargetClosestPlayer(1.5f, true);
            if (targetPlayer == null)
            {
                // No player in sight, fall back to the closer sense range
                TargetClosestPlayer();
                range = senseRange;
            }
            return targetPlayer != null && Vector3.Distance(transform.position, targetPlayer.transform.position) < range;
        }
        /// <summary>
        /// Returns false when there is no targetable player, or when the chosen one is more than 16
        /// units away and out of sight. Otherwise it sets targetPlayer and broadcasts only an
        /// actual change of target.
        /// </summary>
        private bool UpdateStalkTarget()
        {
            // The stalked player stays the target until there's a better one; targeting is synced through the ServerRpc below
            PlayerControllerB stalked = null;
            // The range check guards against stale or -1 ids before indexing the array.
            if (stalkedPlayerId >= 0 && stalkedPlayerId < StartOfRound.Instance.allPlayerScripts.Length)
            {
                stalked = StartOfRound.Instance.allPlayerScripts[stalkedPlayerId];
                if (!PlayerIsTargetable(stalked))
                {
                    stalked = null;
                }
            }
            // Closest targetable player, for retargeting
            PlayerControllerB closest = null;
            float closestDistance = float.MaxValue;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !PlayerIsTargetable(player))
                {
                    continue;
                }
                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = player;
                }
            }
            // Keeps the current target unless the closest player beats it by RetargetBuffer, and
            // falls back to the closest player when the current one can't be targeted.
            PlayerControllerB newTarget = stalked;
            if (newTarget == null)
            {
                newTarget = closest;
            }
            else if (closest != null && closest != stalked
                && closestDistance + RetargetBuffer < Vector3.Distance(transform.position, stalked.transform.position))
            {
                newTarget = closest;
            }
            if (newTarget == null)
            {
                return false;
            }
            if (Vector3.Distance(transform.position, newTarget.transform.position) > LoseTargetDistance
                && !CheckLineOfSightForPosition(newTarget.transform.position))
            {
                return false;
            }
            targetPlayer = newTarget;
            if ((int)newTarget.playerClientId != stalkedPlayerId)
            {
                SetStalkTarget(newTarget);
            }
            return true;
        }
        /// <summary>
        /// Clears the target on all clients, so their hinder logic stops, before the state switch
        /// and the new search.
        /// </summary>
        private void ReturnToSearching()
        {
            targetPlayer = null;
            SetStalkTarget(null);
            SwitchToBehaviourState((int)State.SearchingForPlayer);
            StartSearch(transform.position);
        }
        /// <summary>
        /// Example: a player at (0,0,0) facing +z gives a destination of (0,0,1). The vertical part
        /// of forward is dropped so the point stays at the player's height.
        /// </summary>
        private void MoveInFrontOf(PlayerControllerB player)
        {
            Vector3 forward = player.transform.forward;
            Vector3 stickPosition = player.transform.position + new Vector3(forward.x, 0f, forward.z);
            SetDestinationToPosition(stickPosition);
        }
        #endregion
        #region Network Sync
        /// <summary>
        /// Applies the target locally at once so the caller's state is correct right away, then
        /// broadcasts it through the server. A null player is sent as -1.
        /// </summary>
        private void SetStalkTarget(PlayerControllerB player)
        {
            int playerId = player != null ? (int)player.playerClientId : -1;
            ApplyStalkTarget(playerId);
            SetStalkTargetServerRpc(playerId);
            // Ownership follows the stalked player
            if (player != null)
            {
                // Hands control of the enemy to the stalked player's client. Ownership is left as
                // it is when the target is cleared.
                ChangeOwnershipOfEnemy(player.actualClientId);
            }
        }
        /// <summary>
        /// Doesn't require ownership, so the current owner can call it whichever client that is.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void SetStalkTargetServerRpc(int playerId)
        {
            SetStalkTargetClientRpc(playerId);
        }
        [ClientRpc]
        public void SetStalkTargetClientRpc(int playerId)
        {
            ApplyStalkTarget(playerId);
        }
        // Every client keeps its own targetPlayer in sync so hinder logic acts locally everywhere, with -1 meaning nothing
        private void ApplyStalkTarget(int playerId)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (playerId < 0 || playerId >= players.Length)
            {
                stalkedPlayerId = -1;
                targetPlayer = null;
                return;
            }
            stalkedPlayerId = playerId;
            targetPlayer = players[playerId];
        }
        #endregion
        #region Pin

        /// <summary>
        /// Requests can come from any client that registers the contact. The 0.5 second cooldown
        /// limits repeated requests, and the server decides which one wins.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            if (dying
                || pinnedPlayerId != -1
                // Short cooldown between pin requests
                || timeSinceAskingToPin < 0.5f)
            {
                return;
            }
            PlayerControllerB hitPlayer = MeetsStandardPlayerCollisionConditions(other);
            if (hitPlayer == null)
            {
                return;
            }
            timeSinceAskingToPin = 0f;
            Vector3 awayFromPlayer = transform.position - hitPlayer.transform.position;
            awayFromPlayer.y = 0f;
            // Example: enemy at (0,0,1) and player at the origin gives a yaw of 0. When the two
            // are within 0.1 units horizontally (sqrMagnitude 0.01), the player's own yaw is used
            // because the direction is unreliable.
            float yaw = awayFromPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(awayFromPlayer).eulerAngles.y : hitPlayer.transform.eulerAngles.y;
            BeginPinServerRpc((int)hitPlayer.playerClientId, hitPlayer.transform.position, yaw);
        }
        // After a slap kills the player the enemy dies too
        private void LeaveAfterKill()
        {
            // Set before the kill request so collisions and hits stop at once on this client.
            dying = true;
            // The owner can kill directly. Any other client has to ask through the server.
            if (IsOwner)
            {
                KillEnemyOnOwnerClient(true);
            }
            else
            {
                KillEnemyServerRpc(true);
            }
        }
        /// <summary>
        /// Returns null for -1 or any id outside the player array.
        /// </summary>
        private PlayerControllerB PinnedPlayer()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (pinnedPlayerId < 0 || pinnedPlayerId >= players.Length)
            {
                return null;
            }
            return players[pinnedPlayerId];
        }
        // Horizontal direction from the pinned player toward where he stood
        private Vector3 PinForward()
        {
            // Example: a yaw of 90 gives (1,0,0).
            return Quaternion.Euler(0f, pinYaw, 0f) * Vector3.forward;
        }
        /// <summary>
        /// Example: pinPosition at the origin with a yaw of 0 gives (0,0,1.05).
        /// </summary>
        private Vector3 KneelPosition()
        {
            // Kneel on the side where he stood
            return pinPosition + PinForward() * KneelDistance;
        }
        [ServerRpc(RequireOwnership = false)]
        public void BeginPinServerRpc(int playerId, Vector3 playerPosition, float yaw)
        {
            // First pin wins; later requests are dropped here
            if (isEnemyDead || pinnedPlayerId != -1)
            {
                return;
            }
            // Set on the server before broadcasting, so a second request that arrives before the
            // client RPC comes back is dropped.
            pinnedPlayerId = playerId;
            BeginPinClientRpc(playerId, playerPosition, yaw);
        }
        [ClientRpc]
        public void BeginPinClientRpc(int playerId, Vector3 playerPosition, float yaw)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (playerId < 0 || playerId >= players.Length)
            {
                return;
            }

            // Undoes any earlier pose on this client before the new pin values are stored.
            ReleasePinOnLocalClient();
            pinnedPlayerId = playerId;
            pinPosition = playerPosition;
            pinYaw = yaw;
            pinTime = 0f;
            slapsLanded = 0;
            ownerPlacedForPin = false;

            // The pinned player also becomes the stalked target on every client.
            ApplyStalkTarget(playerId);
            // Switches locally instead of waiting for Update to notice the pin id.
            SwitchToBehaviourStateOnLocalClient((int)State.Slapping);
            PlayerControllerB pinnedPlayer = players[playerId];
            // Only the targeted player's client plays the knockdown camera; everyone else only sees the posed body
            if (pinnedPlayer == GameNetworkManager.Instance.localPlayerController)
            {
                BeginLocalKnockdown(pinnedPlayer);
            }
            // Every client lays the body down locally
            LayPlayerDown(pinnedPlayer);
        }
        [ServerRpc(RequireOwnership = false)]
        public void EndPinServerRpc()
        {
            // Has no guard, so an end request also reaches clients that have no pin.
            // EndPinClientRpc handles that case.
            EndPinClientRpc();
        }
        [ClientRpc]
        public void EndPinClientRpc()
        {
            // Cleared before the release so Update on this client does not force Slapping again.
            pinnedPlayerId = -1;
            ReleasePinOnLocalClient();
            // Clears the target as well as the pin, so the owner's next interval in Searching
            // looks for a target again.
            ApplyStalkTarget(-1);
            if (currentBehaviourStateIndex == (int)State.Slapping)
            {
                SwitchToBehaviourStateOnLocalClient((int)State.SearchingForPlayer);
            }
        }
        /// <summary>
        /// Example: pinPosition at the origin with a yaw of 0 puts the mesh at (0, 0.25, 2.2),
        /// rotated flat while keeping the pin yaw.
        /// </summary>
        private void LayPlayerDown(PlayerControllerB victim)
        {
            posedPlayer = victim;
            victim.inAnimationWithEnemy = this;
            if (victim.meshContainer != null)
            {
                // Saved so ReleasePinOnLocalClient can restore the meshContainer exactly, since it is moved and rotated while lying down
                posedMeshLocalPosition = victim.meshContainer.localPosition;
                posedMeshLocalRotation = victim.meshContainer.localRotation;
                // -90 on X lays the body flat on its back
                // Slight lift keeps the underside of the corpse off the floor
                victim.meshContainer.rotation = Quaternion.Euler(0f, pinYaw, 0f) * Quaternion.Euler(-90f, 0f, 0f);
                victim.meshContainer.position = pinPosition + PinForward() * PlayerBodyLength + Vector3.up * 0.25f;
            }
        }
        /// <summary>
        /// Stores both the camera's local pose, for restoring, and its world pose, as the start of
        /// the fall.
        /// </summary>
        private void BeginLocalKnockdown(PlayerControllerB localPlayer)
        {
            localPlayerPinned = true;
            // Remember the camera's own local transform so ReleasePinOnLocalClient can put it back exactly
            Transform camera = localPlayer.gameplayCamera.transform;
            savedCameraLocalPosition = camera.localPosition;
            savedCameraLocalRotation = camera.localRotation;
            knockdownStartCameraPosition = camera.position;
            knockdownStartCameraRotation = camera.rotation;

            // The pin takes over input, so the stalking hinder is lifted
            SetLocalPlayerHindered(false);
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        }
        /// <summary>
        /// Runs on every client while a pin is active. The owner positions the enemy, and only the
        /// victim's client locks input and applies damage.
        /// </summary>
        private void UpdatePinOnLocalClient()
        {
            if (pinnedPlayerId == -1)
            {
                return;
            }
            pinTime += Time.deltaTime;

            // The owner holds him still and places him beside the body once
            if (IsOwner)
            {
                agent.speed = 0f;
                if (!ownerPlacedForPin)
                {
                    ownerPlacedForPin = true;
                    // Warping is skipped when the agent is disabled or off the NavMesh.
                    if (agent.enabled && agent.isOnNavMesh)
                    {
                        agent.Warp(KneelPosition());
                    }
                    // Also set the destination in case the warp was skipped
                    SetDestinationToPosition(KneelPosition());
                }
                // Face back toward the pinned player
                transform.rotation = Quaternion.Euler(0f, pinYaw + 180f, 0f);
            }

            // The rest only runs on the pinned player's own client
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            // Ends here on every client except the one whose own player is pinned.
            if (!localPlayerPinned || localPlayer == null || PinnedPlayer() != localPlayer)
            {
                return;
            }
            // A victim who dies or loses control from another cause gets their input and camera
            // back locally. The owner's interval ends the pin for everyone.
            if (localPlayer.isPlayerDead || !localPlayer.isPlayerControlled)
            {
                ReleasePinOnLocalClient();
                return;
            }
            // Set again every frame while pinned, so the lock holds even if something else clears
            // these flags.
            localPlayer.disableLookInput = true;
            localPlayer.disableMoveInput = true;
            localPlayer.inSpecialInteractAnimation = true;
            localPlayer.inAnimationWithEnemy = this;
            // The pinned player's client lands the slap once
            if (slapsLanded == 0 && pinTime >= SlapImpactTime)
            {
                slapsLanded = 1;
                LandSlapOnLocalPlayer(localPlayer);
            }
        }
        /// <summary>
        /// Example: the slap lands once pinTime reaches about 1.92 seconds, well after the 0.35
        /// second camera fall has finished.
        /// </summary>
        private void LandSlapOnLocalPlayer(PlayerControllerB localPlayer)
        {
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            localPlayer.DamagePlayer(SlapDamage, true, true, CauseOfDeath.Bludgeoning);
            // Read straight after the damage, before the release changes anything.
            bool killed = localPlayer.isPlayerDead;
            // Restore control and the camera before the death animation takes over
            ReleasePinOnLocalClient();
            // Ends the pin for everyone
            EndPinServerRpc();
            if (killed)
            {
                LeaveAfterKill();
            }
        }
        /// <summary>
        /// Example: at a pinTime of 0.175, SmoothStep(0, 1, 0.5) is 0.5, so the camera is halfway
        /// between its start and the chest. From 0.35 on, the clamped value stays at 1.
        /// </summary>
        private void UpdatePinnedCamera()
        {
            // Only the pinned player's camera is knocked down
            if (!localPlayerPinned || pinnedPlayerId == -1)
            {
                return;
            }
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer == null || localPlayer.gameplayCamera == null)
            {
                return;
            }
            // The camera falls to the chest of the body over KnockdownTime and turns up toward him
            Vector3 chest = pinPosition + Vector3.up * 0.3f;
            // The enemy's position flattened to the body's height, so the direction from the chest
            // stays horizontal.
            Vector3 standPosition = new Vector3(transform.position.x, pinPosition.y, transform.position.z);
            Vector3 horizontalToPlayer = chest - standPosition;
            horizontalToPlayer.y = 0f;
            // When the enemy stands within 0.1 units of the chest horizontally, the side falls
            // back to the opposite of PinForward.
            Vector3 sideNormal = horizontalToPlayer.sqrMagnitude > 0.01f ? horizontalToPlayer.normalized : -PinForward();
            // Looks from the chest toward a point 0.6 past the enemy's spot and 1.5 up, using the
            // side direction as the view's up axis.
            Quaternion aimRotation = Quaternion.LookRotation(standPosition + sideNormal * 0.6f + Vector3.up * 1.5f - chest, sideNormal);
            float fall = Mathf.SmoothStep(0f, 1f, pinTime / KnockdownTime);

            Transform camera = localPlayer.gameplayCamera.transform;
            camera.position = Vector3.Lerp(knockdownStartCameraPosition, chest, fall);
            camera.rotation = Quaternion.Slerp(knockdownStartCameraRotation, aimRotation, fall);
        }
        /// <summary>
        /// Safe to call repeatedly: each part runs only when its flag or reference shows there is
        /// something to undo.
        /// </summary>
        private void ReleasePinOnLocalClient()
        {
            if (posedPlayer != null)
            {
                // Restore the body for whoever was posed (a given client may hold the pose without being the targeted player)
                if (posedPlayer.meshContainer != null)
                {
                    posedPlayer.meshContainer.localPosition = posedMeshLocalPosition;
                    posedPlayer.meshContainer.localRotation = posedMeshLocalRotation;
                }
                // Clears the reference only if it still points at this enemy, so a link set by
                // another enemy is left alone.
                if (posedPlayer.inAnimationWithEnemy == this)
                {
                    posedPlayer.inAnimationWithEnemy = null;
                }
                posedPlayer = null;
            }
            if (localPlayerPinned)
            {
                localPlayerPinned = false;
                PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (localPlayer != null)
                {
                    localPlayer.disableLookInput = false;
                    localPlayer.disableMoveInput = false;
                    localPlayer.inSpecialInteractAnimation = false;
                    // Put the camera back where it was
                    if (localPlayer.gameplayCamera != null)
                    {
                        localPlayer.gameplayCamera.transform.localPosition = savedCameraLocalPosition;
                        localPlayer.gameplayCamera.transform.localRotation = savedCameraLocalRotation;
                    }
                }
            }
        }
        #endregion
        #region Damage

        /// <summary>
        /// The base hit logic runs first, even for hits that are then ignored here.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead || dying)
            {
                return;
            }
            // The pinned player can't hurt him
            if (pinnedPlayerId != -1 && playerWhoHit != null && (int)playerWhoHit.playerClientId == pinnedPlayerId)
            {
                return;
            }
            enemyHP -= force;
            // Only the owner starts the death. Other clients still lower their own enemyHP.
            if (enemyHP <= 0 && IsOwner)
            {
                dying = true;
                // Killed on the next frame
                StartCoroutine(DieNextFrame());
            }
        }
        /// <summary>
        /// Waits one frame after the killing hit before calling KillEnemyOnOwnerClient. In the
        /// meantime dying blocks further hits and AI work.
        /// </summary>
        private System.Collections.IEnumerator DieNextFrame()
        {
            yield return null;
            KillEnemyOnOwnerClient(true);
        }
        #endregion
    }
}
