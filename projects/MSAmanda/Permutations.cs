/*
 * Builds every K-element ascending index set drawn from 0 to N-1 in lexicographic order. The first
 * constructor starts from {0..K-1} and calls Successor repeatedly until it returns null. The
 * second constructor takes a prebuilt list plus an "n_k" key string. Equality compares only N and
 * K.
 */
using System;
using System.Collections.Generic;

namespace MSAmanda
{
    public class Permutations : IEquatable<Permutations>
    {
        public int N { get; set; }
        public int K { get; set; }

        public List<int[]> Elements { get; set; }

        public Permutations(int n, int k)
        {
            this.N = n;
            this.K = k;
            this.Elements = new List<int[]>();
            int[] tmp = new int[k];
            for (int i = 0; i < k; i++)
            {
                tmp[i] = i;
            }
            this.Elements.Add(tmp);
            CalculatePermutations();
        }

        public Permutations(string key, List<int[]> elems)
        {
            string[] tmp = key.Split('_');
            this.N = int.Parse(tmp[0]);
            this.K = int.Parse(tmp[1]);
            this.Elements = elems;
        }

        //Calculates the next combination of the 
        //modification positions
        public int[] Successor(int[] previous)
        {
            // Null marks the end: once the first slot reaches N-K, the set is the last one, e.g.
            // {2,3} for N=4, K=2.
            if (previous.Length == 0 || previous[0] == N - K)
            {
                return null;
            }

            int[] cur = new int[K];
            for (int i = 0; i < K; i++)
            {
                cur[i] = previous[i];
            }

            // Finds the rightmost slot still below its maximum N-K+k, increments it and resets
            // every later slot to consecutive values; for N=4, K=2, {0,3} becomes {1,2}.
            int k = K - 1;
            while (k > 0 && cur[k] == N - K + k)
            {
                k--;
            }
            cur[k]++;
            for (int j = k; j < K - 1; j++)
            {
                cur[j + 1] = cur[j] + 1;
            }

            return cur;
        }

        public void CalculatePermutations()
        {
            int[] e = Elements[0];
            int[] next = Successor(e);
            while (next != null)
            {
                Elements.Add(next);
                e = next;
                next = Successor(e);
            }
        }


        #region IEquatable<Permutations> Members

        public bool Equals(Permutations other)
        {
            return (this.N == other.N && this.K == other.K);
        }

        #endregion
    }
}
