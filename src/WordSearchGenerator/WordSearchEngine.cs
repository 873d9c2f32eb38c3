using System;
using System.Collections.Generic;

namespace WordSearchGenerator
{
    /// <summary>
    /// Lays the requested words into a grid. One engine serves the window for its whole life, so
    /// the seeds it picks keep coming from the same Random.
    /// </summary>
    internal class WordSearchEngine
    {
        /// <summary>
        /// What the form asks for. A Seed of 0 means none was typed.
        /// </summary>
        public class NewPuzzleRequest
        {
            public UInt32 Seed;
            public int Width;
            public int Height;
            public String[] Words;
            public UInt32 Directions;
            public string Title;
        }

        /// <summary>
        /// Row and column steps for bit i of the direction field, in the bit order of
        /// GetCheckBoxBitField: NW=1, N=2, NE=4, W=8, E=16, SW=32, S=64, SE=128. Row -1 is up.
        /// </summary>
        private static readonly int[] _RowStep = { -1, -1, -1, 0, 0, 1, 1, 1 };
        private static readonly int[] _ColumnStep = { -1, 0, 1, -1, 1, -1, 0, 1 };

        /// <summary>
        /// A word that finds no place in this many tries is left out of the puzzle.
        /// </summary>
        private const int _MaxTriesPerWord = 500;

        private Random _SeedSource = new Random();

        public WordSearchPuzzle GenerateOne(NewPuzzleRequest request)
        {
            UInt32 seed = request.Seed;
            while (seed == 0)
                seed = (UInt32)_SeedSource.Next();

            // All placement randomness comes from the seed, so the caption's seed rebuilds the grid.
            Random rnd = new Random((int)seed);

            List<int> directions = new List<int>();
            for (int d = 0; d < 8; d++)
            {
                if ((request.Directions & (1u << d)) != 0)
                    directions.Add(d);
            }

            char[] grid = new String(' ', request.Width * request.Height).ToCharArray();
            List<String> placed = new List<String>();
            foreach (String w in request.Words)
            {
                string word = w.ToUpperInvariant();
                for (int i = 0; i < _MaxTriesPerWord && directions.Count > 0; i++)
                {
                    int d = directions[rnd.Next(directions.Count)];
                    if (TryPlaceWord(grid, request.Width, request.Height, word, d, rnd))
                    {
                        placed.Add(word);
                        break;
                    }
                }
            }

            return new WordSearchPuzzle
            {
                Title = request.Title,
                Seed = seed,
                Width = request.Width,
                Height = request.Height,
                Directions = request.Directions,
                Words = placed.ToArray(),
                stringRep = new String(grid)
            };
        }

        /// <summary>
        /// Picks a random start from which the word fits in direction d, and writes it there unless
        /// it would cross a different letter. A shared cell must hold the same letter.
        /// </summary>
        private static bool TryPlaceWord(char[] grid, int width, int height, string word, int d, Random rnd)
        {
            int dr = _RowStep[d];
            int dc = _ColumnStep[d];
            int last = word.Length - 1;
            int rowMin = (dr < 0) ? last : 0;
            int rowMax = (dr > 0) ? height - 1 - last : height - 1;
            int colMin = (dc < 0) ? last : 0;
            int colMax = (dc > 0) ? width - 1 - last : width - 1;
            if (rowMin > rowMax || colMin > colMax)
                return false;

            int row = rnd.Next(rowMin, rowMax + 1);
            int col = rnd.Next(colMin, colMax + 1);
            for (int i = 0; i <= last; i++)
            {
                char c = grid[(row + i * dr) * width + col + i * dc];
                if (c != ' ' && c != word[i])
                    return false;
            }
            for (int i = 0; i <= last; i++)
                grid[(row + i * dr) * width + col + i * dc] = word[i];
            return true;
        }
    }
}
