/*
 * One short test for each of the seven jobs in ../shared/PROJECT.md.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using RickSanchez.Example;
using UnityEngine;
using Xunit;
using static RickSanchez.Tests.Round;

namespace RickSanchez.Tests
{
    /// <summary>
    /// Each test drives play through the helpers imported from Round, advancing simulated time with
    /// Host.Run or RunUntil and then asserting on Rick's state name, the players' fields, the
    /// animator or the registries.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LoadRegistersRickWithTheConfiguredWeight()
        {
            // Deleting the config first makes Load start without a saved file, so the weight of 20
            // checked in the registration and in the rewritten file must be the default.
            File.Delete(ConfigFilePath);
            Assert.Contains("Plugin RickSanchez 1.3.7 is loaded!", Load());
            // Last() takes the newest entry of the shared registeredEnemies list, so this relies
            // on Rick being the final enemy registered by Load.
            Enemies.RegisteredEnemy registered = Enemies.registeredEnemies.Last();
            Assert.Equal(20, registered.rarity);
            Assert.Equal(Levels.LevelTypes.All, registered.levels);
            Assert.Equal(Enemies.SpawnType.Default, registered.spawnType);
            Assert.Equal("RickSanchesSpin", registered.infoNode.displayVideo.name);
            Assert.Equal("RickSanchesTK", registered.infoKeyword.name);
            Assert.True(registered.enemy.canBeDestroyed);
            Assert.Contains(registered.enemy.enemyPrefab, NetworkPrefabs.registeredPrefabs);
            Assert.Contains("SpawnWeight = 20", File.ReadAllText(ConfigFilePath));
        }

        [Fact]
        public void HuntStalksTheClosestPlayerAndHandsHimToTheirClient()
        {
            // The first round has one player six units ahead of him. The second puts the local
            // player twenty units behind and client 1's player six ahead, so the nearer player is
            // chosen even though he is not index 0.
            var (rick, players) = Start((0f, 6f, 0f));
            Host.Run(0.1f);
            Assert.Equal("StickingInFrontOfPlayer", State(rick));
            Assert.Same(players[0], rick.targetPlayer);
            // Hindering is already set after the first 0.1 s, and the multiplier is compared
            // exactly as 10.
            Assert.Equal(1, players[0].isMovementHindered);
            Assert.Equal(10f, players[0].hinderedMultiplier);
            RunUntil(() => State(rick) == "HeadSwingAttackInProgress", 8f);
            // Reaching the head swing within 8 s must leave him under 2.3 units from the target.
            Assert.True(Vector3.Distance(rick.transform.position, players[0].transform.position) < 2.3f);

            // The local player far behind him, client 1's player in front
            (rick, players) = Start((0f, -20f, 0f), (0f, 6f, 0f));
            Host.Run(0.1f);
            Assert.Same(players[1], rick.targetPlayer);
            // OwnerClientId 1 checks that the AI moved to the target's client, and the local
            // player, not targeted, stays unhindered.
            Assert.Equal(1ul, rick.OwnerClientId);
            Assert.Equal(0, players[0].isMovementHindered);
        }

        [Fact]
        public void PinAndFatalSlapKillThePlayerAndThenHim()
        {
            var (rick, players) = Start((0f, 6f, 0f));
            PlayerControllerB player = players[0];
            // The second argument of RunUntil acts as the time limit in seconds: 10 s for the pin
            // to begin.
            RunUntil(() => player.inAnimationWithEnemy == rick, 10f);
            Assert.Equal("Slapping", State(rick));
            Assert.True(player.disableMoveInput && player.disableLookInput);
            Assert.Single(HUDManager.Instance.shakes);
            Host.Run(0.5f);
            // Half a second into the pin, the camera's world height must have dropped below 0.5.
            Assert.True(player.gameplayCamera.transform.position.y < 0.5f);

            RunUntil(() => player.isPlayerDead, 2f);
            Assert.Equal(0, player.health);
            Assert.Equal(CauseOfDeath.Bludgeoning, player.causeOfDeath);
            Assert.False(player.disableMoveInput || player.disableLookInput);
            // After the slap the camera is back at a local height of 1.6, compared to 4 decimal
            // places, and a second shake has been added.
            Assert.Equal(1.6f, player.gameplayCamera.transform.localPosition.y, 4);
            Assert.Equal(2, HUDManager.Instance.shakes.Count);
            Assert.True(rick.isEnemyDead);
            // Unity's overloaded == makes a destroyed object equal null, so this checks that he
            // was destroyed, not that the variable was cleared.
            Assert.True(rick == null);
        }

        [Fact]
        public void HitsThatTakeHisLastHealthKillHimOnTheNextFrame()
        {
            var (rick, _) = Start((0f, 30f, 0f));
            Host.Run(Host.FrameTime);
            // Three damage leaves 1 HP, so he starts with 4; the next hit reaches 0, yet death
            // waits for one more frame.
            rick.HitEnemy(3);
            Assert.Equal(1, rick.enemyHP);
            rick.HitEnemy(1);
            Assert.False(rick.isEnemyDead);
            Host.Run(Host.FrameTime);
            Assert.True(rick.isEnemyDead);
            Assert.True(rick == null);
        }

        [Fact]
        public void PresentationFollowsTheState()
        {
            // Alone: searching, with his catchphrase within 20 s
            var (rick, _) = Start((0f, -30f, 0f));
            Host.Run(20f);
            Animator animator = rick.GetComponentsInChildren<Animator>(true).Single();
            Assert.Equal("SearchingForPlayer", State(rick));
            // While searching, scale is 0.75 and the animator runs at 4/3 speed with both bools
            // off.
            Assert.Equal(0.75f, rick.transform.localScale.x);
            Assert.False(animator.GetBool("Dancing") || animator.GetBool("Slapping"));
            Assert.Equal(4f / 3f, animator.speed);
            Assert.True(rick.creatureSFX.isPlaying);

            // Stalking client 1's player, whose client runs his AI: no catchphrase, his voice on
            (rick, _) = Start((0f, -30f, 0f), (0f, 6f, 0f));
            Host.Run(25f);
            animator = rick.GetComponentsInChildren<Animator>(true).Single();
            Assert.Equal("StickingInFrontOfPlayer", State(rick));
            Assert.True(animator.GetBool("Dancing") && !animator.GetBool("Slapping"));
            Assert.Equal(1f, animator.speed);
            Assert.False(rick.creatureSFX.isPlaying);
            Assert.True(rick.creatureVoice.isPlaying);

            (rick, _) = Start((0f, 1f, 0f));
            Host.Run(0.5f);
            animator = rick.GetComponentsInChildren<Animator>(true).Single();
            Assert.Equal("Slapping", State(rick));
            Assert.True(animator.GetBool("Dancing") && animator.GetBool("Slapping"));
            // During the slap both bools are on and the speed is 1.13.
            Assert.Equal(1.13f, animator.speed);
        }

        [Fact]
        public void StunHoldsHimStill()
        {
            var (rick, _) = Start((0f, 10f, 0f));
            Host.Run(0.5f);
            // The position is sampled one frame after the stun starts, so movement in that frame
            // is not counted; only z is compared afterwards.
            rick.stunNormalizedTimer = 1f;
            Host.Run(Host.FrameTime);
            Vector3 held = rick.transform.position;
            Host.Run(0.5f);
            Assert.Equal(0f, rick.agent.speed);
            Assert.Equal(held.z, rick.transform.position.z);
        }

        [Fact]
        public void DestroyUndoesHinderAndPin()
        {
            var (rick, players) = Start((0f, 1f, 0f));
            PlayerControllerB player = players[0];
            Host.Run(0.5f);
            Assert.Same(rick, player.inAnimationWithEnemy);
            // No Host.Run follows Destroy, so the test expects the release to happen as part of
            // destroying him.
            Object.Destroy(rick.gameObject);
            Assert.Null(player.inAnimationWithEnemy);
            Assert.False(player.disableMoveInput || player.disableLookInput || player.inSpecialInteractAnimation);
            Assert.Equal(0, player.isMovementHindered);
            Assert.Equal(1f, player.hinderedMultiplier);
            Assert.Equal(1.6f, player.gameplayCamera.transform.localPosition.y);
            // The restored values are a multiplier of 1, camera height 1.6 and mesh z of 0.
            Assert.Equal(0f, player.meshContainer.localPosition.z);
        }
    }
}
