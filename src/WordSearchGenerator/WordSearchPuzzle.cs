/*
 * Replaces each blank cell of a word-search grid, held as one string of Width*Height characters,
 * with a random letter from a generator seeded by Seed.
 */
using System;

namespace WordSearchGenerator
{
    internal class WordSearchPuzzle
    {
        public string Title;
        public UInt32 Seed;
        public int Width;
        public int Height;
        public UInt32 Directions;
        public String[] Words;
        public String stringRep;

        private Random _rnd;
        private Random Rnd
        {
            get
            {
                // Created once from Seed, so the same Seed and call order give the same letters;
                // changing Seed afterwards has no effect.
                if (_rnd == null) _rnd = new Random((int) Seed);
                return _rnd;
            }
        }

        public void FillBlanks()
        {
            if (!(stringRep.Length == Width*Height))
                throw new InvalidOperationException("inconsistent puzzle?");
            
            char[] a = stringRep.ToCharArray();

            for(int i = 0; i < Height*Width; i++)
            {
                // Next(65, 91) excludes 91, so each space becomes an uppercase letter A to Z.
                if (a[i] == ' ')
                    a[i] = (char)Rnd.Next(65, 91);
            }

            stringRep = new String(a);
        }
    }
}
