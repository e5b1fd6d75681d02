/*
 * Holds fixed weapon data: RetailTune keeps ten static jagged tables of numbers, each with 24
 * rows, and WeaponSpec describes one weapon, with the static All array listing 24 built-in
 * entries. A WeaponSpec finds its own position in All by reference, and uses it to get an
 * animation bank name and scope support. Template maps an index to the entry named by its
 * ReferenceIndex. Supplies builds a de-duplicated list of pickup names from All on every read.
 * Nullable analysis is off for the file, so the string fields and Addon raise no nullable
 * warnings.
 */
#nullable disable
using System;
using System.Linq;

namespace RE4Company
{
    /// <summary>
    /// Static tables only, with no methods. Every table has 24 rows, the same as
    /// WeaponSpec.BuiltinCount and the initial length of All, but rows within one table can differ
    /// in width. The fields are readonly, which fixes only the outer array reference: any caller
    /// can still overwrite single cells or replace a whole row, and the change is seen by every
    /// reader.
    /// </summary>
    public static class RetailTune
    {
        /// <summary>
        /// Four columns per row, with values from 1 to 6. The last eight rows are all 1. Row 9 is
        /// {3, 1, 3, 3}, row 15 is {3, 1, 2, 3}, and column 1 is never above 3.
        /// </summary>
        public static readonly int[][] Maximum = new int[][]
        {
            new int[]{ 6, 3, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 3, 3, 6 },
            new int[]{ 6, 3, 3, 6 },
            new int[]{ 6, 3, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 3, 4 },
            new int[]{ 3, 1, 3, 3 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 3, 6 },
            new int[]{ 6, 1, 1, 6 },
            new int[]{ 3, 1, 2, 3 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
            new int[]{ 1, 1, 1, 1 },
        };

        /// <summary>
        /// Seven int columns per row. Zeros fill the columns past a row's last real value: row 8
        /// stops after four entries and row 9 after three. Row 21 is all zeros. Rows 22 and 23
        /// repeat the shape of other rows, with row 23 equal to row 14. The value 32768 appears in
        /// some final columns and is kept as written.
        /// </summary>
        public static readonly int[][] Capacity = new int[][]
        {
            new int[]{ 10, 13, 16, 19, 22, 25, 0 },
            new int[]{ 6, 8, 10, 12, 15, 18, 0 },
            new int[]{ 5, 7, 9, 12, 15, 18, 0 },
            new int[]{ 30, 50, 100, 150, 200, 250, 0 },
            new int[]{ 10, 13, 16, 20, 24, 28, 0 },
            new int[]{ 8, 10, 12, 15, 18, 22, 0 },
            new int[]{ 15, 18, 21, 25, 30, 35, 0 },
            new int[]{ 15, 18, 21, 24, 27, 30, 100 },
            new int[]{ 6, 8, 10, 12, 0, 0, 0 },
            new int[]{ 7, 10, 14, 0, 0, 0, 0 },
            new int[]{ 3, 4, 5, 6, 8, 10, 32768 },
            new int[]{ 7, 9, 11, 13, 15, 17, 0 },
            new int[]{ 12, 14, 16, 20, 24, 28, 100 },
            new int[]{ 10, 12, 14, 17, 20, 24, 0 },
            new int[]{ 20, 25, 30, 35, 40, 50, 32768 },
            new int[]{ 5, 7, 10, 0, 0, 0, 0 },
            new int[]{ 1, 1, 1, 0, 0, 0, 0 },
            new int[]{ 1, 1, 1, 0, 0, 0, 0 },
            new int[]{ 1, 1, 1, 0, 0, 0, 0 },
            new int[]{ 32768, 32768, 0, 0, 0, 0, 0 },
            new int[]{ 1, 1, 1, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 12, 12, 12, 12, 12, 12, 0 },
            new int[]{ 20, 25, 30, 35, 40, 50, 32768 },
        };

        /// <summary>
        /// Seven columns per row. Entries written with an f suffix are float literals widened to
        /// double, so they keep the float's value (1.2f becomes about 1.20000005) rather than the
        /// exact double 1.2. Exact equality tests against decimal constants can therefore fail. Row
        /// 22 matches row 1, and row 23 matches row 14.
        /// </summary>
        public static readonly double[][] Power = new double[][]
        {
            new double[]{ 1.0, 1.2f, 1.4f, 1.6f, 1.8f, 2.0, 2.0 },
            new double[]{ 4.0, 4.5, 5.0, 6.0, 7.0, 8.0, 8.0 },
            new double[]{ 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 30.0 },
            new double[]{ 0.4f, 0.5, 0.6f, 0.8f, 1.0, 1.2f, 1.8f },
            new double[]{ 0.9f, 1.1f, 1.3f, 1.5, 1.7f, 1.9f, 1.9f },
            new double[]{ 1.6f, 1.8f, 2.1f, 2.5, 3.0, 3.7f, 6.5 },
            new double[]{ 1.6f, 1.8f, 2.0, 2.3f, 2.7f, 3.2f, 4.5 },
            new double[]{ 1.5, 1.7f, 1.9f, 2.1f, 2.3f, 2.5, 2.5 },
            new double[]{ 13.0, 15.0, 17.0, 20.0, 24.0, 28.0, 50.0 },
            new double[]{ 25.0, 30.0, 35.0, 35.0, 35.0, 35.0, 35.0 },
            new double[]{ 30.0, 35.0, 40.0, 45.0, 50.0, 60.0, 99.9f },
            new double[]{ 5.0, 5.5, 6.0, 6.5, 7.0, 8.0, 10.0 },
            new double[]{ 6.0, 7.0, 8.0, 9.0, 10.0, 12.0, 12.0 },
            new double[]{ 7.0, 8.0, 9.0, 11.0, 13.0, 15.0, 15.0 },
            new double[]{ 10.0, 10.0, 10.0, 10.0, 10.0, 10.0, 10.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 16.6f, 16.6f, 16.6f, 16.6f, 16.6f, 16.6f, 16.6f },
            new double[]{ 10.0, 10.0, 10.0, 10.0, 10.0, 10.0, 10.0 },
            new double[]{ 4.0, 4.5, 5.0, 6.0, 7.0, 8.0, 8.0 },
            new double[]{ 10.0, 10.0, 10.0, 10.0, 10.0, 10.0, 10.0 },
        };

        /// <summary>
        /// Five columns per row, rather than the seven used by Power and Capacity. Most rows repeat
        /// one value in every column. Rows 0, 4, 5, 6 and 7 fall and then level off, and row 13
        /// drops once, from 55 to 24. Rows 22 and 23 equal rows 1 and 14.
        /// </summary>
        public static readonly double[][] Interval = new double[][]
        {
            new double[]{ 14.0, 12.0, 10.0, 10.0, 10.0 },
            new double[]{ 46.0, 46.0, 46.0, 46.0, 46.0 },
            new double[]{ 82.0, 82.0, 82.0, 82.0, 82.0 },
            new double[]{ 3.0, 3.0, 3.0, 3.0, 3.0 },
            new double[]{ 14.0, 12.0, 10.0, 10.0, 10.0 },
            new double[]{ 16.0, 14.0, 12.0, 12.0, 12.0 },
            new double[]{ 14.0, 12.0, 8.0, 6.0, 6.0 },
            new double[]{ 14.0, 12.0, 10.0, 10.0, 10.0 },
            new double[]{ 21.0, 21.0, 21.0, 21.0, 21.0 },
            new double[]{ 21.0, 21.0, 21.0, 21.0, 21.0 },
            new double[]{ 35.0, 35.0, 35.0, 35.0, 35.0 },
            new double[]{ 46.0, 46.0, 46.0, 46.0, 46.0 },
            new double[]{ 33.0, 33.0, 33.0, 33.0, 33.0 },
            new double[]{ 55.0, 24.0, 24.0, 24.0, 24.0 },
            new double[]{ 3.0, 3.0, 3.0, 3.0, 3.0 },
            new double[]{ 40.0, 40.0, 40.0, 40.0, 40.0 },
            new double[]{ 72.0, 72.0, 72.0, 72.0, 72.0 },
            new double[]{ 72.0, 72.0, 72.0, 72.0, 72.0 },
            new double[]{ 72.0, 72.0, 72.0, 72.0, 72.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 73.0, 73.0, 73.0, 73.0, 73.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 46.0, 46.0, 46.0, 46.0, 46.0 },
            new double[]{ 3.0, 3.0, 3.0, 3.0, 3.0 },
        };

        /// <summary>
        /// Three columns per row. Most values fall from left to right, as in row 0 (52, 44, 26).
        /// Row 15 ends with two equal values (77, 77). Rows 16 to 19 and row 21 are all 1, and rows
        /// 22 and 23 equal rows 1 and 14.
        /// </summary>
        public static readonly double[][] Reload = new double[][]
        {
            new double[]{ 52.0, 44.0, 26.0 },
            new double[]{ 91.0, 73.0, 50.0 },
            new double[]{ 120.0, 97.0, 70.0 },
            new double[]{ 71.0, 58.0, 35.0 },
            new double[]{ 51.0, 44.0, 25.0 },
            new double[]{ 71.0, 66.0, 50.0 },
            new double[]{ 51.0, 44.0, 25.0 },
            new double[]{ 52.0, 44.0, 26.0 },
            new double[]{ 110.0, 90.0, 70.0 },
            new double[]{ 55.0, 46.0, 28.0 },
            new double[]{ 110.0, 86.0, 55.0 },
            new double[]{ 91.0, 73.0, 50.0 },
            new double[]{ 90.0, 72.0, 50.0 },
            new double[]{ 70.0, 57.0, 40.0 },
            new double[]{ 85.0, 69.0, 49.0 },
            new double[]{ 103.0, 77.0, 77.0 },
            new double[]{ 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0 },
            new double[]{ 60.0, 60.0, 60.0 },
            new double[]{ 1.0, 1.0, 1.0 },
            new double[]{ 91.0, 73.0, 50.0 },
            new double[]{ 85.0, 69.0, 49.0 },
        };

        /// <summary>
        /// Seven int columns, where 0 fills the unused columns. The final column is 0 in every row,
        /// and rows 16 to 23 are all zeros. Values are not always rising: row 15 goes 25000, 45000,
        /// 30000, and row 1 repeats 40000.
        /// </summary>
        public static readonly int[][] PowerPrice = new int[][]
        {
            new int[]{ 7000, 10000, 15000, 18000, 20000, 57000, 0 },
            new int[]{ 15000, 20000, 25000, 30000, 40000, 40000, 0 },
            new int[]{ 10000, 12000, 20000, 25000, 35000, 80000, 0 },
            new int[]{ 7000, 14000, 18000, 24000, 35000, 100000, 0 },
            new int[]{ 10000, 15000, 20000, 25000, 35000, 40000, 0 },
            new int[]{ 15000, 20000, 24000, 28000, 45000, 80000, 0 },
            new int[]{ 15000, 18000, 24000, 30000, 40000, 80000, 0 },
            new int[]{ 15000, 17000, 20000, 25000, 35000, 0, 0 },
            new int[]{ 25000, 30000, 35000, 50000, 70000, 150000, 0 },
            new int[]{ 62000, 78000, 0, 0, 0, 0, 0 },
            new int[]{ 40000, 50000, 70000, 90000, 120000, 200000, 0 },
            new int[]{ 20000, 24000, 28000, 32000, 50000, 120000, 0 },
            new int[]{ 25000, 28000, 32000, 40000, 60000, 0, 0 },
            new int[]{ 15000, 18000, 24000, 30000, 40000, 0, 0 },
            new int[]{ 25000, 25000, 30000, 30000, 35000, 50000, 0 },
            new int[]{ 25000, 45000, 30000, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
        };

        /// <summary>
        /// Three columns per row, and only five rows hold any nonzero value: rows 0, 4, 5, 6 and
        /// 13. In those rows the third column is still 0, and row 13 has a single price of 80000.
        /// </summary>
        public static readonly int[][] SpeedPrice = new int[][]
        {
            new int[]{ 5000, 12000, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 10000, 20000, 0 },
            new int[]{ 10000, 15000, 0 },
            new int[]{ 10000, 20000, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 80000, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
        };

        /// <summary>
        /// Three columns per row. The third column is 0 in every row, and row 15 has only its first
        /// price. Rows 16 to 23 are all zeros.
        /// </summary>
        public static readonly int[][] ReloadPrice = new int[][]
        {
            new int[]{ 4000, 10000, 0 },
            new int[]{ 7000, 15000, 0 },
            new int[]{ 8000, 18000, 0 },
            new int[]{ 5000, 15000, 0 },
            new int[]{ 8000, 18000, 0 },
            new int[]{ 6000, 10000, 0 },
            new int[]{ 8000, 15000, 0 },
            new int[]{ 6000, 15000, 0 },
            new int[]{ 15000, 20000, 0 },
            new int[]{ 20000, 30000, 0 },
            new int[]{ 25000, 50000, 0 },
            new int[]{ 7000, 20000, 0 },
            new int[]{ 8000, 15000, 0 },
            new int[]{ 9000, 18000, 0 },
            new int[]{ 15000, 20000, 0 },
            new int[]{ 18000, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
            new int[]{ 0, 0, 0 },
        };

        /// <summary>
        /// Seven columns per row. Most priced rows fill five columns, rows 7 and 12 fill six, and
        /// rows 8, 9 and 15 fill fewer. The seventh column is 0 throughout, and rows 16 to 23 are
        /// all zeros.
        /// </summary>
        public static readonly int[][] CapacityPrice = new int[][]
        {
            new int[]{ 4000, 6000, 8000, 10000, 12000, 0, 0 },
            new int[]{ 8000, 10000, 12000, 15000, 20000, 0, 0 },
            new int[]{ 6000, 8000, 12000, 18000, 25000, 0, 0 },
            new int[]{ 7000, 15000, 20000, 25000, 35000, 0, 0 },
            new int[]{ 8000, 10000, 15000, 18000, 24000, 0, 0 },
            new int[]{ 6000, 8000, 12000, 16000, 22000, 0, 0 },
            new int[]{ 8000, 10000, 15000, 20000, 25000, 0, 0 },
            new int[]{ 7000, 10000, 12000, 16000, 20000, 35000, 0 },
            new int[]{ 15000, 20000, 25000, 0, 0, 0, 0 },
            new int[]{ 30000, 40000, 0, 0, 0, 0, 0 },
            new int[]{ 15000, 20000, 25000, 35000, 50000, 0, 0 },
            new int[]{ 10000, 12000, 15000, 20000, 25000, 0, 0 },
            new int[]{ 10000, 12000, 16000, 18000, 25000, 60000, 0 },
            new int[]{ 10000, 12000, 15000, 20000, 25000, 0, 0 },
            new int[]{ 15000, 18000, 20000, 25000, 30000, 0, 0 },
            new int[]{ 25000, 40000, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
            new int[]{ 0, 0, 0, 0, 0, 0, 0 },
        };

        /// <summary>
        /// Same seven-column shape as Power, and identical to it row for row except rows 1, 11, 12
        /// and 22. In those four rows Far holds smaller values: row 1 runs from 1.4f to 6.0 here,
        /// against 4.0 to 8.0 in Power. The same float-literal widening applies.
        /// </summary>
        public static readonly double[][] Far = new double[][]
        {
            new double[]{ 1.0, 1.2f, 1.4f, 1.6f, 1.8f, 2.0, 2.0 },
            new double[]{ 1.4f, 1.6f, 1.8f, 2.2f, 2.5, 3.0, 6.0 },
            new double[]{ 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 30.0 },
            new double[]{ 0.4f, 0.5, 0.6f, 0.8f, 1.0, 1.2f, 1.8f },
            new double[]{ 0.9f, 1.1f, 1.3f, 1.5, 1.7f, 1.9f, 1.9f },
            new double[]{ 1.6f, 1.8f, 2.1f, 2.5, 3.0, 3.7f, 6.5 },
            new double[]{ 1.6f, 1.8f, 2.0, 2.3f, 2.7f, 3.2f, 4.5 },
            new double[]{ 1.5, 1.7f, 1.9f, 2.1f, 2.3f, 2.5, 2.5 },
            new double[]{ 13.0, 15.0, 17.0, 20.0, 24.0, 28.0, 50.0 },
            new double[]{ 25.0, 30.0, 35.0, 35.0, 35.0, 35.0, 35.0 },
            new double[]{ 30.0, 35.0, 40.0, 45.0, 50.0, 60.0, 99.9f },
            new double[]{ 2.5, 2.8f, 3.0, 3.3f, 3.5, 4.0, 8.0 },
            new double[]{ 2.0, 2.4f, 2.7f, 3.0, 3.5, 4.0, 4.0 },
            new double[]{ 7.0, 8.0, 9.0, 11.0, 13.0, 15.0, 15.0 },
            new double[]{ 10.0, 10.0, 10.0, 10.0, 10.0, 10.0, 10.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[]{ 16.6f, 16.6f, 16.6f, 16.6f, 16.6f, 16.6f, 16.6f },
            new double[]{ 10.0, 10.0, 10.0, 10.0, 10.0, 10.0, 10.0 },
            new double[]{ 1.4f, 1.6f, 1.8f, 2.2f, 2.5, 3.0, 6.0 },
            new double[]{ 10.0, 10.0, 10.0, 10.0, 10.0, 10.0, 10.0 },
        };
    }

    // ===================================================== weapon roster

    public sealed class WeaponSpec
    {
        /// <summary>
        /// Magazine size. Infinite entries in All use 999.
        /// </summary>
        public int Capacity;
        public int Power;
        /// <summary>
        /// Per-shot count. Only the shotgun-mode entries in All use 8; every other entry uses 1.
        /// </summary>
        public int Pellets;
        public int Width;
        public int Height;
        public int ShotSound;
        /// <summary>
        /// Must stay within 0 to 3, because MotionBank indexes a four-element array with it and
        /// ReloadWave compares it against 1 and 2.
        /// </summary>
        public int Motion;          // index into {wep02,wep07,wep09,wep11} anim banks
        public int ItemId;
        public float Interval;
        public float Reload;
        public float Range;
        public float Spread;
        public int Price;
        public bool Infinite;
        public bool Automatic;
        /// <summary>
        /// Equals the number of entries in the initializer of All. All is a mutable field, so its
        /// current length can differ from this constant after assignment.
        /// </summary>
        public const int BuiltinCount = 24;
        /// <summary>
        /// The string fields default to empty strings rather than null. Supplies calls
        /// Ammo.Contains on every entry, so Ammo must not be set to null.
        /// </summary>
        public string Name = "";
        public string Ammo = "";
        public string Sound = "";
        public string Model = "";
        public string Icon = "";
        public string Mode = "bullet";
        public int ReloadSound = 1;
        /// <summary>
        /// Every entry in All leaves this at 1 except Matilda, which uses 3.
        /// </summary>
        public int Burst = 1;
        /// <summary>
        /// A value of -1 means the entry has no template. None of the entries in All set it, so
        /// Template returns their own index.
        /// </summary>
        public int ReferenceIndex = -1;
        /// <summary>
        /// Starts null and stays null for every built-in entry. Clone copies this reference, so a
        /// clone shares the same WeaponDefinition object as its source.
        /// </summary>
        public ResidentEvil.API.WeaponDefinition Addon;

        /// <summary>
        /// Returns the index unchanged when it is out of range for All, or when the entry's
        /// ReferenceIndex is negative. Otherwise it returns ReferenceIndex without following it
        /// further, so a chain is resolved one step only. For example, if All[25].ReferenceIndex
        /// were 1, Template(25) gives 1, while Template(-1) and Template(3) give -1 and 3.
        /// </summary>
        public static int Template(int index)
        {
            if (index < 0 || index >= All.Length || All[index].ReferenceIndex < 0) return index;
            return All[index].ReferenceIndex;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields are duplicated, the strings and Addon
        /// are shared references, and ReferenceIndex carries over. The clone is not placed in All,
        /// so the properties that look themselves up there cannot find it until a caller adds it.
        /// </summary>
        internal WeaponSpec Clone()
        {
            return (WeaponSpec)MemberwiseClone();
        }

        /// <summary>
        /// Array.IndexOf compares by reference, because WeaponSpec does not override Equals, so
        /// only the exact instance stored in All is found. The index then passes through Template
        /// before indexing WeaponRigRules.Banks. An instance that is not in All yields -1, which
        /// Template returns unchanged, so Banks is indexed with -1.
        /// </summary>
        public string AnimationBank
        {
            get { return WeaponRigRules.Banks[Template(Array.IndexOf(All, this))]; }
        }
        /// <summary>
        /// Allocates a new four-name array on each read and indexes it with Motion. Motion 2 gives
        /// "wep09". A value outside 0 to 3 throws IndexOutOfRangeException.
        /// </summary>
        public string MotionBank { get { return new[] { "wep02", "wep07", "wep09", "wep11" }[Motion]; } }

        /// <summary>
        /// Yields 2 for Motion 1 or 2 and 1 for everything else. Shotgun (Motion 1) and Rifle
        /// (Motion 2) give 2, while Handgun (Motion 0) and TMP (Motion 3) give 1.
        /// </summary>
        public int ReloadWave
        {
            get { return Motion == 1 || Motion == 2 ? 2 : 1; }
        }

        /// <summary>
        /// Unlike AnimationBank, this passes the instance's own position in All to
        /// ScopeRules.Supported, without going through Template.
        /// </summary>
        public bool Scoped { get { return ScopeRules.Supported(Array.IndexOf(All, this)); } }
    
        /// <summary>
        /// Rebuilt on every read from the current contents of All. The list starts with the two
        /// herb names, then adds the Ammo of each entry that is not Infinite, is not "Rockets", and
        /// has no colon. Distinct keeps the first occurrence in order. With the built-in list this
        /// gives 11 names: the two herbs, then Handgun ammo, Shotgun shells, Rifle ammo, TMP ammo,
        /// Magnum ammo, Handcannon ammo, Mine darts, Bowgun bolts and Arrows. Energy is left out
        /// because its only entry is Infinite.
        /// </summary>
        public static string[] Supplies
        {
            get
            {
                return new[] { "Green herb", "Red herb" }
                    .Concat(WeaponSpec.All.Where(delegate(WeaponSpec w)
                    { return !w.Infinite && w.Ammo != "Rockets" && !w.Ammo.Contains(":"); })
                    .Select(delegate(WeaponSpec w) { return w.Ammo; }))
                    .Distinct().ToArray();
            }
        }

        /// <summary>
        /// A public static field that is not readonly, so it can be replaced or modified in place.
        /// Template, AnimationBank, Scoped and Supplies all read whatever array it holds when they
        /// run. Entries 16 to 18 share ItemId 53, and entries not set here keep ReloadSound 1,
        /// ReferenceIndex -1 and a null Addon.
        /// </summary>
        public static WeaponSpec[] All = new WeaponSpec[]
        {
            new WeaponSpec { Name="Handgun", Ammo="Handgun ammo", Sound="wep02", Model="handgun", Icon="handgun", Mode="bullet", Motion=0, ItemId=35, Capacity=10, Power=28, Pellets=1, Interval=.47f, Reload=1.47f, Range=65, Spread=0, Price=0, Width=3, Height=2, ShotSound=11, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Shotgun", Ammo="Shotgun shells", Sound="wep07", Model="shotgun", Icon="shotgun", Mode="shotgun", Motion=1, ItemId=44, Capacity=6, Power=18, Pellets=8, Interval=1.53f, Reload=3.03f, Range=30, Spread=.065f, Price=12000, Width=8, Height=2, ShotSound=10, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Rifle", Ammo="Rifle ammo", Sound="wep09", Model="rifle", Icon="rifle", Mode="bullet", Motion=2, ItemId=46, Capacity=5, Power=110, Pellets=1, Interval=2.73f, Reload=3.83f, Range=150, Spread=0, Price=12000, Width=9, Height=1, ShotSound=11, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="TMP", Ammo="TMP ammo", Sound="wep11", Model="tmp", Icon="tmp", Mode="auto", Motion=3, ItemId=48, Capacity=30, Power=14, Pellets=1, Interval=.1f, Reload=2.37f, Range=45, Spread=.014f, Price=10000, Width=3, Height=2, ShotSound=8, Infinite=false, Automatic=true, Burst=1 },
            new WeaponSpec { Name="Punisher", Ammo="Handgun ammo", Sound="wep01", Model="punisher", Icon="punisher", Mode="pierce", Motion=0, ItemId=33, Capacity=10, Power=25, Pellets=1, Interval=.47f, Reload=1.5f, Range=65, Spread=0, Price=20000, Width=3, Height=2, ShotSound=7, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Red9", Ammo="Handgun ammo", Sound="wep03", Model="red9", Icon="red9", Mode="bullet", Motion=0, ItemId=37, Capacity=8, Power=45, Pellets=1, Interval=.53f, Reload=1.5f, Range=65, Spread=0, Price=14000, Width=4, Height=2, ShotSound=11, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Blacktail", Ammo="Handgun ammo", Sound="wep04", Model="blacktail", Icon="blacktail", Mode="bullet", Motion=0, ItemId=39, Capacity=15, Power=40, Pellets=1, Interval=.4f, Reload=1.5f, Range=65, Spread=0, Price=24000, Width=3, Height=2, ShotSound=10, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Matilda", Ammo="Handgun ammo", Sound="wep17", Model="matilda", Icon="matilda", Mode="burst", Motion=0, ItemId=3, Capacity=15, Power=28, Pellets=1, Interval=.65f, Reload=1.5f, Range=65, Spread=0, Price=70000, Width=5, Height=2, ShotSound=11, Infinite=false, Automatic=false, Burst=3 },
            new WeaponSpec { Name="Broken Butterfly", Ammo="Magnum ammo", Sound="wep05", Model="broken_butterfly", Icon="broken_butterfly", Mode="pierce", Motion=0, ItemId=41, Capacity=6, Power=380, Pellets=1, Interval=.7f, Reload=1.5f, Range=65, Spread=0, Price=38000, Width=4, Height=2, ShotSound=11, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Killer7", Ammo="Magnum ammo", Sound="wep06", Model="killer7", Icon="killer7", Mode="pierce", Motion=0, ItemId=42, Capacity=7, Power=440, Pellets=1, Interval=.7f, Reload=1.5f, Range=65, Spread=0, Price=77700, Width=4, Height=2, ShotSound=12, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Handcannon", Ammo="Handcannon ammo", Sound="wep15", Model="handcannon", Icon="handcannon", Mode="pierce", Motion=0, ItemId=55, Capacity=3, Power=650, Pellets=1, Interval=1f, Reload=1.5f, Range=65, Spread=0, Price=0, Width=4, Height=2, ShotSound=9, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Riot Gun", Ammo="Shotgun shells", Sound="wep33", Model="riot_gun", Icon="riot_gun", Mode="shotgun", Motion=1, ItemId=148, Capacity=7, Power=24, Pellets=8, Interval=1.5f, Reload=2.4f, Range=65, Spread=.065f, Price=32000, Width=8, Height=2, ShotSound=1, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Striker", Ammo="Shotgun shells", Sound="wep08", Model="striker", Icon="striker", Mode="shotgun", Motion=1, ItemId=45, Capacity=12, Power=30, Pellets=8, Interval=.73f, Reload=2.4f, Range=65, Spread=.065f, Price=43000, Width=5, Height=2, ShotSound=11, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Semi-auto Rifle", Ammo="Rifle ammo", Sound="wep10", Model="semi_auto_rifle", Icon="semi_auto_rifle", Mode="bullet", Motion=2, ItemId=47, Capacity=10, Power=190, Pellets=1, Interval=.8f, Reload=2.4f, Range=150, Spread=0, Price=35000, Width=7, Height=2, ShotSound=11, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Chicago Typewriter", Ammo="TMP ammo", Sound="wep12", Model="chicago_typewriter", Icon="chicago_typewriter", Mode="infinite_auto", Motion=3, ItemId=52, Capacity=999, Power=110, Pellets=1, Interval=.1f, Reload=2.4f, Range=65, Spread=.014f, Price=1000000, Width=7, Height=3, ShotSound=8, Infinite=true, Automatic=true, Burst=1 },
            new WeaponSpec { Name="Mine Thrower", Ammo="Mine darts", Sound="wep14", Model="mine_thrower", Icon="mine_thrower", Mode="mine", Motion=2, ItemId=54, Capacity=5, Power=280, Pellets=1, Interval=1.3f, Reload=2.4f, Range=150, Spread=0, Price=28000, Width=5, Height=2, ShotSound=6, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Rocket Launcher", Ammo="Rockets", Sound="wep13", Model="rocket_launcher", Icon="rocket_launcher", Mode="rocket", Motion=2, ItemId=53, Capacity=1, Power=1500, Pellets=1, Interval=1.6f, Reload=2.4f, Range=150, Spread=0, Price=30000, Width=8, Height=2, ShotSound=3, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Infinite Rocket Launcher", Ammo="Rockets", Sound="wep13", Model="infinite_rocket_launcher", Icon="infinite_rocket_launcher", Mode="infinite_rocket", Motion=2, ItemId=53, Capacity=1, Power=1500, Pellets=1, Interval=1.6f, Reload=2.4f, Range=150, Spread=0, Price=1000000, Width=8, Height=2, ShotSound=3, Infinite=true, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Rocket Launcher Special", Ammo="Rockets", Sound="wep13", Model="rocket_launcher_special", Icon="rocket_launcher_special", Mode="rocket", Motion=2, ItemId=53, Capacity=1, Power=2400, Pellets=1, Interval=1.6f, Reload=2.4f, Range=150, Spread=0, Price=0, Width=8, Height=2, ShotSound=3, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="P.R.L. 412", Ammo="Energy", Sound="wep40", Model="p_r_l_412", Icon="p_r_l_412", Mode="beam", Motion=2, ItemId=65, Capacity=999, Power=1000, Pellets=1, Interval=1.6f, Reload=2.4f, Range=150, Spread=0, Price=0, Width=7, Height=3, ShotSound=2, Infinite=true, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Bowgun", Ammo="Bowgun bolts", Sound="wep29", Model="bowgun", Icon="bowgun", Mode="bolt", Motion=2, ItemId=16, Capacity=1, Power=160, Pellets=1, Interval=1.2f, Reload=2.4f, Range=150, Spread=0, Price=0, Width=5, Height=3, ShotSound=1, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Krauser Bow", Ammo="Arrows", Sound="wep28", Model="krauser_bow", Icon="krauser_bow", Mode="arrow", Motion=2, ItemId=82, Capacity=1, Power=150, Pellets=1, Interval=.9f, Reload=2.4f, Range=150, Spread=0, Price=0, Width=7, Height=3, ShotSound=1, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Ada Shotgun", Ammo="Shotgun shells", Sound="wep38", Model="ada_shotgun", Icon="ada_shotgun", Mode="shotgun", Motion=1, ItemId=71, Capacity=12, Power=24, Pellets=8, Interval=1.5f, Reload=2.4f, Range=65, Spread=.065f, Price=0, Width=6, Height=2, ShotSound=7, Infinite=false, Automatic=false, Burst=1 },
            new WeaponSpec { Name="Ada Chicago Typewriter", Ammo="TMP ammo", Sound="wep39", Model="ada_chicago_typewriter", Icon="ada_chicago_typewriter", Mode="infinite_auto", Motion=3, ItemId=83, Capacity=999, Power=110, Pellets=1, Interval=.1f, Reload=2.4f, Range=65, Spread=.014f, Price=0, Width=7, Height=3, ShotSound=11, Infinite=true, Automatic=true, Burst=1 },
        };

    }
}
