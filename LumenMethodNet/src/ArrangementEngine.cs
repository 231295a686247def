/*
 * Works out a rectangular grid of identical luminaires for a room and returns it as a Layout: a
 * column count along X, a row count along Y and the center-to-center spacing on each axis.
 * FixtureCountWithConstraints starts from a fixture count. It caps the count by floor area and
 * picks a room-shaped factor grid with Arrangement. It then caps each side by how many fixtures
 * fit edge to edge, and lowers columns or rows until the grid-snapped spacing from
 * SpacingOCFixtures clears the fixture and the whole run fits. LayoutWithUserConstraints instead
 * branches on which of rows, columns and the two spacings the caller fixed, derives the rest and
 * clamps it with DetermineQty. All members are static and share no state, passing values through
 * parameters and two-element [columns, rows] arrays.
 */
namespace LumenMethodNet;
/// <summary>
/// Luminaire layout calculation engine.
/// </summary>
public class ArrangementEngine
{
    /// <summary>
    /// Count-driven layout. X is the column axis and Y the row axis throughout, so Arr[0] is the
    /// column count and Arr[1] the row count. Zero room and luminaire sizes pass these checks,
    /// unlike in LayoutWithUserConstraints, which requires them to be positive.
    /// </summary>
    public static Layout FixtureCountWithConstraints(int FixtureCount, double roomX, double roomY, double luminaireX, double luminaireY, double gridX, double gridY)
    {
        if (FixtureCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(FixtureCount));
        }

