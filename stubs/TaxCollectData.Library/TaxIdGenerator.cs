// Stands in for the tax organisation's client library TaxCollectData.Library: its tax ID generator.
// Linked into stubs/TaxServer too, which checks the tax IDs it receives with it.
using System;
using System.Text;

namespace TaxCollectData.Library.Business
{
    public class TaxIdGenerator
    {
        private static readonly int[,] Multiplication =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 2, 3, 4, 0, 6, 7, 8, 9, 5 }, { 2, 3, 4, 0, 1, 7, 8, 9, 5, 6 },
            { 3, 4, 0, 1, 2, 8, 9, 5, 6, 7 }, { 4, 0, 1, 2, 3, 9, 5, 6, 7, 8 }, { 5, 9, 8, 7, 6, 0, 4, 3, 2, 1 },
            { 6, 5, 9, 8, 7, 1, 0, 4, 3, 2 }, { 7, 6, 5, 9, 8, 2, 1, 0, 4, 3 }, { 8, 7, 6, 5, 9, 3, 2, 1, 0, 4 },
            { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 }
        };

        private static readonly int[,] Permutation =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 }, { 5, 8, 0, 3, 7, 9, 6, 1, 4, 2 },
            { 8, 9, 1, 6, 0, 4, 3, 5, 2, 7 }, { 9, 4, 5, 3, 1, 2, 7, 8, 6, 0 }, { 4, 2, 8, 6, 5, 7, 3, 9, 0, 1 },
            { 2, 7, 9, 3, 8, 0, 6, 4, 1, 5 }, { 7, 0, 4, 6, 9, 1, 3, 2, 5, 8 }
        };

        private static readonly int[] Inverse = { 0, 4, 3, 2, 1, 5, 6, 7, 8, 9 };

        /// <summary>
        /// The 22-character tax ID: memory ID, day since 1970-01-01 (5 hex digits), serial (10 hex digits)
        /// and the Verhoeff check digit of their decimal form.
        /// </summary>
        public string GenerateTaxId(string memoryId, long serial, DateTime date)
        {
            long day = (long)(date.Date - new DateTime(1970, 1, 1)).TotalDays;
            var digits = new StringBuilder();
            foreach (char c in memoryId)
                digits.Append(char.IsDigit(c) ? c.ToString() : ((int)c).ToString());
            digits.Append(day.ToString().PadLeft(6, '0')).Append(serial.ToString().PadLeft(12, '0'));
            return (memoryId + day.ToString("X5") + serial.ToString("X10") + Verhoeff(digits.ToString())).ToUpperInvariant();
        }

        private static int Verhoeff(string number)
        {
            int check = 0;
            for (int i = 0; i < number.Length; i++)
                check = Multiplication[check, Permutation[(i + 1) % 8, number[number.Length - 1 - i] - '0']];
            return Inverse[check];
        }
    }
}
