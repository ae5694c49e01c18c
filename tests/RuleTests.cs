/*
 * The rules and error paths that the jobs rest on, grouped by the part that holds them.
 */
using System.IO;
using LethalLib.Modules;
using RickSanchez.Example;
using UnityEngine;
using Xunit;
using static RickSanchez.Tests.Round;

namespace RickSanchez.Tests
{
    /// <summary>
    /// Every test runs one after another, since the engine loop and LethalLib's registration list
    /// are static and carry over between tests.
    /// </summary>
    public class RuleTests
    {
        #region Plug-in load

        [Theory]
        [InlineData(null, "[Error  :RickSanchez] Failed to load custom assets", false)]
        [InlineData("RickSanchez.RickSanchezAI", "[Error  :RickSanchez] The RickSanchez prefab lost its RickSanchezAI script", false)]
        [InlineData("Terminal", "[Warning:RickSanchez] Bestiary entry assets not found", true)]
        public void AwakeStopsOnlyWhenTheEnemyIsIncomplete(string removedLines, string logged, bool registers)
        {
            // The first case deletes the bundle, the second drops the lines naming the AI script,
            // and the third drops the bestiary lines; only the third leaves the enemy complete
            // enough to register.
            WithBundleEdited(removedLines, () =>
            {
                // The count is taken first because registeredEnemies keeps growing with every load
                // in the run.
                int before = Enemies.registeredEnemies.Count;
                Assert.Contains(logged, Load());
                Assert.Equal(before + (registers ? 1 : 0), Enemies.registeredEnemies.Count);
            });
        }

        /// <summary>
        /// The first load must leave a config file at ConfigFilePath for the edit to read, and the
        /// second load picks up the edited weight.
        /// </summary>
        [Fact]
        public void AnEditedSpawnWeightIsRead()
        {
            Load();
            File.WriteAllText(ConfigFilePath, File.ReadAllText(ConfigFilePath).Replace("SpawnWeight = 20", "SpawnWeight = 7"));
            Load();
            // The file is deleted before asserting so that a failing check doesn't leave weight 7
            // behind for later loads.
            File.Delete(ConfigFilePath);
            // The entry just added is the last in the list.
            Assert.Equal(7, Enemies.registeredEnemies[Enemies.registeredEnemies.Count - 1].rarity);
        }

        #endregion

        #region Hunt

        /// <summary>
        /// Player 0 stands 8 away, so 4.5 is 3.5 closer and switches the target, while 5.5 is only
        /// 2.5 closer and keeps it.
        /// </summary>
        [Theory]
        [InlineData(4.5f, true)]
        [InlineData(5.5f, false)]
        public void HeRetargetsOnlyToAPlayerCloserByMoreThanThree(float otherDistance, bool switches)
        {
            var (rick, players) = Start((0f, 8f, 0f), (0f, -50f, 0f));
            Host.Run(Host.FrameTime);
            Assert.Same(players[0], rick.targetPlayer);
            // Held in place so that the distances stay as set
            rick.agent.speed = 0f;
            players[1].transform.position = new Vector3(0f, 0f, -otherDistance);
            Host.Run(0.25f);
            Assert.Same(players[switches ? 1 : 0], rick.targetPlayer);
        }

        /// <summary>
        /// At -17 the player is beyond sixteen and out of sight, and is lost; at +17 he is still
        /// seen, and at -15 he is within sixteen, so both keep the target.
        /// </summary>
        [Theory]
        [InlineData(-17f, false)]
        [InlineData(17f, true)]
        [InlineData(-15f, true)]
        public void HeLosesTheTargetOnlyBeyondSixteenAndOutOfSight(float playerZ, bool keeps)
        {
            var (rick, players) = Start((0f, 6f, 0f));
            Host.Run(Host.FrameTime);
            rick.agent.speed = 0f;
            players[0].transform.position = new Vector3(0f, 0f, playerZ);
            Host.Run(0.25f);
            Assert.Equal(keeps ? "StickingInFrontOfPlayer" : "SearchingForPlayer", State(rick));
            // Sticking to a player holds that player's isMovementHindered at 1, and losing the
            // target puts it back to 0.
            Assert.Equal(keeps ? 1 : 0, players[0].isMovementHindered);
        }

        #endregion

        #region Pin

        [Fact]
        public void APinHoldsItsFirstVictimWhoCannotHurtHim()
        {
            var (rick, players) = Start((0f, 1f, 0f), (0f, 30f, 0f));
            Host.Run(Host.FrameTime);
            Assert.Same(rick, players[0].inAnimationWithEnemy);
            // A second pin is refused while player 0 is already held.
            rick.BeginPinServerRpc(1, players[1].transform.position, 0f);
            Assert.Same(rick, players[0].inAnimationWithEnemy);
            Assert.Null(players[1].inAnimationWithEnemy);

            // A hit from the pinned victim leaves HP unchanged, while a hit from another player
            // takes one point off.
            rick.HitEnemy(1, players[0]);
            Assert.Equal(4, rick.enemyHP);
            rick.HitEnemy(1, players[1]);
            Assert.Equal(3, rick.enemyHP);

            // Still touching him, but pins are asked at most every 0.5 s
            rick.EndPinServerRpc();
            // Neither 0.3 s nor 0.6 s after the pin ends is chosen at exactly 0.5 s, so the first
            // check falls before the next pin and the second after it.
            Host.Run(0.3f);
            Assert.Null(players[0].inAnimationWithEnemy);
            Host.Run(0.3f);
            Assert.Same(rick, players[0].inAnimationWithEnemy);
        }

        [Fact]
        public void ASlapThatDoesNotKillReleasesThePlayer()
        {
            var (rick, players) = Start((0f, 1f, 0f));
            // Starting at 150 and ending at 50 shows the slap deals 100, so the player survives.
            players[0].health = 150;
            RunUntil(() => players[0].health < 150, 3f);
            Assert.Equal(50, players[0].health);
            Assert.False(players[0].isPlayerDead);
            Assert.Null(players[0].inAnimationWithEnemy);
            Assert.False(players[0].disableMoveInput || players[0].disableLookInput);
            // The camera is back at its standing height once the pin ends.
            Assert.Equal(1.6f, players[0].gameplayCamera.transform.localPosition.y);
            Assert.Equal("SearchingForPlayer", State(rick));
            Assert.False(rick.isEnemyDead);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheOwnerEndsThePinWhenTheVictimDiesOrHeIsStunned(bool victimDies)
        {
            var (rick, players) = Start((0f, 1f, 0f), (0f, 30f, 0f));
            Host.Run(Host.FrameTime);
            Assert.Same(rick, players[0].inAnimationWithEnemy);
            if (victimDies)
            {
                players[0].DamagePlayer(100, false, false, CauseOfDeath.Bludgeoning);
            }
            else
            {
                // Setting the timer directly stuns him without a hit that would change his HP.
                rick.stunNormalizedTimer = 1f;
            }
            Host.Run(0.25f);
            Assert.Equal("SearchingForPlayer", State(rick));
            Assert.Null(players[0].inAnimationWithEnemy);
            Assert.False(players[0].disableMoveInput);
        }

        #endregion
    }
}
