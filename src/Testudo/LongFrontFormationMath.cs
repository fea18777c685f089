/*
 * Turns a square block into a front twice as wide. ShouldTranspose decides when a formation
 * qualifies. TryMapCell maps each old row and column to a new cell and a local offset. It merges
 * each pair of old rows into one new row by interleaving their columns, and centres a partial tail
 * row.
 */
namespace Testudo {
    internal static class LongFrontFormationMath {
        internal struct Cell {
            internal int Row, Column;
            internal float LocalX, LocalZ;
        }

        internal static bool TryMapCell(int oldRow, int oldColumn,
                int firstRow, int firstColumn,
                int sourceColumnCount, int sourceRowCount, int sourceTailCount,
                int sourceTailFirstColumn,
                float lateralSpacing, float rankSpacing,
                out Cell cell) {
            cell = new Cell();
            // Rejects indices before the first cell, empty or inconsistent counts, and spacing
            // that is not positive or not finite.
            if (oldRow < firstRow || oldColumn < firstColumn
                    || sourceColumnCount < 1 || sourceRowCount < 1
                    || sourceTailCount < 1 || sourceTailCount > sourceColumnCount
                    || sourceTailFirstColumn < firstColumn
                    || !Finite(lateralSpacing) || !Finite(rankSpacing)
                    || lateralSpacing <= 0f || rankSpacing <= 0f) return false;
            int rowIndex = oldRow - firstRow;
            int newRow = rowIndex / 2;
            int totalCells = sourceColumnCount * 2;
            int columnIndex = oldColumn - firstColumn;
            // Even rows take even new columns and odd rows take odd ones: old row 3, column 2,
            // with firstRow and firstColumn at zero, goes to new row 1, column 5.
            int newColumn = columnIndex * 2 + (rowIndex & 1);
            // With an odd row count the last row has no partner, so its tail is centred: with 6
            // columns (12 new cells) and a tail of 4 starting at column 0, old column 1 maps to
            // (12-4)/2+1 = 5.
            if ((sourceRowCount & 1) != 0 && rowIndex == sourceRowCount - 1) {
                newColumn = (totalCells - sourceTailCount) / 2
                    + oldColumn - sourceTailFirstColumn;
            } else if ((sourceRowCount & 1) == 0 && rowIndex >= sourceRowCount - 2
                    && sourceTailCount < sourceColumnCount) {
                // With an even row count and a short tail, the last two rows shift right by half
                // the missing columns, plus the tail offset clamped to the range 0 to the tail
                // count.
                int inset = (sourceColumnCount - sourceTailCount) / 2;
                int tailColumn = System.Math.Max(0, System.Math.Min(sourceTailCount,
                    oldColumn - sourceTailFirstColumn));
                newColumn = inset + columnIndex + tailColumn + (rowIndex & 1);
            }
            cell.Row = newRow;
            cell.Column = newColumn;
            // Columns are centred on zero: with 12 cells, column 0 sits at -5.5 spacings and
            // column 11 at +5.5, and new rows extend backward along negative Z.
            cell.LocalX = (newColumn - (totalCells - 1) * 0.5f) * lateralSpacing;
            cell.LocalZ = -newRow * rankSpacing;
            return true;
        }

        internal static bool ShouldTranspose(int memberCount, int rowCount,
                int columnCount, float density, bool hasManualOrder) {
            // Only large, roughly square, dense blocks without a manual order qualify, with rows
            // between 0.65 and 1.25 times the columns: 8 rows by 8 columns of 64 members at
            // density 1 qualifies.
            return !hasManualOrder
                && memberCount >= 60 && rowCount >= 8 && columnCount >= 6
                && rowCount >= columnCount * 0.65f && rowCount <= columnCount * 1.25f
                && Finite(density) && density >= 0.9f;
        }

        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