        if (roomX < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roomX));
        }

        if (roomY < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roomY));
        }

        if (luminaireX < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(luminaireX));
        }

        if (luminaireY < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(luminaireY));
        }

        if (gridX < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gridX));
        }

        if (gridY < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gridY));
        }

        double Xspacing = 0;
        double Yspacing = 0;

        // The count is capped at floor area over fixture area, then shaped into columns x rows.
        // The shaped grid may hold one fixture more or fewer than asked, and ArrangementAdjustment
        // may change the total again when a side is too long.
        FixtureCount = TrimFixtureQuantity(FixtureCount, roomX, roomY, luminaireX, luminaireY);
        double[] Arr = Arrangement(roomX, roomY, FixtureCount, 1);
        // Caps each side at how many fixtures fit edge to edge, so the spacing steps below start
        // from a grid that can physically fit.
        Arr = ArrangementAdjustment(Arr, roomX, roomY, luminaireX, luminaireY);

        // Spacings are rounded to two decimals before every comparison below; a single column or
        // row gets spacing 0.
        Xspacing = Math.Round(SpacingOCFixtures(roomX, luminaireX, gridX, Arr[0]), 2);
        Yspacing = Math.Round(SpacingOCFixtures(roomY, luminaireY, gridY, Arr[1]), 2);

        // A center spacing no larger than the luminaire means neighbours touch or overlap, so
        // columns are removed one at a time and the spacing recomputed for the smaller count. At
        // one column the spacing is 0, which still satisfies the loop test, hence the explicit
        // break.
        while (Xspacing <= luminaireX)
        {
            if (Arr[0] > 1)
            {
                Arr[0] -= 1;
                Xspacing = Math.Round(SpacingOCFixtures(roomX, luminaireX, gridX, Arr[0]), 2);
            }
            else
            {
                break;
            }
        }

        // Same reduction for rows along Y.
        while (Yspacing <= luminaireY)
        {
            if (Arr[1] > 1)
            {
                Arr[1] -= 1;
                Yspacing = Math.Round(SpacingOCFixtures(roomY, luminaireY, gridY, Arr[1]), 2);
            }
            else
            {
                break;
            }
        }

        // The run from the first fixture's start to the last one's end is spacing * (count - 1) +
        // luminaire size; while that overruns the room, a column is dropped. E.g. roomX 10,
        // luminaireX 2, 4 columns at 3.0: 3 * 3 + 2 = 11 > 10, so the spacing is recomputed for 3
        // columns.
        while (Arr[0] > 1 && Xspacing * (Arr[0] - 1) + luminaireX > roomX)
        {
            Arr[0] -= 1;
            Xspacing = Math.Round(SpacingOCFixtures(roomX, luminaireX, gridX, Arr[0]), 2);
        }

        // Same run check for rows; it stops at one row, whose spacing is 0.
        while (Arr[1] > 1 && Yspacing * (Arr[1] - 1) + luminaireY > roomY)
        {
            Arr[1] -= 1;
            Yspacing = Math.Round(SpacingOCFixtures(roomY, luminaireY, gridY, Arr[1]), 2);
        }

        // Layout takes columns, rows, the two spacings and the room sizes, then grid sizes before
        // luminaire sizes; every construction in this class uses that order.
        return new Layout((int)Arr[0], (int)Arr[1], Xspacing, Yspacing, roomX, roomY, gridX, gridY, luminaireX, luminaireY);
    }

    /// <summary>
    /// NumRows, NumCols, Xspacing and Yspacing use 0 for "not given". The branches below cover all
    /// 15 combinations with at least one of them non-zero, so the final fallback to
    /// FixtureCountWithConstraints runs only when all four are zero. Columns run along X and rows
    /// along Y. FixtureCount is read only where a count must be derived; whenever rows and columns
    /// are both given it is ignored.
    /// </summary>
    public static Layout LayoutWithUserConstraints(int FixtureCount, double roomX, double roomY, double luminaireX, double luminaireY, double gridX, double gridY, int NumRows = 0, int NumCols = 0, double Xspacing = 0, double Yspacing = 0)
    {
        if (FixtureCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(FixtureCount));
        }

        // Room and luminaire sizes must be positive here because the helpers divide by them; grid
        // sizes may be zero.
        if (roomX <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roomX));
        }

        if (roomY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roomY));
        }

        if (luminaireX <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(luminaireX));
        }

        if (luminaireY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(luminaireY));
        }

        if (gridX < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gridX));
        }

        if (gridY < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gridY));
        }

        if (NumRows < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(NumRows));
        }

        if (NumCols < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(NumCols));
        }

        if (Xspacing < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Xspacing));
        }

        if (Yspacing < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Yspacing));
        }

        // Rows only: columns are FixtureCount / NumRows with integer division, so 10 fixtures in 3
        // rows gives 3 columns (9 fixtures). A count below NumRows, including 0, gives 0 columns,
        // which LayoutfromNumRows turns into 1.
        if (NumRows > 0 && NumCols == 0 && Xspacing == 0 && Yspacing == 0)
        {
            NumCols = FixtureCount / NumRows;
            return LayoutfromNumRows(NumRows, NumCols, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && NumRows == 0 && Xspacing == 0 && Yspacing == 0)
        {
            // Columns only: the mirror case, rows = FixtureCount / NumCols.
            NumRows = FixtureCount / NumCols;
            return LayoutfromNumRows(NumRows, NumCols, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (Xspacing > 0 && Yspacing == 0 && NumRows == 0 && NumCols == 0)
        {
            int QtyInX = 1, QtyInY = 1;

            // X spacing only: the column count starts as how many fit at that spacing with the
            // last fixture inside the room.
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);

            // Without a count there is one row, so the derived Y spacing below is 0 and
            // LayoutfromSpacingandQty later replaces it with gridY.
            if (FixtureCount > 0)
            {
                double[] Arr = Arrangement(roomX, roomY, FixtureCount, 1);
                // If the room-shaped arrangement wants fewer columns than fit, it is taken whole.
                // Otherwise columns stay at the fit count, at most FixtureCount, and rows are the
                // count divided by it, rounded half away from zero and at least 1: 10 fixtures
                // over 4 columns is 2.5, so 3 rows.
                if (Arr[0] < QtyInX)
                {
                    QtyInX = (int)Arr[0];
                    QtyInY = (int)Arr[1];
                }
                else
                {
                    if (QtyInX > FixtureCount)
                    {
                        QtyInX = FixtureCount;
                    }

                    QtyInY = (int)Math.Max(Math.Round(FixtureCount / (double)QtyInX, 0, MidpointRounding.AwayFromZero), 1);
                }
            }

            // Y spacing is derived from the row count and snapped to the Y grid; NumRows is then
            // reused to hold how many rows fit at that spacing, which caps QtyInY.
            Yspacing = SpacingOCFixtures(roomY, luminaireY, gridY, QtyInY);

            NumRows = DetermineQty(Yspacing, roomY, luminaireY);

            if (QtyInY > NumRows)
            {
                QtyInY = NumRows;
            }

            return LayoutfromSpacingandQty(Xspacing, Yspacing, QtyInX, QtyInY, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (Yspacing > 0 && Xspacing == 0 && NumRows == 0 && NumCols == 0)
        {

            int QtyInX = 1, QtyInY = 1;

            // Y spacing only: mirror of the branch above, with rows fixed by the spacing and
            // columns derived from the count.
            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);

            if (FixtureCount > 0)
            {
                double[] Arr = Arrangement(roomX, roomY, FixtureCount, 1);

                if (Arr[1] < QtyInY)
                {
                    QtyInX = (int)Arr[0];
                    QtyInY = (int)Arr[1];
                }
                else
                {
                    if (QtyInY > FixtureCount)
                    {
                        QtyInY = FixtureCount;
                    }
                    QtyInX = (int)Math.Max(Math.Round(FixtureCount / (double)QtyInY, 0, MidpointRounding.AwayFromZero), 1);
                }
            }

            Xspacing = SpacingOCFixtures(roomX, luminaireX, gridX, QtyInX);

            NumCols = DetermineQty(Xspacing, roomX, luminaireX);

            if (QtyInX > NumCols)
            {
                QtyInX = NumCols;
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, QtyInX, QtyInY, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumRows > 0 && Xspacing > 0 && NumCols == 0 && Yspacing == 0)
        {

            // Rows and X spacing: without a count, columns default to how many X spacings fit in
            // the room length, truncated.
            if (FixtureCount > 0)
            {
                NumCols = FixtureCount / NumRows;
            }
            else
            {
                NumCols = (int)(roomX / Xspacing);
            }

            int QtyInY = 1, QtyInX = 1;
            // The column count actually used is the fit count at the given spacing, capped by
            // NumCols just below.
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            Yspacing = SpacingOCFixtures(roomY, luminaireY, gridY, NumRows);

            if (QtyInX > NumCols)
            {
                QtyInX = NumCols;
            }

            // A product test rather than a division: a single row gets Yspacing 0, and since roomY
            // is positive the test is then false, so roomY / 0 is never evaluated. E.g. roomY 10,
            // Yspacing 4, 3 rows: 12 >= 10, so rows become (int)2.5 = 2.
            if (Yspacing * NumRows >= roomY)
            {
                NumRows = (int)(roomY / Yspacing);
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, QtyInX, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumRows > 0 && Yspacing > 0 && NumCols == 0 && Xspacing == 0)
        {

            // Rows and Y spacing: the NumRows - 1 gaps must be shorter than the room. E.g. roomY
            // 10, Yspacing 4, 4 rows: 12 >= 10, so rows become max((int)2.5, 1) = 2.
            if ((NumRows - 1) * Yspacing >= roomY)
            {
                NumRows = Math.Max((int)(roomY / Yspacing), 1);
            }

            // Columns share the count across the rows by integer division; with no count there is
            // a single column, whose derived Xspacing is 0.
            if (FixtureCount > 0)
            {
                NumCols = FixtureCount / NumRows;
            }
            else
            {
                NumCols = 1;
            }
            Xspacing = SpacingOCFixtures(roomX, luminaireX, gridX, NumCols);
            int QtyInX = 1;
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            // Caps columns at what fits along X at the derived spacing.
            if (NumCols > QtyInX)
            {
                NumCols = QtyInX;
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && Xspacing > 0 && NumRows == 0 && Yspacing == 0)
        {

            // Columns and X spacing: mirror of the rows-and-Y-spacing branch.
            if ((NumCols - 1) * Xspacing >= roomX)
            {
                NumCols = Math.Max((int)(roomX / Xspacing), 1);
            }

            if (FixtureCount > 0)
            {
                NumRows = FixtureCount / NumCols;
            }
            else
            {
                NumRows = 1;
            }
            Yspacing = SpacingOCFixtures(roomY, luminaireY, gridY, NumRows);
            int QtyInY = 1;
            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);

            if (NumRows > QtyInY)
            {
                NumRows = QtyInY;
            }

            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && Yspacing > 0 && NumRows == 0 && Xspacing == 0)
        {

            // Columns and Y spacing: mirror of the rows-and-X-spacing branch, including the
            // product test on Xspacing * NumCols.
            if (FixtureCount > 0)
            {
                NumRows = FixtureCount / NumCols;
            }
            else
            {
                NumRows = (int)(roomY / Yspacing);
            }

            int QtyInY = 1;
            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);

            Xspacing = SpacingOCFixtures(roomX, luminaireX, gridX, NumCols);
            if (QtyInY > NumRows)
            {
                QtyInY = NumRows;
            }

            if (Xspacing * NumCols >= roomX)
            {
                NumCols = (int)(roomX / Xspacing);
            }

            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, QtyInY, roomX, roomY, luminaireX, luminaireY, gridX, gridY);
        }
        else if (Xspacing > 0 && Yspacing > 0 && NumRows == 0 && NumCols == 0)
        {

            // Both spacings: each axis count is how many fit at its spacing. If that grid holds
            // more than FixtureCount, the axis with more fixtures (Y on a tie) is reduced one at a
            // time until the product is within the count or that axis reaches 1; the other axis is
            // left alone. E.g. 6 x 4 fitting against 10 fixtures: X drops through 5, 4, 3, 2 and
            // stops at 2 x 4 = 8.
            if (FixtureCount > 0)
            {
                Arrangement(roomX, roomY, FixtureCount, 1);
                int QtyInX = 1;
                int QtyInY = 1;
                QtyInY = DetermineQty(Yspacing, roomY, luminaireY);
                QtyInX = DetermineQty(Xspacing, roomX, luminaireX);

                if (QtyInX * QtyInY > FixtureCount)
                {
                    if (QtyInX > QtyInY)
                    {
                        do
                        {
                            QtyInX--;
                            if (QtyInX <= 1)
                            {
                                break;
                            }
                        } while (QtyInX * QtyInY > FixtureCount);
                    }
                    else
                    {
                        do
                        {
                            QtyInY--;
                            if (QtyInY <= 1)
                            {
                                break;
                            }
                        } while (QtyInX * QtyInY > FixtureCount);
                    }
                }

                return LayoutfromSpacingandQty(Xspacing, Yspacing, QtyInX, QtyInY, roomX, roomY, luminaireX, luminaireY, gridX, gridY);
            }

            // No count: both counts come from the spacings alone, with the luminaire orientation
            // chosen in LayoutfromSpacing.
            return LayoutfromSpacing(Xspacing, Yspacing, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumRows > 0 && NumCols > 0 && Xspacing == 0 && Yspacing == 0)
        {

            // Rows and columns both given: the count is not consulted.
            return LayoutfromNumRows(NumRows, NumCols, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumRows > 0 && Yspacing > 0 && Xspacing > 0 && NumCols == 0)
        {

            // Rows and both spacings: columns come from the count or, without one, from the room
            // length over Xspacing.
            if (FixtureCount > 0)
            {
                NumCols = FixtureCount / NumRows;
            }
            else
            {
                NumCols = (int)(roomX / Xspacing);
            }

            // This cap can only change a count-derived value, because (int)(roomX / Xspacing) - 1
            // spacings always fall short of roomX.
            if ((NumCols - 1) * Xspacing >= roomX)
            {
                NumCols = (int)(roomX / Xspacing);
            }

            if ((NumRows - 1) * Yspacing >= roomY)
            {
                NumRows = (int)(roomY / Yspacing);
            }

            int QtyInY = 1, QtyInX = 1;
            // Both counts are then capped at how many fit at their spacings with the last fixture
            // inside the room.
            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            if (NumRows > QtyInY)
            {
                NumRows = QtyInY;
            }
            if (NumCols > QtyInX)
            {
                NumCols = QtyInX;
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && Yspacing > 0 && Xspacing > 0 && NumRows == 0)
        {
            // Columns and both spacings: mirror of the branch above, with rows from the count or
            // from roomY / Yspacing.
            if (FixtureCount > 0)
            {
                NumRows = FixtureCount / NumCols;
            }
            else
            {
                NumRows = (int)(roomY / Yspacing);
            }

            if ((NumCols - 1) * Xspacing >= roomX)
            {
                NumCols = (int)(roomX / Xspacing);
            }

            if ((NumRows - 1) * Yspacing >= roomY)
            {
                NumRows = (int)(roomY / Yspacing);
            }

            int QtyInY = 1, QtyInX = 1;
            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            if (NumRows > QtyInY)
            {
                NumRows = QtyInY;
            }
            if (NumCols > QtyInX)
            {
                NumCols = QtyInX;
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && NumRows > 0 && Yspacing > 0 && Xspacing > 0)
        {
            // All four given: counts are only reduced, first so the gaps fit the room, then to the
            // fit counts.
            if ((NumCols - 1) * Xspacing >= roomX)
            {
                NumCols = (int)(roomX / Xspacing);
            }
            if ((NumRows - 1) * Yspacing >= roomY)
            {
                NumRows = (int)(roomY / Yspacing);
            }
            int QtyInY = 1, QtyInX = 1;
            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            if (NumRows > QtyInY)
            {
                NumRows = QtyInY;
            }
            if (NumCols > QtyInX)
            {
                NumCols = QtyInX;
            }

            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && NumRows > 0 && Yspacing > 0 && Xspacing == 0)
        {
            // Rows, columns and Y spacing: the X spacing is derived from the column count, then
            // columns are capped by the span and fit tests.
            if ((NumRows - 1) * Yspacing >= roomY)
            {
                NumRows = (int)(roomY / Yspacing);
            }

            int QtyInY = 1, QtyInX = 1;

            QtyInY = DetermineQty(Yspacing, roomY, luminaireY);
            Xspacing = SpacingOCFixtures(roomX, luminaireX, gridX, NumCols);
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            if (NumRows > QtyInY)
            {
                NumRows = QtyInY;
            }
            if ((NumCols - 1) * Xspacing >= roomX)
            {
                NumCols = (int)(roomX / Xspacing);
            }

            if (NumCols > QtyInX)
            {
                NumCols = QtyInX;
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else if (NumCols > 0 && NumRows > 0 && Xspacing > 0 && Yspacing == 0)
        {
            // Rows, columns and X spacing: Y spacing is derived from the row count. The later row
            // span test is false for a single row, since its Yspacing of 0 times zero gaps is
            // below the positive roomY.
            if ((NumCols - 1) * Xspacing >= roomX)
            {
                NumCols = (int)(roomX / Xspacing);
            }

            int QtyInX = 1;
            QtyInX = DetermineQty(Xspacing, roomX, luminaireX);
            Yspacing = SpacingOCFixtures(roomY, luminaireY, gridY, NumRows);
            if (NumCols > QtyInX)
            {
                NumCols = QtyInX;
            }
            if ((NumRows - 1) * Yspacing >= roomY)
            {
                NumRows = (int)(roomY / Yspacing);
            }
            return LayoutfromSpacingandQty(Xspacing, Yspacing, NumCols, NumRows, roomX, roomY, luminaireX, luminaireY, gridX, gridY);

        }
        else
        {
            // Fall back: calculate layout with max fixture count constraint
            return FixtureCountWithConstraints(FixtureCount, roomX, roomY, luminaireX, luminaireY, gridX, gridY);
        }
    }

    /// <summary>
    /// Side1 is X (columns) and Side2 is Y (rows). Each count is capped at the number of grid
    /// modules and at the number of fixtures that fit edge to edge. The spacing is then room length
    /// over count, floored to a grid multiple, at least one module and at least one fixture length.
    /// E.g. room 10, grid 2, fixture 1, 4 columns: 10 / 4 = 2.5 floors to 2.0, and DetermineQty
    /// says 5 fit, so 4 columns at 2.0 stay.
    /// </summary>
    private static Layout LayoutfromNumRows(int NumRows, int NumColumns, double RoomSide1, double RoomSide2, double FixtureSide1, double FixtureSide2, double GridSide1, double GridSide2)
    {
        if (NumRows == 0)
        {
            NumRows = 1;
        }

        if (NumColumns == 0)
        {
            NumColumns = 1;
        }

        double SpacingInX = 0;
        double SpacingInY = 0;

        if (NumColumns > 0)
        {
            if (NumColumns > (int)(RoomSide1 / GridSide1))
            {
                NumColumns = (int)(RoomSide1 / GridSide1);
            }

            if (NumColumns > (int)(RoomSide1 / FixtureSide1))
            {
                NumColumns = (int)(RoomSide1 / FixtureSide1);
            }

            SpacingInX = RoomSide1 / NumColumns;
            // Floors the even share to whole grid modules: 10 / 3 = 3.33 on a 0.6 grid is
            // (int)5.55 = 5 modules, so 3.0.
            SpacingInX = (int)(SpacingInX / GridSide1);
            SpacingInX *= GridSide1;
            // A share smaller than one module floors to 0, so it is raised to one module.
            if (SpacingInX == 0)
            {
                SpacingInX = GridSide1;
            }

            if (SpacingInX < FixtureSide1)
            {
                SpacingInX = FixtureSide1;
            }
        }
        if (NumRows > 0)
        {
            if (NumRows > (int)(RoomSide2 / GridSide2))
            {
                NumRows = (int)(RoomSide2 / GridSide2);
            }

            if (NumRows > (int)(RoomSide2 / FixtureSide2))
            {
                NumRows = (int)(RoomSide2 / FixtureSide2);
            }

            // Same snapping for rows along Y.
            SpacingInY = RoomSide2 / NumRows;
            SpacingInY = (int)(SpacingInY / GridSide2);
            SpacingInY *= GridSide2;
            if (SpacingInY == 0)
            {
                SpacingInY = GridSide2;
            }

            if (SpacingInY < FixtureSide2)
            {
                SpacingInY = FixtureSide2;
            }
        }

        // Final cap: no more columns or rows than DetermineQty says fit at the chosen spacing.
        int QtyInY = 1, QtyInX = 1;
        QtyInY = DetermineQty(SpacingInY, RoomSide2, FixtureSide2);
        QtyInX = DetermineQty(SpacingInX, RoomSide1, FixtureSide1);

        if (NumRows > QtyInY)
        {
            NumRows = QtyInY;
        }

        if (NumColumns > QtyInX)
        {
            NumColumns = QtyInX;
        }
        return new Layout(NumColumns, NumRows, SpacingInX, SpacingInY, RoomSide1, RoomSide2, GridSide1, GridSide2, FixtureSide1, FixtureSide2);

    }

    /// <summary>
    /// Counts come purely from how many fit at the two spacings. The larger grid module decides
    /// orientation: with gridX larger the luminaire's long side lies along X, with gridY larger
    /// along Y, and with equal modules it stays as given. Grid sizes keep their X, Y order in the
    /// returned Layout while the luminaire sizes are swapped to match.
    /// </summary>
    private static Layout LayoutfromSpacing(double SpacingInX, double SpacingInY, double RoomSide1, double RoomSide2, double FixtureSide1, double FixtureSide2, double GridSide1, double GridSide2)
    {
        int QtyInX = 0, QtyInY = 0;
        // Counts are taken over the room length less half a spacing, so room 20 at spacing 4 is
        // counted against 18.
        double SpaceConstraintInX = RoomSide1 - SpacingInX / 2;
        double SpaceConstraintInY = RoomSide2 - SpacingInY / 2;
        double MinSideSizelumi, MaxSideSizelumi;
        if (FixtureSide1 >= FixtureSide2)
        {
            MaxSideSizelumi = FixtureSide1;
            MinSideSizelumi = FixtureSide2;

        }
        else
        {
            MaxSideSizelumi = FixtureSide2;
            MinSideSizelumi = FixtureSide1;

        }

        double MaxSideSizegrid, MinSideSizegrid;
        if (GridSide1 >= GridSide2)
        {
            MaxSideSizegrid = GridSide1;
            MinSideSizegrid = GridSide2;
        }
        else
        {
            MaxSideSizegrid = GridSide2;
            MinSideSizegrid = GridSide1;
        }

        // Spacings shorter than the luminaire side on their axis are raised to it in the returned
        // Layout; DetermineQty applies the same raise when counting.
        double RoomSpacingInX = SpacingInX;
        double RoomSpacingInY = SpacingInY;
        if (GridSide1 > GridSide2)
        {

            QtyInX = DetermineQty(SpacingInX, SpaceConstraintInX, MaxSideSizelumi);
            QtyInY = DetermineQty(SpacingInY, SpaceConstraintInY, MinSideSizelumi);
            if (SpacingInX < MaxSideSizelumi)
            {
                RoomSpacingInX = MaxSideSizelumi;
            }

            if (SpacingInY < MinSideSizelumi)
            {
                RoomSpacingInY = MinSideSizelumi;
            }
        }
        else if (GridSide1 == GridSide2)
        {
            QtyInX = DetermineQty(SpacingInX, SpaceConstraintInX, FixtureSide1);
            QtyInY = DetermineQty(SpacingInY, SpaceConstraintInY, FixtureSide2);

            if (SpacingInX < FixtureSide1)
            {
                RoomSpacingInX = FixtureSide1;
            }

            if (SpacingInY < FixtureSide2)
            {
                RoomSpacingInY = FixtureSide2;
            }
        }
        else if (GridSide1 < GridSide2)
        {
            QtyInX = DetermineQty(SpacingInX, SpaceConstraintInX, MinSideSizelumi);
            QtyInY = DetermineQty(SpacingInY, SpaceConstraintInY, MaxSideSizelumi);
            if (SpacingInX < MinSideSizelumi)
            {
                RoomSpacingInX = MinSideSizelumi;
            }

            if (SpacingInY < MaxSideSizelumi)
            {
                RoomSpacingInY = MaxSideSizelumi;
            }
        }

        if (GridSide1 > GridSide2)
        {
            return new Layout(QtyInX, QtyInY, RoomSpacingInX, RoomSpacingInY, RoomSide1, RoomSide2, MaxSideSizegrid, MinSideSizegrid, MaxSideSizelumi, MinSideSizelumi);
        }
        else if (GridSide1 == GridSide2)
        {
            return new Layout(QtyInX, QtyInY, RoomSpacingInX, RoomSpacingInY, RoomSide1, RoomSide2, MinSideSizegrid, MaxSideSizegrid, FixtureSide1, FixtureSide2);
        }
        else
        {
            return new Layout(QtyInX, QtyInY, RoomSpacingInX, RoomSpacingInY, RoomSide1, RoomSide2, MinSideSizegrid, MaxSideSizegrid, MinSideSizelumi, MaxSideSizelumi);
        }
    }


    /// <summary>
    /// Wraps given counts and spacings into a Layout without re-checking fit. Both return branches
    /// end up passing the grid sizes in X, Y order: with gridX larger, max/min is gridX/gridY;
    /// otherwise min/max is gridX/gridY or two equal values.
    /// </summary>
    private static Layout LayoutfromSpacingandQty(double SpacingInX, double SpacingInY, int QtyInX, int QtyInY, double RoomSide1, double RoomSide2, double FixtureSide1, double FixtureSide2, double GridSide1, double GridSide2)
    {
        double MinSideSizegrid, MaxSideSizegrid;
        if (GridSide1 >= GridSide2)
        {
            MaxSideSizegrid = GridSide1;
            MinSideSizegrid = GridSide2;
        }
        else
        {
            MaxSideSizegrid = GridSide2;
            MinSideSizegrid = GridSide1;
        }

        double RoomSpacingInX = 0;
        double RoomSpacingInY = 0;
        RoomSpacingInX = SpacingInX;
        RoomSpacingInY = SpacingInY;
        // A zero spacing, which SpacingOCFixtures gives for a single fixture, becomes that axis's
        // grid size and is written back so the luminaire test below sees it. E.g. gridX 0.6,
        // luminaireX 1.2: 0 becomes 0.6, then 1.2.
        if (SpacingInX == 0)
        {
            RoomSpacingInX = SpacingInX = GridSide1;
        }

        if (SpacingInY == 0)
        {
            RoomSpacingInY = SpacingInY = GridSide2;
        }


        if (SpacingInX < FixtureSide1)
        {
            RoomSpacingInX = FixtureSide1;
        }

        if (SpacingInY < FixtureSide2)
        {
            RoomSpacingInY = FixtureSide2;
        }

        if (GridSide1 > GridSide2)
        {
            return new Layout(QtyInX, QtyInY, RoomSpacingInX, RoomSpacingInY, RoomSide1, RoomSide2, MaxSideSizegrid, MinSideSizegrid, FixtureSide1, FixtureSide2);
        }
        else
        {
            return new Layout(QtyInX, QtyInY, RoomSpacingInX, RoomSpacingInY, RoomSide1, RoomSide2, MinSideSizegrid, MaxSideSizegrid, FixtureSide1, FixtureSide2);
        }

    }

    /// <summary>
    /// Caps the count at floor area over fixture area, truncated: a 10 x 8 room with 2 x 4 fixtures
    /// allows (int)(80 / 8) = 10, so 12 becomes 10 and 7 stays 7. A zero fixture area leaves the
    /// count unchanged. Area ignores shape, so the capped count may still not fit as a grid.
    /// </summary>
    private static int TrimFixtureQuantity(int InitialFixtureCount, double RoomSide1, double RoomSide2, double FixtureSide1, double FixtureSide2)
    {
        int FixtureQtyRoomRange;
        if (FixtureSide1 * FixtureSide2 > 0)
        {
            FixtureQtyRoomRange = (int)(RoomSide1 * RoomSide2 / (FixtureSide1 * FixtureSide2));
        }
        else
        {
            return InitialFixtureCount;
        }
        if (InitialFixtureCount > FixtureQtyRoomRange)
        {
            return FixtureQtyRoomRange;
        }
        else
        {
            return InitialFixtureCount;
        }
    }

    /// <summary>
    /// Caps columns at (int)(RoomSide1 / FixtureSide1) and rows at (int)(RoomSide2 / FixtureSide2).
    /// A fitting arrangement is returned as is. When one side overflows, the six-argument
    /// Arrangement rebalances the total using that side's cap and the other side's cap as OtherMax;
    /// when both overflow, both are set to their caps.
    /// </summary>
    private static double[] ArrangementAdjustment(double[] InitialArrangement, double RoomSide1, double RoomSide2, double FixtureSide1, double FixtureSide2)
    {
        int FixtureMaxSide1, FixtureMaxSide2;
        double[] FixtureArray = InitialArrangement;
        FixtureMaxSide1 = (int)(RoomSide1 / FixtureSide1);
        FixtureMaxSide2 = (int)(RoomSide2 / FixtureSide2);

        int OuputFixtureCount = (int)(InitialArrangement[0] * InitialArrangement[1]);
        if (InitialArrangement[0] <= FixtureMaxSide1 && InitialArrangement[1] <= FixtureMaxSide2)
        {
            return InitialArrangement;
        }
        else
        {
            if (InitialArrangement[0] > FixtureMaxSide1 && InitialArrangement[1] <= FixtureMaxSide2)
            {
                // E.g. room 10 x 3, fixture 2 x 1, arrangement 6 x 1: caps 5 and 3. Since 6 / 4 =
                // 1 < 3, the result is 4 columns and round(1.5) = 2 rows, 8 fixtures.
                FixtureArray = Arrangement(RoomSide1, RoomSide2, FixtureMaxSide1, 0, OuputFixtureCount, FixtureMaxSide2);
            }
            else if (InitialArrangement[1] > FixtureMaxSide2 && InitialArrangement[0] <= FixtureMaxSide1)
            {
                FixtureArray = Arrangement(RoomSide1, RoomSide2, 0, FixtureMaxSide2, OuputFixtureCount, FixtureMaxSide1);

            }
            else
            {
                FixtureArray = Arrangement(RoomSide1, RoomSide2, FixtureMaxSide1, FixtureMaxSide2, OuputFixtureCount, 0);

            }
            return FixtureArray;
        }
    }

    /// <summary>
    /// Center spacing for NumFixture fixtures along Side, snapped to modules of GridSide. One
    /// fixture gives 0; when the fixtures cannot each get a slot the result is FixtureSide, packed
    /// end to end. A grid of zero or less is treated as 0.01. -1 is returned when neither size
    /// comparison holds, as with a NaN size.
    /// </summary>
    private static double SpacingOCFixtures(double Side, double FixtureSide, double GridSide, double NumFixture)
    {
        double spacing = 0;
        if (NumFixture == 1)
        {
            return spacing;
        }

        if (GridSide <= 0.0)
        {
            GridSide = 0.01;
        }

        double Difference;
        // Whole modules along the side, truncated: side 10 on a 0.6 grid is 16.
        double modules = (int)(Side / GridSide);
        double fixturesPerModule, modulesPerFixture;
        if (FixtureSide < GridSide)
        {
            // Fixture shorter than a module: fixturesPerModule is how many fit in one module, so
            // modules * fixturesPerModule is the most the side can hold.
            fixturesPerModule = (int)(GridSide / FixtureSide);
            if (modules * fixturesPerModule < NumFixture)
            {
                return spacing = FixtureSide;
            }

            // Finds the fewest fixtures per module, i, that gives enough slots; the spacing is
            // GridSide / i or a whole multiple of it.
            for (int i = 1; i <= fixturesPerModule; i++)
            {
                if (modules * i >= NumFixture)
                {
                    Difference = modules * i - NumFixture;
                    // (Difference / i + NumFixture / i) equals modules, so one spare slot is added
                    // whenever the side is not a whole number of modules. E.g. side 6, grid 2,
                    // fixture 0.5, 4 fixtures: i = 2 gives 6 slots and Difference 2; 3 * 2 = 6 is
                    // not < 6, and 2 <= 3 returns 2 / 2 = 1.
                    if ((Difference / i + NumFixture / i) * GridSide < Side)
                    {
                        Difference++;
                    }

                    if (Difference <= NumFixture - 1)
                    {
                        return spacing = GridSide / i;
                    }
                    else if (Difference > NumFixture - 1)
                    {
                        // Many spare slots: the spacing is (int)(Difference / NumFixture) + 1
                        // slots of GridSide / i. Side 20, grid 2, fixture 0.5, 2 fixtures: 10
                        // slots, 8 spare, so 4 + 1 = 5 slots of 2, spacing 10.
                        return spacing = (int)(Difference / NumFixture) * GridSide / i + GridSide / i;
                    }
                }
            }
        }

        // Fixture at least one module long: it takes modulesPerFixture whole modules, rounded up, and modules / modulesPerFixture is
        // how many fit side by side.
        if (FixtureSide >= GridSide)
        {
            modulesPerFixture = (int)Math.Ceiling(FixtureSide / GridSide);

            // Fewer fixture-sized slots than fixtures: they are packed at one fixture length.
            if (modules / modulesPerFixture < NumFixture)
            {
                return spacing = FixtureSide;
            }

            // Difference is the number of spare fixture slots. Up to NumFixture - 1 spare slots
            // are shared out evenly: a side of 6 on a 0.5 grid with 1-wide fixtures gives modules = 12
            // and modulesPerFixture = 2. For 4 fixtures that is 1 + (int)((12 - 8) / 4) * 0.5 = 1.5.
            Difference = modules / modulesPerFixture - NumFixture;

            if (Difference <= NumFixture - 1)
            {
                return spacing = GridSide * modulesPerFixture + (int)((modules - NumFixture * modulesPerFixture) / NumFixture) * GridSide;
            }
            else if (Difference > NumFixture - 1)
            {
                // Grids coarser than 0.4 keep spacings on whole fixture-sized steps; finer grids
                // use an even share of the side.
                if (GridSide > 0.4)
                {
                    if (NumFixture > 2)
                    {
                        // With more spare slots, the spacing grows by whole modules. A side of 10
                        // on a 0.5 grid with 1-wide fixtures gives modules = 20, modulesPerFixture = 2 and Difference =
                        // 6. For 4 fixtures that is 1 + (int)(12 / 4) * 0.5 = 2.5. Since 2.5*3+1 =
                        // 8.5 < 9, it is kept.
                        spacing = GridSide * modulesPerFixture + (int)(Difference * modulesPerFixture / NumFixture) * GridSide;

                        // The grown spacing is kept only if the run from first fixture start to
                        // last fixture end leaves more than one fixture length free; otherwise it
                        // backs off one module, never below the fixture length.
                        if (spacing * (NumFixture - 1) + FixtureSide < Side - FixtureSide)
                        {
                            return spacing;
                        }
                        else
                        {
                            return Math.Max(spacing - GridSide, FixtureSide);
                        }
                    }
                    else
                    {
                        // Two or fewer fixtures: (int)(Difference / NumFixture) + 1 fixture-sized
                        // steps. Side 10, grid 0.5, fixture 1: 20 modules, 2 per fixture,
                        // Difference 8, so 4 * 1 + 1 = 5.
                        return spacing = (int)(Difference / NumFixture) * GridSide * modulesPerFixture + GridSide * modulesPerFixture;
                    }
                }
                else
                {
                    // Grid of 0.4 or less: the even share floored to a grid multiple. Side 10,
                    // grid 0.25, fixture 1, 3 fixtures: 10 slots, Difference 7 > 2, so (int)13.33
                    // * 0.25 = 3.25.
                    return spacing = (int)(Side / NumFixture / GridSide) * GridSide;
                }
            }
        }

        return spacing = -1;
    }

    /// <summary>
    /// Rebalances a columns x rows split when one side is capped. MaxSide1 &gt; 0 with MaxSide2 ==
    /// 0 caps columns, MaxSide2 &gt; 0 with MaxSide1 == 0 caps rows, and any other mix returns the
    /// two values as given. OtherMax is the other side's cap and Fixture the total to spread.
    /// </summary>
    private static double[] Arrangement(double side1, double side2, int MaxSide1, int MaxSide2, int Fixture, int OtherMax)
    {
        int columns = 1;
        int rows = 1;

        if (MaxSide1 > 0 && MaxSide2 == 0)
        {
            // One column fewer is tried first when the rows it needs, by integer division, stay
            // under the row cap; rows are then rounded half away from zero, so the total may rise.
            // Otherwise columns sit at the cap and rows are truncated: 7 fixtures with caps 3 and
            // 3 fail 7 / 2 = 3 < 3, giving 3 columns and 7 / 3 = 2 rows.
            if ((MaxSide1 - 1) > 0 && (Fixture / (MaxSide1 - 1)) < OtherMax)
            {
                columns = MaxSide1 - 1;
                rows = (int)Math.Round(Fixture / (double)columns, 0, MidpointRounding.AwayFromZero);
            }
            else
            {
                columns = MaxSide1;
                rows = Fixture / MaxSide1;
            }
        }
        else if (MaxSide2 > 0 && MaxSide1 == 0)
        {
            // Row-capped case: one row fewer is used when Fixture / MaxSide2 + 1 is below the
            // column cap and more than one row remains; columns are then rounded half away from
            // zero.
            if (((Fixture / MaxSide2) + 1 < OtherMax) && (MaxSide2 - 1) > 0)
            {
                rows = MaxSide2 - 1;
                columns = (int)Math.Round(Fixture / (double)rows, 0, MidpointRounding.AwayFromZero);
            }
            else
            {
                rows = MaxSide2;
                columns = Fixture / MaxSide2;
            }
        }
        else
        {
            // Both or neither side capped: the two values become the counts directly, so the total
            // can differ from Fixture.
            columns = MaxSide1;
            rows = MaxSide2;
        }

        return
        [
        columns,
            rows
        ];

    }
    /// <summary>
    /// Splits a count into columns x rows whose long/short ratio best matches the room's. With
    /// range 1, as every caller here passes, roominess is 1 for any count, so Fixture - 1, Fixture
    /// and Fixture + 1 are tried and the result may hold one more or fewer than asked. The larger
    /// factor goes along the longer room side, into rows for a square room. Fewer than four
    /// fixtures go in one line along the longer side.
    /// </summary>
    private static double[] Arrangement(double side1, double side2, int Fixture, int range)
    {
        double roomRatio = 1;
        if (side1 >= side2)
        {
            roomRatio = side1 / side2;
        }
        else
        {
            roomRatio = side2 / side1;
        }

        double pairRatio = 0;
        // The starting gap is that of a single 1 x Fixture line, so a pair must match the room at
        // least that well to be chosen.
        double bestGap = Math.Abs(roomRatio - Fixture);
        int MaxDifferenceFlag = 0;
        double i;
        int columns = 1;
        int rows = 1;
        int roominess = Math.Min((10 * Fixture) / 100, range);
        if (roominess == 0)
        {
            roominess++;
        }

        if (Fixture < 4)
        {
            if (side1 > side2)
            {
                columns = Fixture;
                rows = 1;
            }
            else
            {
                rows = Fixture;
                columns = 1;
            }
        }
        else
        {
            // E.g. a 12 x 6 room (ratio 2) with 8 fixtures: 7 gives 7 x 1 (gap 5), 8 gives 4 x 2
            // (gap 0), and 9's pairs are no closer, so 4 columns, 2 rows. In a square room 7
            // fixtures give 2 columns, 3 rows from candidate 6 (gap 0.5), since 8's best pair 4 x
            // 2 has gap 1.
            for (int x = -roominess; x <= roominess; x++)
            {
                i = Fixture + x;
                List<double> FactorArray = [];
                int maxFactor = (int)Math.Sqrt(i);
                for (int j = 1; j <= maxFactor; j++)
                {
                    if (i % j == 0)
                    {
                        FactorArray.Add(j);
                        FactorArray.Add(i / j);
                        // i / j / j is the long/short ratio of the factor pair j x i/j, compared
                        // against the room's roomRatio. Ties go to the later, more square pair
                        // because of the <=.
                        pairRatio = i / j / j;
                        if (Math.Abs(roomRatio - pairRatio) <= bestGap)
                        {
                            MaxDifferenceFlag += 1;
                            bestGap = Math.Abs(roomRatio - pairRatio);

                            // j is at most sqrt(i), so i / j is the larger factor of the pair.
                            if (side1 > side2)
                            {
                                columns = (int)i / j;
                                rows = j;
                            }
                            else
                            {
                                rows = (int)i / j;
                                columns = j;

                            }

                        }

                    }
                }

                // MaxDifferenceFlag is never reset between candidate counts. This fallback to a
                // single line applies only while no candidate so far has beaten the starting gap
                // |roomRatio - Fixture|.
                if (MaxDifferenceFlag == 0)
                {
                    if (side1 > side2)
                    {
                        columns = Fixture;
                        rows = 1;
                    }
                    else
                    {
                        rows = Fixture;
                        columns = 1;
                    }
                }
            }

        }

        return
        [
        columns,
            rows
        ];

    }

    /// <summary>
    /// How many fixtures fit along RoomSide at the given center spacing, the last one ending inside
    /// the room. A spacing below the fixture length is raised to it. E.g. room 10, spacing 3,
    /// fixture 2: (int)3.33 + 1 = 4, but 3 * 3 + 2 = 11 &gt; 10, so 3. One removal always suffices
    /// because the spacing is at least the fixture length. A spacing of zero or less, or longer
    /// than the room, gives 1.
    /// </summary>
    private static int DetermineQty(double Spacing, double RoomSide, double FixtureSide)
    {
        int Qty;
        if (Spacing > 0 && Spacing <= RoomSide)
        {
            if (Spacing < FixtureSide)
            {
                Spacing = FixtureSide;
            }

            Qty = (int)(RoomSide / Spacing) + 1;
            if (RoomSide - (Spacing * (Qty - 1) + FixtureSide) < 0)
            {
                Qty--;
            }

            return Qty;
        }
        else
        {
            return Qty = 1;
        }
    }
}
