/*
 * Builds a soft keep/remove matte for one region of a four-byte-per-pixel page by finding striped
 * or evenly textured patches in a strip widened by a margin around it. The strip is reduced to
 * luma and split into square cells about half a millimetre wide. A shared MaskState gathers
 * per-cell maxima, dark-pixel counts and transition counts in parallel row passes, turns the
 * counts into integral images and scans windows of cells three times. Detected windows are stamped
 * into a difference grid, summed, turned into a chessboard distance per cell and mapped to alpha,
 * which is bilinearly upsampled into the region.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App.Watermark
{
    public static class MaskBuilder
    {
        public const double HalfScale = 0.5;
        public const double BlendRatio = 0.6;
        public const int MinBrightness = 96;
        public const int LeadingPad = 8;
        public const int TrailingPad = 8;
        public const int MinGridSize = 5;
        public const int SearchRadius = 7;
        public const int NeighbourCount = 4;
        public const int SmallStep = 2;
        public const double LowFillRatio = 0.2;
        public const double HighFillRatio = 0.8;
        public const double FillCutoff = 0.75;
        public const double InkRatio = 0.6;
        public const double EdgeMinRatio = 0.06;
        public const double DarkRatio = 0.6;
        public const double SpreadFactor = 1.6;
        public const double LowerBoundRatio = 0.06;
        public const double FlatMax = 0.9;
        public const double ReferenceLengthMm = 4.5;
        public const double DefaultSpacing = 2d;

        /// <summary>
        /// Holds the cell grid and its derived arrays so per-row methods can be handed to
        /// Parallel.For; BuildPageMask fills the fields in order, and IntegralStride and
        /// CoverageGrid must be set before RegionSum or MarkRectangle is used.
        /// </summary>
        private sealed class MaskState
        {
            public int CellScale;
            public byte[] PixelBuffer = null!;
            public int StripWidth;
            public int CellColumns;
            public byte[] CellMaxima = null!;
            public int PixelRows;
            public byte[] DilatedMaxima = null!;
            public int[] CellDarkCounts = null!;
            public int[] CellHorizontalEdges = null!;
            public int[] CellVerticalEdges = null!;
            public int IntegralStride;
            public bool HasDetections;
            public int[] CoverageGrid = null!;
            public int CellRows;
            public double MmPerCell;
            public int[] DarkIntegral = null!;
            public int[] HorizontalEdgeIntegral = null!;
            public int[] VerticalEdgeIntegral = null!;
            /// <summary>
            /// Grid position of the strip's first cell in whole-page cells; OriginX equals
            /// OffsetCellsX·CellScale, so page x lies in grid cell x / CellScale − OffsetCellsX.
            /// </summary>
            public int OffsetCellsX;
            public int OffsetCellsY;
            public int OriginX;
            public int OriginY;

            /// <summary>
            /// Stores the brightest luma of each cell in one cell row; a call writes only its own
            /// row's cells, which lets rows run in parallel, and CellMaxima must start at zero.
            /// </summary>
            internal void ComputeCellMaxima(int cellRow)
            {
                for (int row = cellRow * CellScale; row < Math.Min(PixelRows, (cellRow + 1) * CellScale); row++)
                {
                    ReadOnlySpan<byte> line = PixelBuffer.AsSpan(row * StripWidth, StripWidth);
                    for (int x = 0; x < StripWidth; x++)
                    {
                        int cell = cellRow * CellColumns + x / CellScale;
                        if (line[x] > CellMaxima[cell])
                        {
                            CellMaxima[cell] = line[x];
                        }
                    }
                }
            }

            /// <summary>
            /// A pixel is dark when its cell's dilated maximum is at least MinBrightness and its
            /// luma is below DarkRatio times that maximum, e.g. maximum 200 makes anything under
            /// 120 dark. Per cell it counts dark pixels, changes from the left neighbour and
            /// changes from the pixel above, charging a change across a cell boundary to the right
            /// or lower cell.
            /// </summary>
            internal void CountCellStatistics(int cellRow)
            {
                bool[] previous = new bool[StripWidth];
                bool[] current = new bool[StripWidth];
                int firstRow = cellRow * CellScale;
                // The last pixel row of the cell row above seeds previous, so changes across the
                // top boundary are still counted.
                if (firstRow > 0)
                {
                    ReadOnlySpan<byte> above = PixelBuffer.AsSpan((firstRow - 1) * StripWidth, StripWidth);
                    int aboveCells = (cellRow - 1) * CellColumns;
                    for (int x = 0; x < StripWidth; x++)
                    {
                        byte max = DilatedMaxima[aboveCells + x / CellScale];
                        previous[x] = max >= MinBrightness && above[x] < DarkRatio * max;
                    }
                }

                for (int row = firstRow; row < Math.Min(PixelRows, firstRow + CellScale); row++)
                {
                    ReadOnlySpan<byte> line = PixelBuffer.AsSpan(row * StripWidth, StripWidth);
                    int rowCells = cellRow * CellColumns;
                    for (int x = 0; x < StripWidth; x++)
                    {
                        int cell = rowCells + x / CellScale;
                        byte max = DilatedMaxima[cell];
                        bool dark = max >= MinBrightness && line[x] < DarkRatio * max;
                        current[x] = dark;
                        if (dark)
                        {
                            CellDarkCounts[cell]++;
                        }

                        if (x > 0 && dark != current[x - 1])
                        {
                            CellHorizontalEdges[cell]++;
                        }

                        if (row > 0 && dark != previous[x])
                        {
                            CellVerticalEdges[cell]++;
                        }
                    }

                    (previous, current) = (current, previous);
                }
            }

            /// <summary>
            /// Four-corner box sum over an integral with stride IntegralStride, in long arithmetic;
            /// x + width and y + height may equal the grid size thanks to the integral's extra
            /// leading row and column.
            /// </summary>
            internal long RegionSum(int[] integral, int x, int y, int width, int height)
            {
                return (long)integral[(y + height) * IntegralStride + x + width] - integral[y * IntegralStride + x + width] - integral[(y + height) * IntegralStride + x] + integral[y * IntegralStride + x];
            }

            /// <summary>
            /// Adds one to every cell of the rectangle through a 2-D difference grid: +1 at the
            /// top-left, −1 just right and just below, +1 diagonally beyond; BuildPageMask's later
            /// prefix sum turns these into per-cell counts.
            /// </summary>
            internal void MarkRectangle(int x, int y, int width, int height)
            {
                HasDetections = true;
                CoverageGrid[y * IntegralStride + x]++;
                CoverageGrid[y * IntegralStride + x + width]--;
                CoverageGrid[(y + height) * IntegralStride + x]--;
                CoverageGrid[(y + height) * IntegralStride + x + width]++;
            }

            /// <summary>
            /// Tests every window of blockWidth×blockHeight cells: it needs a dark fill between
            /// LowFillRatio and HighFillRatio, then either regular stripes in one direction (when
            /// checkStripes) or, when edgeThreshold is positive, dense transitions both ways with
            /// even fill per cell row and column; runs of hits are then marked.
            /// </summary>
            internal void FindHighlightedBlocks(int blockWidth, int blockHeight, bool checkStripes, double edgeThreshold, int runLength)
            {
                int columns = CellColumns - blockWidth + 1;
                int rows = CellRows - blockHeight + 1;
                if (columns <= 0 || rows <= 0)
                {
                    return;
                }

                double pixelWidth = (double)blockWidth * CellScale;
                double pixelHeight = (double)blockHeight * CellScale;
                double pixelArea = pixelWidth * pixelHeight;
                double widthMm = blockWidth * MmPerCell;
                double heightMm = blockHeight * MmPerCell;
                int[] hits = new int[rows * columns];
                bool anyHit = false;
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < columns; x++)
                    {
                        double fill = RegionSum(DarkIntegral, x, y, blockWidth, blockHeight) / pixelArea;
                        if (fill < LowFillRatio || fill > HighFillRatio)
                        {
                            continue;
                        }

                        // Densities are transitions per scan line per millimetre: with 6-pixel
                        // cells at 0.508 mm, an 8×8 window with 600 changes along x gives 600 / 48
                        // / 4.064 ≈ 3.08.
                        double horizontalDensity = RegionSum(HorizontalEdgeIntegral, x, y, blockWidth, blockHeight) / pixelHeight / widthMm;
                        double verticalDensity = RegionSum(VerticalEdgeIntegral, x, y, blockWidth, blockHeight) / pixelWidth / heightMm;
                        bool hit = false;
                        if (checkStripes)
                        {
                            // Stripes need at least DarkRatio transitions per mm one way and at
                            // most LowerBoundRatio of that the other way; HasRegularStripes then
                            // checks the spacing.
                            if (horizontalDensity >= DarkRatio && verticalDensity <= LowerBoundRatio * horizontalDensity)
                            {
                                hit = HasRegularStripes(PixelBuffer, StripWidth, DilatedMaxima, CellColumns, OffsetCellsX, OffsetCellsY, OriginX, OriginY, CellScale, x, y, blockWidth, blockHeight, true);
                            }
                            else if (verticalDensity >= DarkRatio && horizontalDensity <= LowerBoundRatio * verticalDensity)
                            {
                                hit = HasRegularStripes(PixelBuffer, StripWidth, DilatedMaxima, CellColumns, OffsetCellsX, OffsetCellsY, OriginX, OriginY, CellScale, x, y, blockWidth, blockHeight, false);
                            }
                        }

                        // Passing edgeThreshold 0 limits a pass to the stripe test.
                        if (!hit && edgeThreshold > 0 && fill <= FillCutoff && horizontalDensity >= edgeThreshold && verticalDensity >= edgeThreshold)
                        {
                            hit = IsEvenlyFilled(DarkIntegral, IntegralStride, x, y, blockWidth, blockHeight, CellScale, true) && IsEvenlyFilled(DarkIntegral, IntegralStride, x, y, blockWidth, blockHeight, CellScale, false);
                        }

                        if (hit)
                        {
                            hits[y * columns + x] = 1;
                            anyHit = true;
                        }
                    }
                }

                if (!anyHit)
                {
                    return;
                }

                int hitStride = columns + 1;
                int[] hitIntegral = new int[(rows + 1) * hitStride];
                for (int y = 0; y < rows; y++)
                {
                    int rowSum = 0;
                    for (int x = 0; x < columns; x++)
                    {
                        rowSum += hits[y * columns + x];
                        hitIntegral[(y + 1) * hitStride + x + 1] = hitIntegral[y * hitStride + x + 1] + rowSum;
                    }
                }

                // run is capped so at least one square of window positions fits; a fully hit
                // square marks the union of its windows, e.g. 8×8 windows with run 4 mark 11×11
                // cells, while run 1 marks each hit window alone.
                int run = Math.Min(runLength, Math.Min(columns, rows));
                for (int y = 0; y + run <= rows; y++)
                {
                    for (int x = 0; x + run <= columns; x++)
                    {
                        if (hitIntegral[(y + run) * hitStride + x + run] - hitIntegral[y * hitStride + x + run] - hitIntegral[(y + run) * hitStride + x] + hitIntegral[y * hitStride + x] == run * run)
                        {
                            MarkRectangle(x, y, blockWidth + run - 1, blockHeight + run - 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Build a soft-alpha matte (0..255, 255 = keep the original pixel) for the requested region.
        /// </summary>
        public static byte[] BuildPageMask(ReadOnlySpan<byte> pixels, int width, int height, int stride, int dpi,
                                int regionX, int regionY, int regionWidth, int regionHeight)
        {
            var state = new MaskState();
            byte[] mask = new byte[(long)regionWidth * regionHeight];
            Array.Fill(mask, (byte)255);
            // Cells are the nearest whole pixel count to half a millimetre: at 300 dpi,
            // 0.5·300/25.4 ≈ 5.91 rounds to 6 pixels, so MmPerCell is 0.508.
            state.CellScale = Math.Max(1, (int)Math.Round(HalfScale * dpi / 25.4));
            state.MmPerCell = state.CellScale * 25.4 / dpi;
            // reach is the cell distance kept at alpha 0 and ramp the cells over which alpha rises
            // to 1; at 0.508 mm per cell they are ceil(8.86) = 9 and round(3.94) = 4, making the
            // margin (9 + 4 + 16)·6 = 174 pixels.
            int reach = (int)Math.Ceiling(ReferenceLengthMm / state.MmPerCell);
            int ramp = Math.Max(1, (int)Math.Round(DefaultSpacing / state.MmPerCell));
            int margin = (reach + ramp + 8 + 8) * state.CellScale;
            // The origin moves back by the margin, is clamped to the page, then floored to a
            // multiple of CellScale so strip cells align with whole-page cells; e.g. regionX 500
            // gives 326, cell 54, origin 324.
            state.OriginX = Math.Max(0, regionX - margin);
            state.OriginY = Math.Max(0, regionY - margin);
            int right = Math.Min(width, regionX + regionWidth + margin);
            int bottom = Math.Min(height, regionY + regionHeight + margin);
            state.OffsetCellsX = state.OriginX / state.CellScale;
            state.OffsetCellsY = state.OriginY / state.CellScale;
            state.OriginX = state.OffsetCellsX * state.CellScale;
            state.OriginY = state.OffsetCellsY * state.CellScale;
            state.StripWidth = right - state.OriginX;
            state.PixelRows = bottom - state.OriginY;
            // Right and bottom edges round up so a partial last cell is included; right 1000 gives
            // 167 − 54 = 113 columns over a 676-pixel strip, the last cell 4 pixels wide.
            state.CellColumns = (right + state.CellScale - 1) / state.CellScale - state.OffsetCellsX;
            state.CellRows = (bottom + state.CellScale - 1) / state.CellScale - state.OffsetCellsY;
            if (state.CellColumns < MinGridSize || state.CellRows < MinGridSize)
            {
                return mask;
            }

            state.PixelBuffer = new byte[(long)state.StripWidth * state.PixelRows];
            for (int row = 0; row < state.PixelRows; row++)
            {
                // Each page pixel spans four bytes; only the first three feed Luma.
                ReadOnlySpan<byte> source = pixels.Slice((state.OriginY + row) * stride + state.OriginX * 4, state.StripWidth * 4);
                Span<byte> target = state.PixelBuffer.AsSpan(row * state.StripWidth, state.StripWidth);
                for (int x = 0; x < state.StripWidth; x++)
                {
                    target[x] = (byte)StampLayout.Luma(source[x * 4], source[x * 4 + 1], source[x * 4 + 2]);
                }
            }

            state.CellMaxima = new byte[state.CellColumns * state.CellRows];
            // The maxima must be complete before DilateMax, and the dilated maxima before
            // CountCellStatistics reads them, including the row above.
            Parallel.For(0, state.CellRows, state.ComputeCellMaxima);
            // Radius 8 makes each pixel's reference brightness the maximum over a 17×17-cell
            // square, clipped at the grid edge.
            state.DilatedMaxima = DilateMax(state.CellMaxima, state.CellColumns, state.CellRows, 8);
            state.CellDarkCounts = new int[state.CellColumns * state.CellRows];
            state.CellHorizontalEdges = new int[state.CellColumns * state.CellRows];
            state.CellVerticalEdges = new int[state.CellColumns * state.CellRows];
            Parallel.For(0, state.CellRows, state.CountCellStatistics);
            state.DarkIntegral = BuildIntegral(state.CellDarkCounts, state.CellColumns, state.CellRows);
            state.HorizontalEdgeIntegral = BuildIntegral(state.CellHorizontalEdges, state.CellColumns, state.CellRows);
            state.VerticalEdgeIntegral = BuildIntegral(state.CellVerticalEdges, state.CellColumns, state.CellRows);
            // IntegralStride is set only here, so it must precede the window passes;
            // CoverageGrid's extra row and column hold the difference entries.
            state.IntegralStride = state.CellColumns + 1;
            state.CoverageGrid = new int[(state.CellRows + 1) * state.IntegralStride];
            state.HasDetections = false;
            // The three passes share CoverageGrid: 8×8 windows testing stripes and texture,
            // needing 4×4 neighbouring hits; 8×7 windows testing stripes only, each hit marked
            // alone; and 5×5 windows testing texture only at SpreadFactor transitions per mm,
            // needing 2×2 hits.
            state.FindHighlightedBlocks(8, 8, true, DarkRatio, NeighbourCount);
            state.FindHighlightedBlocks(8, SearchRadius, true, 0.0, 1);
            state.FindHighlightedBlocks(MinGridSize, MinGridSize, false, SpreadFactor, SmallStep);
            if (!state.HasDetections)
            {
                return mask;
            }

            int[] distance = new int[state.CellColumns * state.CellRows];
            for (int cy = 0; cy < state.CellRows; cy++)
            {
                for (int cx = 0; cx < state.CellColumns; cx++)
                {
                    // Row-major order means left, upper and upper-left already hold prefix sums,
                    // so this turns the difference grid in place into the number of marked
                    // rectangles covering each cell.
                    int coverage = state.CoverageGrid[cy * state.IntegralStride + cx];
                    if (cx > 0)
                    {
                        coverage += state.CoverageGrid[cy * state.IntegralStride + cx - 1];
                    }

                    if (cy > 0)
                    {
                        coverage += state.CoverageGrid[(cy - 1) * state.IntegralStride + cx];
                    }

                    if (cx > 0 && cy > 0)
                    {
                        coverage -= state.CoverageGrid[(cy - 1) * state.IntegralStride + cx - 1];
                    }

                    state.CoverageGrid[cy * state.IntegralStride + cx] = coverage;
                    // Uncovered cells start at a large value that stays clear of int overflow when
                    // 1 is added.
                    distance[cy * state.CellColumns + cx] = coverage > 0 ? 0 : 1073741823;
                }
            }

            // This forward pass and the backward pass below form a two-pass chamfer with unit
            // steps to all eight neighbours, giving chessboard distance in cells; a cell 3 columns
            // and 2 rows from the nearest covered cell ends at 3.
            for (int cy = 0; cy < state.CellRows; cy++)
            {
                for (int cx = 0; cx < state.CellColumns; cx++)
                {
                    int value = distance[cy * state.CellColumns + cx];
                    if (cx > 0)
                    {
                        value = Math.Min(value, distance[cy * state.CellColumns + cx - 1] + 1);
                    }

                    if (cy > 0)
                    {
                        value = Math.Min(value, distance[(cy - 1) * state.CellColumns + cx] + 1);
                        if (cx > 0)
                        {
                            value = Math.Min(value, distance[(cy - 1) * state.CellColumns + cx - 1] + 1);
                        }

                        if (cx + 1 < state.CellColumns)
                        {
                            value = Math.Min(value, distance[(cy - 1) * state.CellColumns + cx + 1] + 1);
                        }
                    }

                    distance[cy * state.CellColumns + cx] = value;
                }
            }

            for (int cy = state.CellRows - 1; cy >= 0; cy--)
            {
                for (int cx = state.CellColumns - 1; cx >= 0; cx--)
                {
                    int value = distance[cy * state.CellColumns + cx];
                    if (cx + 1 < state.CellColumns)
                    {
                        value = Math.Min(value, distance[cy * state.CellColumns + cx + 1] + 1);
                    }

                    if (cy + 1 < state.CellRows)
                    {
                        value = Math.Min(value, distance[(cy + 1) * state.CellColumns + cx] + 1);
                        if (cx + 1 < state.CellColumns)
                        {
                            value = Math.Min(value, distance[(cy + 1) * state.CellColumns + cx + 1] + 1);
                        }

                        if (cx > 0)
                        {
                            value = Math.Min(value, distance[(cy + 1) * state.CellColumns + cx - 1] + 1);
                        }
                    }

                    distance[cy * state.CellColumns + cx] = value;
                }
            }

            float[] alpha = new float[state.CellColumns * state.CellRows];
            for (int i = 0; i < alpha.Length; i++)
            {
                // With reach 9 and ramp 4, distance 9 or less gives 0, 11 gives 0.5 and 13 or more
                // gives 1.
                alpha[i] = Math.Clamp((float)(distance[i] - reach) / ramp, 0f, 1f);
            }

            int[] columnCells = new int[regionWidth];
            float[] columnWeights = new float[regionWidth];
            for (int x = 0; x < regionWidth; x++)
            {
                // Cell centres lie at index + 0.5 in units of CellScale, so this gives a
                // fractional position between two centres; at scale 6 and offset 54, page x 500
                // gives 500.5/6 − 0.5 − 54 ≈ 28.92, cell 28 with weight 0.92. Clamping holds edge
                // pixels to the outer cells.
                double cellX = (regionX + x + 0.5) / state.CellScale - 0.5 - state.OffsetCellsX;
                int left = Math.Clamp((int)Math.Floor(cellX), 0, state.CellColumns - 1);
                columnCells[x] = left;
                columnWeights[x] = (float)Math.Clamp(cellX - left, 0.0, 1.0);
            }

            bool[] opaque = new bool[state.CellColumns];
            int cachedRow = -1;
            for (int y = 0; y < regionHeight; y++)
            {
                double cellY = (regionY + y + 0.5) / state.CellScale - 0.5 - state.OffsetCellsY;
                int top = Math.Clamp((int)Math.Floor(cellY), 0, state.CellRows - 1);
                int below = Math.Min(top + 1, state.CellRows - 1);
                float weightY = (float)Math.Clamp(cellY - top, 0.0, 1.0);
                // The flags depend only on top and below, so they are rebuilt only when top
                // changes; a pixel whose four corners are all 1 would interpolate to 255 and keeps
                // its fill.
                if (cachedRow != top)
                {
                    cachedRow = top;
                    for (int cx = 0; cx < state.CellColumns; cx++)
                    {
                        int next = Math.Min(cx + 1, state.CellColumns - 1);
                        opaque[cx] = alpha[top * state.CellColumns + cx] >= 1f && alpha[top * state.CellColumns + next] >= 1f && alpha[below * state.CellColumns + cx] >= 1f && alpha[below * state.CellColumns + next] >= 1f;
                    }
                }

                Span<byte> line = mask.AsSpan(y * regionWidth, regionWidth);
                for (int x = 0; x < regionWidth; x++)
                {
                    int left = columnCells[x];
                    if (opaque[left])
                    {
                        continue;
                    }

                    int nextCell = Math.Min(left + 1, state.CellColumns - 1);
                    float weightX = columnWeights[x];
                    float upper = alpha[top * state.CellColumns + left] * (1f - weightX) + alpha[top * state.CellColumns + nextCell] * weightX;
                    float lower = alpha[below * state.CellColumns + left] * (1f - weightX) + alpha[below * state.CellColumns + nextCell] * weightX;
                    line[x] = (byte)Math.Round((upper * (1f - weightY) + lower * weightY) * 255f);
                }
            }

            return mask;
        }

        /// <summary>
        /// Requires every single-cell row (byRows) or column of the window to hold a dark fraction
        /// between LowerBoundRatio and FlatMax of that slice's full pixel area; one empty or nearly
        /// solid slice rejects the window.
        /// </summary>
        private static bool IsEvenlyFilled(int[] integral, int stride, int x, int y, int width, int height, int scale, bool byRows)
        {
            int count = byRows ? height : width;
            double area = ((double)(byRows ? width : height) * scale) * scale;
            for (int i = 0; i < count; i++)
            {
                double fill = (byRows ? (double)integral[(y + i + 1) * stride + x + width] - integral[(y + i) * stride + x + width] - integral[(y + i + 1) * stride + x] + integral[(y + i) * stride + x] : ((double)integral[(y + height) * stride + x + i + 1] - integral[y * stride + x + i + 1] - integral[(y + height) * stride + x + i] + integral[y * stride + x + i])) / area;
                if (fill < LowerBoundRatio || fill > FlatMax)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans three pixel lines at 25, 50 and 75 percent across the window, running along x when
        /// horizontal, and reports stripes when at least two show regular dark/light runs.
        /// </summary>
        private static bool HasRegularStripes(byte[] pixels, int stripWidth, byte[] maxima, int columns, int offsetX, int offsetY, int originX, int originY, int scale,
                              int cellX, int cellY, int blockWidth, int blockHeight, bool horizontal)
        {
            int startX = (offsetX + cellX) * scale - originX;
            int startY = (offsetY + cellY) * scale - originY;
            // A block that touches the last, partial cell row or column is cut at the strip's edge.
            int rows = pixels.Length / stripWidth;
            int length = Math.Min((horizontal ? blockWidth : blockHeight) * scale, horizontal ? stripWidth - startX : rows - startY);
            int across = Math.Min((horizontal ? blockHeight : blockWidth) * scale, horizontal ? rows - startY : stripWidth - startX);
            int regularLines = 0;
            var runs = new List<int>(32);
            double[] fractions = { 0.25, 0.5, 0.75 };
            for (int f = 0; f < fractions.Length; f++)
            {
                double fraction = fractions[f];
                runs.Clear();
                int offset = (int)(across * fraction);
                bool currentDark = false;
                int runLength = 0;
                for (int i = 0; i < length; i++)
                {
                    int px = horizontal ? startX + i : startX + offset;
                    int py = horizontal ? startY + offset : startY + i;
                    // Repeats CountCellStatistics' dark rule, mapping the strip pixel back to its
                    // grid cell for the dilated maximum.
                    int cell = ((py + originY) / scale - offsetY) * columns + ((px + originX) / scale) - offsetX;
                    byte max = maxima[cell];
                    bool dark = max >= MinBrightness && pixels[py * stripWidth + px] < DarkRatio * max;
                    if (i == 0)
                    {
                        currentDark = dark;
                    }

                    if (dark == currentDark)
                    {
                        runLength++;
                        continue;
                    }

                    // Only runs closed by a change are recorded, so the final run is never
                    // counted.
                    runs.Add(runLength);
                    currentDark = dark;
                    runLength = 1;
                }

                if (runs.Count < 4)
                {
                    continue;
                }

                // The first run is dropped as the window edge can cut it; the value at the
                // one-fifth index of the sorted rest is the reference. Runs 3,4,4,5,4,3,5 leave
                // 3,4,4,4,5,5, reference 4, and longest 5 ≤ 4.6·4 + 2 = 20.4 counts as regular.
                var sorted = runs.GetRange(1, runs.Count - 1);
                sorted.Sort();
                int lowRun = sorted[sorted.Count / 5];
                if (lowRun >= 1 && sorted[sorted.Count - 1] <= 4.6 * lowRun + 2.0)
                {
                    regularLines++;
                }
            }

            return regularLines >= 2;
        }

        /// <summary>
        /// Summed-area table with an extra zero row and column: entry (y+1, x+1) holds the total
        /// over rows 0..y and columns 0..x.
        /// </summary>
        private static int[] BuildIntegral(int[] values, int columns, int rows)
        {
            int stride = columns + 1;
            int[] integral = new int[(rows + 1) * stride];
            for (int y = 0; y < rows; y++)
            {
                int rowSum = 0;
                for (int x = 0; x < columns; x++)
                {
                    rowSum += values[y * columns + x];
                    integral[(y + 1) * stride + x + 1] = integral[y * stride + x + 1] + rowSum;
                }
            }

            return integral;
        }

        /// <summary>
        /// A separable maximum over ±radius columns then ±radius rows equals the maximum over a
        /// (2·radius+1) square clipped to the grid.
        /// </summary>
        private static byte[] DilateMax(byte[] values, int columns, int rows, int radius)
        {
            byte[] horizontal = new byte[values.Length];
            byte[] result = new byte[values.Length];
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    byte max = 0;
                    for (int i = Math.Max(0, x - radius); i <= Math.Min(columns - 1, x + radius); i++)
                    {
                        max = Math.Max(max, values[y * columns + i]);
                    }

                    horizontal[y * columns + x] = max;
                }
            }

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    byte max = 0;
                    for (int i = Math.Max(0, y - radius); i <= Math.Min(rows - 1, y + radius); i++)
                    {
                        max = Math.Max(max, horizontal[i * columns + x]);
                    }

                    result[y * columns + x] = max;
                }
            }

            return result;
        }
    }
}
