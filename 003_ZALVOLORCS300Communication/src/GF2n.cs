using System;

namespace ZALVOLOR.CS300Communication
{
    /// <summary>
    /// The Galois field GF(2^8) built from a primitive polynomial. Addition is XOR; multiplication
    /// and inversion go through exponent and logarithm tables.
    /// </summary>
    public sealed class GF2n
    {
        /// <summary>
        /// The Data Matrix field: x^8 + x^5 + x^3 + x^2 + 1 (0x12D).
        /// </summary>
        public static readonly GF2n DATA_MATRIX_FIELD = new GF2n(0x12D, 256);

        private readonly int size;
        private readonly int[] expTable;
        private readonly int[] logTable;

        private GF2n(int primitive, int size)
        {
            this.size = size;
            expTable = new int[size];
            logTable = new int[size];
            int x = 1;
            for (int i = 0; i < size; i++)
            {
                expTable[i] = x;
                x <<= 1;
                if (x >= size)
                    x ^= primitive;
            }
            for (int i = 0; i < size - 1; i++)
                logTable[expTable[i]] = i;
        }

        internal int Multiply(int a, int b)
        {
            if (a == 0 || b == 0)
                return 0;
            return expTable[(logTable[a] + logTable[b]) % (size - 1)];
        }

        internal int Inverse(int a)
        {
            if (a == 0)
                throw new ArithmeticException("0 has no inverse");
            return expTable[size - 1 - logTable[a]];
        }
    }
}
