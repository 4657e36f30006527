/*
 * Runs timed rounds of an n-back game. GetNextSymbol adds symbols to a short history, and
 * SelectIsSame scores the player's same-or-different answer against the symbol N steps back. When
 * the timer brings TimeLeft to zero, the round is judged, appended to a per-user list in
 * Akavache's LocalMachine cache, and RoundFinished is raised. The async StartRound reads that list
 * to move up a level after a completed round. StartRound must run before the symbol and answer
 * methods, which use CurrentLevel and CurrentRoundResult.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Akavache;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace ValbeVel
{
	/// <summary>
	/// The defaults give a 30-tick, 1-back round with 2 symbols; entries in Levels override only
	/// what differs.
	/// </summary>
	public class NBackGameLevel
	{
		// Zero-indexed level number.
		public int LevelIndex { get; set; } = 1;
		public int GameTime { get; set; } = 30;
		public int N { get; set; } = 1;
		public int NumSymbols { get; set; } = 2;
		public int MinNumCorrect { get; set; } = 15;
        public float MinProcentage { get; set; } = 0.8f;
	}

	public class NBackGameRoundResultModel
	{
		[JsonProperty("num_correct")]
		public int NumCorrect { get; set; }

		[JsonProperty("num_presented")]
		public int NumPresented { get; set; }

		[JsonProperty("min_num_correct")]
		public int MinNumCorrect { get; set; }

		[JsonProperty("level")]
		public int LevelIndex { get; set; }

		[JsonProperty("completed")]
		public bool LevelCompleted { get; set; } 

		[JsonProperty("datetime")]
		public DateTimeOffset Datetime { get; set; }

		[JsonProperty("round_number")]
		public int RoundNumber { get; set; }
	}

	public class NBackGame
	{
		public delegate void GameTimerTickEventHandler(int timeLeft);
		public delegate void RoundFinishedEventHandler(NBackGameRoundResultModel result);

		public event GameTimerTickEventHandler GameTimerTick;
		public event RoundFinishedEventHandler RoundFinished;

		/// <summary>
		/// Formatted with the user's Id, so each user has a separate result list.
		/// </summary>
		private const string RESULTS_CACHE_KEY = "NBACK_RESULTS_{0}";

		/// <summary>
		/// Array position equals LevelIndex, and both GetGameLevel and the level advance in
		/// StartRound rely on that; there are 21 levels, indexes 0 to 20.
		/// </summary>
		public static NBackGameLevel[] Levels = {
			// N = 1, num symbols = 2
			new NBackGameLevel() { LevelIndex = 0, MinNumCorrect = 10 },
			new NBackGameLevel() { LevelIndex = 1, MinNumCorrect = 15 },
			new NBackGameLevel() { LevelIndex = 2, MinNumCorrect = 20 },

			// N = 1, num symbols = more
			new NBackGameLevel() { LevelIndex = 3, NumSymbols = 3, MinNumCorrect = 15 },
			new NBackGameLevel() { LevelIndex = 4, NumSymbols = 3, MinNumCorrect = 20 },
			new NBackGameLevel() { LevelIndex = 5, NumSymbols = 4, MinNumCorrect = 20 },
			new NBackGameLevel() { LevelIndex = 6, NumSymbols = 5, MinNumCorrect = 20 },
			new NBackGameLevel() { LevelIndex = 7, NumSymbols = 6, MinNumCorrect = 20 },

			new NBackGameLevel() { LevelIndex = 8, NumSymbols = 6, MinNumCorrect = 25 },

			// N = 2
			new NBackGameLevel() { LevelIndex = 9, N = 2, NumSymbols = 3, MinNumCorrect = 10 },
			new NBackGameLevel() { LevelIndex = 10, N = 2, NumSymbols = 4, MinNumCorrect = 12 },
			new NBackGameLevel() { LevelIndex = 11, N = 2, NumSymbols = 5, MinNumCorrect = 15 },
			new NBackGameLevel() { LevelIndex = 12, N = 2, NumSymbols = 6, MinNumCorrect = 15 },
			new NBackGameLevel() { LevelIndex = 13, N = 2, NumSymbols = 6, MinNumCorrect = 20 },

			// N = 3
			new NBackGameLevel() { LevelIndex = 14, N = 3, NumSymbols = 2, MinNumCorrect = 10 },
			new NBackGameLevel() { LevelIndex = 15, N = 3, NumSymbols = 3, MinNumCorrect = 10 },
			new NBackGameLevel() { LevelIndex = 16, N = 3, NumSymbols = 4, MinNumCorrect = 10 },
			new NBackGameLevel() { LevelIndex = 17, N = 3, NumSymbols = 5, MinNumCorrect = 10 },
			new NBackGameLevel() { LevelIndex = 18, N = 3, NumSymbols = 6, MinNumCorrect = 10 },

			// N = 4
			new NBackGameLevel() { LevelIndex = 19, N = 4, NumSymbols = 2, MinNumCorrect = 10 },

			// N = 5
			new NBackGameLevel() { LevelIndex = 20, N = 5, NumSymbols = 2, MinNumCorrect = 10 },
		};

		public int TimeLeft { get; private set; }
		public NBackGameRoundResultModel CurrentRoundResult { get; private set; }
		public NBackGameLevel CurrentLevel { get; private set; }
		public UserModel User { get; private set; }

		private Timer timer;

		/// <summary>
		/// Holds up to N + 1 recent symbols, oldest first, so the head is the symbol N steps before
		/// the newest.
		/// </summary>
		private readonly Queue<int> symbolHistory;
		/// <summary>
		/// -1 marks that no symbol has been drawn yet in this round.
		/// </summary>
		private int lastSymbol = -1;

		public NBackGame(UserModel user)
		{
			User = user;
			symbolHistory = new Queue<int>(2);
			timer = new Timer(OnGameTimer, 1000);
		}

		public NBackGameLevel GetGameLevel(int levelIndex)
		{
			return Levels[levelIndex];
		}

		// Get next level and start round
		public async Task StartRound(NBackGameRoundResultModel previousResult)
		{
			var nextLevelIndex = 0;
			var roundNumber = 1;
			if (previousResult == null)
			{
				// With no previous result passed in, the last stored result decides the level, but
				// the round number restarts at 1.
				var results = await LoadResults();
				if (results != null && results.Count > 0)
				{
					previousResult = results[results.Count - 1];
				}
			}
			else
			{
				roundNumber = previousResult.RoundNumber + 1;
			}

			if (previousResult != null)
			{
				// E.g. a completed level 4 leads to level 5, while a completed level 20 repeats
				// level 20, as does any failed round.
				if (previousResult.LevelCompleted && previousResult.LevelIndex < Levels.Length - 1)
				{
					nextLevelIndex = previousResult.LevelIndex + 1;
				}
				else
				{
					nextLevelIndex = previousResult.LevelIndex;
				}
			}

			StartRound(GetGameLevel(nextLevelIndex), roundNumber);
		}

		public void StartRound(int levelIndex, int roundNumber)
		{
			StartRound(GetGameLevel(levelIndex), roundNumber);
		}

		public void StartRound(NBackGameLevel level, int roundNumber)
		{
			TimeLeft = level.GameTime;
			CurrentLevel = level;
			CurrentRoundResult = new NBackGameRoundResultModel {
				LevelIndex = level.LevelIndex,
				MinNumCorrect = level.MinNumCorrect,
				Datetime = DateTime.UtcNow,
				RoundNumber = roundNumber
			};
			// A round starts with no symbols, so its first answers are not scored against the
			// previous round's.
			symbolHistory.Clear();
			lastSymbol = -1;
			timer.Start();
		}

		public void Pause()
		{
			timer.Stop();
		}

		/// <summary>
		/// Each tick lowers TimeLeft by one, so a round ends after GameTime ticks (30 by default).
		/// </summary>
		private async void OnGameTimer(object sender, EventArgs e)
		{
			TimeLeft -= 1;
			if (GameTimerTick != null) {
				GameTimerTick.Invoke (TimeLeft);
			}
			if (TimeLeft == 0)
			{
				await OnRoundFinished();
			}
		}

		private async Task OnRoundFinished()
		{
			timer.Stop();
			// Needs enough correct answers and a hit ratio strictly above 0.8. With MinNumCorrect
			// 15, 16 correct of 19 presented (about 0.84) completes the level, but 16 of 20
			// (exactly 0.8) does not.
			if (CurrentRoundResult.NumCorrect >= CurrentRoundResult.MinNumCorrect
			    && (double)CurrentRoundResult.NumCorrect / (double)CurrentRoundResult.NumPresented > 0.8)
			{
				CurrentRoundResult.LevelCompleted = true;
			}
			// Stored before RoundFinished fires, so a handler that starts the next round by
			// loading results already sees this one.
			await StoreResult (CurrentRoundResult);
			RoundFinished?.Invoke (CurrentRoundResult);
		}

		public Boolean SelectIsSame(Boolean isCurrentSame)
		{
			Boolean isCorrect = false;
			// Until the history holds N + 1 symbols there is nothing N back to compare with, so
			// the answer counts as wrong and the history is left unchanged.
			if (symbolHistory.Count == CurrentLevel.N + 1)
			{
				var symbolsInArray = symbolHistory.ToArray();
				if (isCurrentSame)
				{
					// Index N is the newest symbol and index 0 the one N steps earlier; with N =
					// 2, a history of [3, 1, 3] makes "same" correct.
					isCorrect = symbolsInArray[CurrentLevel.N] == symbolsInArray[0];
					//last swiped right and last is same
				}
				else
				{
					isCorrect = symbolsInArray[CurrentLevel.N] != symbolsInArray[0];
					//last swiped left and last not same
				}
				// Get rid of the first symbol
				symbolHistory.Dequeue();
			}

			if (isCorrect)
			{
				CurrentRoundResult.NumCorrect++;
			}

			return isCorrect;
		}

		public int GetNextSymbol()
		{
			// Get rid of the first symbol
			if (symbolHistory.Count == CurrentLevel.N + 1)
			{
				symbolHistory.Dequeue();
			}

			// Calculate a new symbol
			var newSymbolIndex = -1;
			// After the first symbol, one call in three (when Next(0, 3) returns 0) repeats the
			// previous symbol. Otherwise the loop redraws until the symbol differs, which can only
			// end if NumSymbols is at least 2. The repeat is of the immediately previous symbol,
			// not the one N back.
			if (lastSymbol != -1)
			{
				newSymbolIndex = lastSymbol;

				var rand = new Random().Next(0, 3);
				if (rand != 0)
				{
					while (newSymbolIndex == lastSymbol)
					{
						newSymbolIndex = new Random().Next(0, CurrentLevel.NumSymbols);
					}
				}
			}
			else
			{
				newSymbolIndex = new Random().Next(0, CurrentLevel.NumSymbols);
			}
			symbolHistory.Enqueue(newSymbolIndex);
			lastSymbol = newSymbolIndex;

			// Counts every symbol shown; this count is the denominator of the hit ratio in
			// OnRoundFinished.
			CurrentRoundResult.NumPresented++;

			return newSymbolIndex;
		}

		private String GetResultsCacheKey()
		{
			return String.Format(RESULTS_CACHE_KEY, User.Id);
		}

		public async Task<List<NBackGameRoundResultModel>> LoadResults()
		{
			try
			{
				var blobCache = BlobCache.LocalMachine;
				var key = GetResultsCacheKey();
				// Reads the user's whole result list; a missing key raises KeyNotFoundException
				// and yields an empty list instead.
				var list = await blobCache.GetObject<List<NBackGameRoundResultModel>>(key);
				return list;
			}
			catch (KeyNotFoundException)
			{
				return new List<NBackGameRoundResultModel>(10);
			}
		}

		private async Task StoreResult (NBackGameRoundResultModel result)
		{
			// Appends by rewriting the whole list under the user's key.
			var list = await LoadResults();
			list.Add(result);

			var blobCache = BlobCache.LocalMachine;
			var key = GetResultsCacheKey();
			await blobCache.InsertObject(key, list);
		}
	}
}
