/*
 * Polynomial arithmetic over GF2n, where each operation builds a new coefficient array and passes
 * it through the constructor. The constructor trims leading zeros, so a result whose top terms
 * cancel shrinks to its true degree, and zero is held as { 0 }. Sums are XOR; coefficient products
 * and the divisor's inverse lead come from the field's tables.
 */
using System;

namespace ZALVOLOR.CS300Communication
{
    /// <summary>
    /// A polynomial over a GF2n field. The coefficients are held highest degree first, with leading
    /// zeros dropped, so { 0, 1, 0, 1 } is x^2 + 1 and is held as { 1, 0, 1 }.
    /// </summary>
    public sealed class GF2nPolynomial
    {
        /// <summary>
        /// Multiply and Divide take every coefficient product from this polynomial's field.
        /// </summary>
        private readonly GF2n field;
        private readonly int[] coefficients;

        public GF2nPolynomial(GF2n field, int[] coefficients)
        {
            this.field = field;
            int first = 0;
            // Stops one short of the end, so an all-zero array keeps a single 0.
            while (first < coefficients.Length - 1 && coefficients[first] == 0)
                first++;
            this.coefficients = new int[coefficients.Length - first];
            Array.Copy(coefficients, first, this.coefficients, 0, this.coefficients.Length);
        }

        public int[] GetCoefficients()
        {
            return coefficients;
        }

        /// <summary>
        /// In a field of characteristic 2, adding and subtracting are the same XOR.
        /// </summary>
        public GF2nPolynomial AddOrSubtract(GF2nPolynomial other)
        {
            int[] longer = coefficients.Length >= other.coefficients.Length ? coefficients : other.coefficients;
            int[] shorter = longer == coefficients ? other.coefficients : coefficients;
            int[] sum = (int[])longer.Clone();
            // Index 0 is the highest degree, so the shorter array is shifted right to line up
            // constant terms: { 1, 0, 1 } plus { 1, 1 } gives { 1, 1, 0 }, x^2 + x.
            int offset = longer.Length - shorter.Length;
            for (int i = 0; i < shorter.Length; i++)
                sum[offset + i] ^= shorter[i];
            return new GF2nPolynomial(field, sum);
        }

        public GF2nPolynomial Multiply(GF2nPolynomial other)
        {
            int[] product = new int[coefficients.Length + other.coefficients.Length - 1];
            for (int i = 0; i < coefficients.Length; i++)
                for (int j = 0; j < other.coefficients.Length; j++)
                    product[i + j] ^= field.Multiply(coefficients[i], other.coefficients[j]);
            return new GF2nPolynomial(field, product);
        }

        /// <summary>
        /// Long division; returns { quotient, remainder }.
        /// </summary>
        public GF2nPolynomial[] Divide(GF2nPolynomial divisor)
        {
            int[] d = divisor.coefficients;
            // After trimming, a zero lead is left only by the zero polynomial.
            if (d[0] == 0)
                throw new DivideByZeroException();
            int[] remainder = (int[])coefficients.Clone();
            int[] quotient = new int[Math.Max(1, remainder.Length - d.Length + 1)];
            int inverseLead = field.Inverse(d[0]);
            // Dividing { 1, 0, 1 } by { 1, 1 }: i = 0 gives factor 1 and remainder { 0, 1, 1 }, i
            // = 1 gives factor 1 and { 0, 0, 0 }, so the result is x + 1 with remainder 0.
            for (int i = 0; i + d.Length <= remainder.Length; i++)
            {
                if (remainder[i] == 0)
                    continue;
                int factor = field.Multiply(remainder[i], inverseLead);
                quotient[i] = factor;
                for (int j = 0; j < d.Length; j++)
                    remainder[i + j] ^= field.Multiply(factor, d[j]);
            }
            return new GF2nPolynomial[] { new GF2nPolynomial(field, quotient), new GF2nPolynomial(field, remainder) };
        }
    }
}
