/*
 * Checks WordSearchEngine.GenerateOne on a 12 by 10 grid: words are uppercased, laid only along
 * allowed directions, rebuilt exactly from the seed, and dropped quietly when they cannot fit.
 * ReadsAlong searches the finished grid independently, trying every cell as a start in each
 * allowed direction, so placement is verified without the engine's own step tables. The last test
 * covers FillBlanks on a generated puzzle.
 */
using System;
using Xunit;

namespace WordSearchGenerator.Tests
{
    public class WordSearchEngineTests
    {
        // Bit, row step and column step of each direction: N reads upward, E rightward.
        static readonly int[,] Directions =
        {
            { 1, -1, -1 }, { 2, -1, 0 }, { 4, -1, 1 }, { 8, 0, -1 },
            { 16, 0, 1 }, { 32, 1, -1 }, { 64, 1, 0 }, { 128, 1, 1 }
        };

        /// <summary>
        /// Every request uses a 12 by 10 grid, 120 cells in stringRep, and the title "Animals".
        /// </summary>
        static WordSearchEngine.NewPuzzleRequest Request(uint seed, uint directions, params string[] words)
        {
            return new WordSearchEngine.NewPuzzleRequest
            {
                Seed = seed, Width = 12, Height = 10, Words = words, Directions = directions, Title = "Animals"
            };
        }

        static bool ReadsAlong(WordSearchPuzzle p, string word, uint allowed)
        {
            for (int k = 0; k < 8; k++)
            {
                if ((allowed & Directions[k, 0]) == 0) continue;
                // Every index is tried as a start; a word that would run off the grid stops at the
                // bounds check instead of wrapping to the next row.
                for (int start = 0; start < p.stringRep.Length; start++)
                {
                    int i = 0;
                    for (; i < word.Length; i++)
                    {
                        // Row and column come from the start index in row-major order: with width
                        // 12, index 30 is row 2, column 6.
                        int row = start / p.Width + i * Directions[k, 1];
                        int col = start % p.Width + i * Directions[k, 2];
                        if (row < 0 || row >= p.Height || col < 0 || col >= p.Width
                            || p.stringRep[row * p.Width + col] != word[i])
                            break;
                    }
                    // i reaches the word length only when every letter matched inside the grid.
                    if (i == word.Length) return true;
                }
            }
            return false;
        }

        [Fact]
        public void NewPuzzle_PlacesEveryWordAlongAnAllowedDirection_AndTheSeedRebuildsIt()
        {
            var request = Request(1234, 255, "cat", "Dog", "bird", "fish", "horse", "mouse");
            WordSearchPuzzle p = new WordSearchEngine().GenerateOne(request);

            Assert.Equal(120, p.stringRep.Length);
            // Words come back uppercased and in request order; all six fit, so none is dropped.
            Assert.Equal(new[] { "CAT", "DOG", "BIRD", "FISH", "HORSE", "MOUSE" }, p.Words);
            Assert.All(p.Words, w => Assert.True(ReadsAlong(p, w, 255), w));
            Assert.Equal(new object[] { "Animals", 1234u, 12, 10, 255u },
                         new object[] { p.Title, p.Seed, p.Width, p.Height, p.Directions });
            // A new engine with the same seed must give the same grid, since every placement
            // choice comes from that seed.
            Assert.Equal(p.stringRep, new WordSearchEngine().GenerateOne(request).stringRep);
        }

        [Fact]
        public void NoSeed_PicksANonZeroSeedThatRebuildsTheSameGrid()
        {
            var engine = new WordSearchEngine();
            WordSearchPuzzle p = engine.GenerateOne(Request(0, 255, "LION", "TIGER", "BEAR"));

            // Seed 0 means none was given, so the engine draws its own and reports it; reusing
            // that seed rebuilds the grid.
            Assert.NotEqual(0u, p.Seed);
            Assert.Equal(p.stringRep, engine.GenerateOne(Request(p.Seed, 255, "LION", "TIGER", "BEAR")).stringRep);
        }

        [Fact]
        public void Directions_EachSingleBitLaysWordsOnlyThatWay()
        {
            for (int k = 0; k < 8; k++)
            {
                uint bit = (uint)Directions[k, 0];
                WordSearchPuzzle p = new WordSearchEngine().GenerateOne(Request(77, bit, "ZEBRA", "QUAIL", "VIXEN"));

                // Five-letter words fit a 12 by 10 grid in every direction, so all three are
                // placed even with one direction allowed.
                Assert.Equal(3, p.Words.Length);
                Assert.All(p.Words, w => Assert.True(ReadsAlong(p, w, bit), w + " " + bit));
            }
        }

        [Fact]
        public void WordsThatCannotBePlaced_AreLeftOutWithoutAnException()
        {
            var engine = new WordSearchEngine();

            // Thirteen letters exceed both the width of 12 and the height of 10, so every one of
            // the 500 tries fails on the range check and only CAT remains.
            Assert.Equal(new[] { "CAT" }, engine.GenerateOne(Request(5, 255, "ABCDEFGHIJKLM", "CAT")).Words);
            // With no direction bits there is no direction to try, so no word is placed and the
            // grid stays all spaces.
            WordSearchPuzzle none = engine.GenerateOne(Request(5, 0, "CAT", "DOG"));
            Assert.Empty(none.Words);
            Assert.Equal(new string(' ', 120), none.stringRep);
            // No words at all gives an empty word list rather than an error.
            Assert.Empty(engine.GenerateOne(Request(5, 255)).Words);
        }

        [Fact]
        public void FillBlanks_FillsOnlyEmptyCellsWithLetters()
        {
            WordSearchPuzzle p = new WordSearchEngine().GenerateOne(Request(99, 255, "OTTER", "BADGER"));
            string before = p.stringRep;

            p.FillBlanks();

            Assert.Equal(before.Length, p.stringRep.Length);
            // After filling, every cell holds an uppercase letter and the letters already placed
            // are unchanged.
            Assert.All(p.stringRep, c => Assert.InRange(c, 'A', 'Z'));
            for (int i = 0; i < before.Length; i++)
            {
                if (before[i] != ' ') Assert.Equal(before[i], p.stringRep[i]);
            }

            // A stringRep whose length does not match 12 × 10 makes FillBlanks throw.
            p.stringRep = "ABC";
            Assert.Throws<InvalidOperationException>(() => p.FillBlanks());
        }
    }
}
