/*
 * Tests the n-back game's scoring, its saved results per user and its round numbering, and checks
 * that the ISO date helper gives the same text under other cultures.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xunit;

namespace ValbeVel.Tests
{
    public class LibraryTests
    {
        [Fact]
        public async Task NBackRoundsAreScoredSavedAndNumbered()
        {
            var game = new NBackGame(new UserModel { Id = "nback-player" });
            var finished = new TaskCompletionSource<NBackGameRoundResultModel>();
            game.RoundFinished += result => finished.TrySetResult(result);

            game.StartRound(new NBackGameLevel { LevelIndex = 0, GameTime = 1, MinNumCorrect = 5 }, 1);
            // Six symbols are drawn in all; each of the five answers says whether a symbol equals
            // the one before it, so every answer is right and the level's minimum of five correct
            // is met.
            int previous = game.GetNextSymbol();
            for (int i = 0; i < 5; i++)
            {
                int symbol = game.GetNextSymbol();
                Assert.True(game.SelectIsSame(symbol == previous));
                previous = symbol;
            }
            var round = await finished.Task;

            Assert.Equal(5, round.NumCorrect);
            Assert.Equal(6, round.NumPresented);
            Assert.True(round.LevelCompleted);
            // The round just finished is read back from the saved results, while another user id
            // has none.
            Assert.Equal(round.Datetime, (await game.LoadResults())[0].Datetime);
            Assert.Empty(await new NBackGame(new UserModel { Id = "other-player" }).LoadResults());

            // Starting from the previous round's result gives round number 2 at level index 1.
            await game.StartRound(round);
            game.Pause();
            Assert.Equal(2, game.CurrentRoundResult.RoundNumber);
            Assert.Equal(1, game.CurrentLevel.LevelIndex);
        }

        [Fact]
        public void IsoDatesDoNotFollowThePhonesCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Both cultures must give the same text; the current culture is put back in
                // finally so later tests run under the original one.
                foreach (var name in new[] { "th-TH", "fi-FI" })
                {
                    CultureInfo.CurrentCulture = new CultureInfo(name);
                    Assert.Equal("2024-05-06T07:08:09Z", Utils.IsoDateTimeString(new DateTime(2024, 5, 6, 7, 8, 9)));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
