/*
 * Stands in for the game's own types (global namespace and GameNetcodeStuff), which no registry
 * serves and which are not rebuilt: only the enemy base class, the player and the round singletons
 * that the plug-in calls, doing plain work in a flat world with no walls. The example builds the
 * round; the enemy's trigger collider is stood for by a touch distance.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Video;

#region Assets

public class EnemyType : UnityEngine.Object
{
    public GameObject enemyPrefab;
    public bool canBeDestroyed;
}

public class TerminalNode : UnityEngine.Object
{
    public VideoClip displayVideo;
}

public class TerminalKeyword : UnityEngine.Object
{
}

public class EnemyBehaviourState
{
    public string name;
}

public enum ScreenShakeType
{
    Big,
}

public enum CauseOfDeath
{
    Bludgeoning,
}

#endregion

#region Enemy

/// <summary>
/// Wanders from point to point on a ring around where it was started.
/// </summary>
public class SearchRoutine
{
    public bool inProgress;
    internal Vector3 center;
    internal int pointsVisited;
}

public class EnemyAI : NetworkBehaviour
{
    private const float AIIntervalTime = 0.2f;
    /// <summary>
    /// A player this close touches the enemy's trigger collider.
    /// </summary>
    private const float TouchDistance = 1.5f;
    private const float ViewRange = 60f;
    /// <summary>
    /// Half the width of the view cone, in degrees.
    /// </summary>
    private const float ViewAngle = 45f;
    private const float SearchRadius = 8f;
    private const int SearchPoints = 6;

    public EnemyType enemyType;
    public int enemyHP;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public NavMeshAgent agent;
    public int thisEnemyIndex;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public PlayerControllerB targetPlayer;
    public SearchRoutine currentSearch = new SearchRoutine();

    private float aiIntervalTimer;

    public virtual void Start()
    {
        agent = GetComponent<NavMeshAgent>();
    }

    /// <summary>
    /// Counts the stun down, runs the owner's AI interval, then touches players.
    /// </summary>
    public virtual void Update()
    {
        stunNormalizedTimer = Mathf.Max(stunNormalizedTimer - Time.deltaTime, 0f);
        if (isEnemyDead)
        {
            return;
        }
        aiIntervalTimer -= Time.deltaTime;
        if (IsOwner && aiIntervalTimer <= 0f)
        {
            aiIntervalTimer = AIIntervalTime;
            DoAIInterval();
        }
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!isEnemyDead && player != null && Vector3.Distance(transform.position, player.transform.position) < TouchDistance)
            {
                OnCollideWithPlayer(player.GetComponent<Collider>());
            }
        }
    }

    /// <summary>
    /// Moves a running search on to its next point once the last one is reached.
    /// </summary>
    public virtual void DoAIInterval()
    {
        if (currentSearch.inProgress && Vector3.Distance(transform.position, agent.destination) < 1f)
        {
            NextSearchPoint();
        }
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    /// <summary>
    /// The game's hit effects are not stood in for; the enemy's own override does the damage.
    /// </summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    /// <summary>
    /// Nothing of the game's own keeps track of the enemy here, so there is nothing to undo.
    /// </summary>
    public virtual void OnDestroy()
    {
    }

    public void StartSearch(Vector3 startOfSearch)
    {
        currentSearch.inProgress = true;
        currentSearch.center = startOfSearch;
        NextSearchPoint();
    }

    public void StopSearch(SearchRoutine search)
    {
        search.inProgress = false;
    }

    private void NextSearchPoint()
    {
        currentSearch.pointsVisited++;
        Quaternion turn = Quaternion.Euler(0f, 360f / SearchPoints * currentSearch.pointsVisited, 0f);
        SetDestinationToPosition(currentSearch.center + turn * Vector3.forward * SearchRadius);
    }

    /// <summary>
    /// The state RPC to every client is a direct call, since this process is the only client.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    /// <summary>
    /// Sets targetPlayer to the closest targetable player (in sight, if asked), or null. The
    /// previous target is kept unless the new one is closer by at least bufferDistance.
    /// </summary>
    public void TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false)
    {
        PlayerControllerB previous = targetPlayer;
        float previousDistance = float.MaxValue;
        float closestDistance = float.MaxValue;
        targetPlayer = null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !PlayerIsTargetable(player) || (requireLineOfSight && !CheckLineOfSightForPosition(player.transform.position)))
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (player == previous)
            {
                previousDistance = distance;
            }
            if (distance < closestDistance)
            {
                closestDistance = distance;
                targetPlayer = player;
            }
        }
        if (previousDistance < float.MaxValue && previousDistance - closestDistance < bufferDistance)
        {
            targetPlayer = previous;
        }
    }

    public bool PlayerIsTargetable(PlayerControllerB player)
    {
        return player.isPlayerControlled && !player.isPlayerDead;
    }

    /// <summary>
    /// No walls: in sight when within range and inside the view cone ahead.
    /// </summary>
    public bool CheckLineOfSightForPosition(Vector3 position)
    {
        Vector3 toPosition = position - transform.position;
        return toPosition.magnitude <= ViewRange && Vector3.Angle(transform.forward, toPosition) <= ViewAngle;
    }

    public void SetDestinationToPosition(Vector3 position)
    {
        agent.SetDestination(position);
    }

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        OwnerClientId = newOwnerClientId;
    }

    /// <summary>
    /// The touching player, when it is this client's own, alive and controlled, and the enemy is
    /// alive and not stunned; otherwise null.
    /// </summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other)
    {
        PlayerControllerB player = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (player == null || isEnemyDead || stunNormalizedTimer > 0f
            || player != GameNetworkManager.Instance.localPlayerController || !PlayerIsTargetable(player))
        {
            return null;
        }
        return player;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner)
        {
            KillEnemy(overrideDestroy);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void KillEnemyServerRpc(bool destroy)
    {
        KillEnemy(destroy);
    }

    private void KillEnemy(bool destroy)
    {
        if (isEnemyDead)
        {
            return;
        }
        isEnemyDead = true;
        if (destroy && enemyType.canBeDestroyed)
        {
            Destroy(gameObject);
        }
    }
}

#endregion

#region Round

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public bool allPlayersDead;

    private void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    /// <summary>
    /// Every shake asked for, in order, where the game would move the camera.
    /// </summary>
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();

    private void Awake()
    {
        Instance = this;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        shakes.Add(shakeType);
    }
}

#endregion

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public Transform meshContainer;
        public Camera gameplayCamera;
        public EnemyAI inAnimationWithEnemy;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool inSpecialInteractAnimation;

        /// <summary>
        /// At 0 health the player dies and loses control, and the round notes whether everyone
        /// is dead.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX, bool callRPC, CauseOfDeath causeOfDeath)
        {
            if (isPlayerDead)
            {
                return;
            }
            health = Mathf.Max(health - damageNumber, 0);
            if (health > 0)
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            StartOfRound.Instance.allPlayersDead = Array.TrueForAll(StartOfRound.Instance.allPlayerScripts, player => player.isPlayerDead);
        }
    }
}
