/*
 * Converts an OcrResultModel into a rectangular string matrix. Words within each line are merged
 * into cells by horizontal gap; lines without words become one cell. Cells join rows when their
 * vertical centre lies near a row's average centre. Left edges cluster into columns within 32 px,
 * and each cell goes to its nearest column, with cells sharing a slot joined by spaces. Three
 * formatters turn the matrix into TSV, Markdown or CSV text.
 */
using System.Drawing;
using System.Text;

namespace VelteRix.Prototype.Screenshot.Services;

/// <summary>
/// 无监督自动拆分引擎。
/// 接收 OCR 引擎返回的零散边界框坐标簇，通过空间聚类推断横纵坐标轴，
/// 无需启发式模板即可将图像文字拼合为严格的二维数据行列矩阵。
/// </summary>
public static class TableStructureDetector
{
    /// <summary>
    /// A merged run of words: its joined text and the union of their boxes.
    /// </summary>
    private class DetectedCell
    {
        public string Text { get; set; } = string.Empty;
        public RectangleF Bounds { get; set; }
    }

    /// <summary>
    /// 对 OCR 结果进行空间分析，自适应检测多列布局并输出排版矩阵。
    /// </summary>
    /// <param name="ocrResult">OCR 引擎完整识别结果。</param>
    /// <returns>二维数据矩阵 <c>List&lt;List&lt;string&gt;&gt;</c>。</returns>
    public static List<List<string>> DetectTableMatrix(OcrResultModel ocrResult)
    {
        // A null result or one without lines gives an empty matrix.
        if (ocrResult is null || ocrResult.Lines.Count == 0)
            return new List<List<string>>();

        // 1. 数据收集：展平所有 OCR 文本块，智能拆分微型块
        List<DetectedCell> allCells = new();

        // 我们根据相邻词块之间的距离（阈值），自动将并排的微型块合并为物理单元格。
        foreach (OcrLineModel line in ocrResult.Lines)
        {
            if (line.Words.Count > 0)
            {
                // Words are sorted by left edge, so a run only grows rightward and keeps its
                // starting X.
                List<OcrWordModel> words = line.Words.OrderBy(w => w.BoundingBox.X).ToList();
                StringBuilder currentText = new();
                RectangleF currentBounds = RectangleF.Empty;

                for (int i = 0; i < words.Count; i++)
                {
                    OcrWordModel w = words[i];
                    if (currentText.Length == 0)
                    {
                        currentText.Append(w.Text);
                        currentBounds = w.BoundingBox;
                    }
                    else
                    {
                        // Gap between the next word's left edge and the run's right edge;
                        // overlapping words give a negative gap and always merge.
                        float dx = w.BoundingBox.X - currentBounds.Right;
                        
                        // 计算动态拆分阈值：当前字符宽度估算
                        float charWidthEstimate = currentBounds.Width / Math.Max(1, currentText.Length);
                        // Example: a run "Total" 50 px wide is 10 px per character, so the
                        // threshold is max(18, 25)=25; a gap of 20 merges and 30 starts a new
                        // cell. Inserted spaces count toward the length.
                        if (dx <= Math.Max(18f, charWidthEstimate * 2.5f))
                        {
                            currentText.Append(" ").Append(w.Text);
                            // Union box: X stays at the run start, top takes the minimum, and
                            // right and bottom take the maximum.
                            currentBounds = new RectangleF(currentBounds.X, Math.Min(currentBounds.Top, w.BoundingBox.Top), Math.Max(currentBounds.Right, w.BoundingBox.Right) - currentBounds.X, Math.Max(currentBounds.Bottom, w.BoundingBox.Bottom) - Math.Min(currentBounds.Top, w.BoundingBox.Top));
                        }
                        else
                        {
                            allCells.Add(new DetectedCell { Text = currentText.ToString().Trim(), Bounds = currentBounds });
                            currentText.Clear();
                            currentText.Append(w.Text);
                            currentBounds = w.BoundingBox;
                        }
                    }
                }
                // Flushes the last run of the line.
                if (currentText.Length > 0)
                {
                    allCells.Add(new DetectedCell { Text = currentText.ToString().Trim(), Bounds = currentBounds });
                }
            }
            else
            {
                // Lines without words become one cell from the line's own text and box.
                allCells.Add(new DetectedCell { Text = line.Text.Trim(), Bounds = line.BoundingBox });
            }
        }

        if (allCells.Count == 0)
            return new List<List<string>>();

        // 2. 空间聚类：按照垂直空间中心坐标将文本块分割为多行
        allCells = allCells.OrderBy(c => c.Bounds.Y).ThenBy(c => c.Bounds.X).ToList();

        List<List<DetectedCell>> rows = new();
        foreach (DetectedCell cell in allCells)
        {
            float centerY = cell.Bounds.Y + cell.Bounds.Height / 2f;
            // tolerance 放宽到行高的 65%：某些截屏里单元格的文字重心明显偏离行中心，
            // 较紧的容差会把同一行拆成两行，造成一行漏列一行多列。
            float tolerance = Math.Max(10f, cell.Bounds.Height * 0.65f);

            List<DetectedCell>? matchedRow = null;
            foreach (List<DetectedCell> existingRow in rows)
            {
                // A row's centre is the average of its members at this moment, so it drifts as
                // cells join; the first row within tolerance wins, not the nearest. Example: a 20
                // px cell gets tolerance 13, and a 10 px cell gets the 10 px floor.
                float rowCenterY = existingRow.Average(c => c.Bounds.Y + c.Bounds.Height / 2f);
                if (Math.Abs(centerY - rowCenterY) <= tolerance)
                {
                    matchedRow = existingRow;
                    break;
                }
            }

            if (matchedRow != null)
            {
                matchedRow.Add(cell);
            }
            else
            {
                rows.Add(new List<DetectedCell> { cell });
            }
        }

        // 3. 行内排序：按左到右排列单元格
        foreach (List<DetectedCell> row in rows)
        {
            row.Sort((a, b) => a.Bounds.X.CompareTo(b.Bounds.X));
        }

        // 4. 全局列聚类：收集所有候选列起点并合并相近的坐标
        List<float> rawColXs = allCells.Select(c => c.Bounds.X).OrderBy(x => x).ToList();

        // 列聚合容差放宽到 32px：同一竖列的单元格 X 漂移常超过 20px，
        // 容差过紧会把一列拆成多列，导致数据列与表头列错位。
        List<float> colCenters = new();
        foreach (float x in rawColXs)
        {
            int bestMatch = -1;
            for (int i = 0; i < colCenters.Count; i++)
            {
                if (Math.Abs(x - colCenters[i]) <= 32f)
                {
                    bestMatch = i;
                    break;
                }
            }

            if (bestMatch >= 0)
            {
                // The centre moves to the midpoint with the new value, not the mean of all
                // members: centre 100 and x 120 give 110, then x 140 gives 125.
                colCenters[bestMatch] = (colCenters[bestMatch] + x) / 2f;
            }
            else
            {
                colCenters.Add(x);
            }
        }
        // Sorted so column indexes run left to right.
        colCenters.Sort();

        int numCols = Math.Max(1, colCenters.Count);

        // 5. 矩阵构建阶段：按行输出并与全局列起点对齐
        List<List<string>> matrix = new();
        foreach (List<DetectedCell> row in rows)
        {
            // Every row gets numCols empty slots, so all rows have the same width.
            string[] rowData = new string[numCols];
            for (int i = 0; i < numCols; i++) rowData[i] = string.Empty;

            foreach (DetectedCell cell in row)
            {
                int bestColIndex = 0;
                float minDiff = float.MaxValue;
                for (int i = 0; i < numCols; i++)
                {
                    // Nearest column by left-edge distance; on a tie the strict less-than keeps
                    // the lower index.
                    float diff = Math.Abs(cell.Bounds.X - colCenters[i]);
                    if (diff < minDiff)
                    {
                        minDiff = diff;
                        bestColIndex = i;
                    }
                }

                if (string.IsNullOrEmpty(rowData[bestColIndex]))
                {
                    rowData[bestColIndex] = cell.Text;
                }
                else
                {
                    // A second cell in the same slot is appended after a space, in left-to-right
                    // order.
                    rowData[bestColIndex] += " " + cell.Text;
                }
            }

            matrix.Add(rowData.ToList());
        }

        return matrix;
    }

    /// <summary>将二维矩阵转换为纯列表格式（Tab 分隔）。</summary>
    public static string ToTsv(List<List<string>> matrix)
    {
        StringBuilder sb = new();
        foreach (List<string> row in matrix)
        {
            sb.AppendLine(string.Join("\t", row));
        }
        // TrimEnd strips trailing whitespace, including the final line break.
        return sb.ToString().TrimEnd();
    }

    /// <summary>将二维矩阵转换为标准 Markdown 表格。</summary>
    public static string ToMarkdownTable(List<List<string>> matrix)
    {
        if (matrix.Count == 0) return string.Empty;

        StringBuilder sb = new();
        // Width comes from the widest row, and shorter rows are padded with empty cells.
        int cols = matrix.Max(r => r.Count);

        // 1. 表头
        List<string> header = matrix[0];
        sb.Append("|");
        for (int i = 0; i < cols; i++)
        {
            string cell = i < header.Count ? header[i] : "";
            // Pipes are escaped with a backslash so they do not split cells.
            sb.Append(" ").Append(cell.Replace("|", "\\|")).Append(" |");
        }
        sb.AppendLine();

        // 2. 分隔线
        sb.Append("|");
        for (int i = 0; i < cols; i++)
        {
            sb.Append("---|");
        }
        sb.AppendLine();

        // 3. 数据区
        for (int j = 1; j < matrix.Count; j++)
        {
            List<string> row = matrix[j];
            sb.Append("|");
            for (int i = 0; i < cols; i++)
            {
                string cell = i < row.Count ? row[i] : "";
                sb.Append(" ").Append(cell.Replace("|", "\\|")).Append(" |");
            }
            sb.AppendLine();
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>将二维矩阵转换为标准 CSV 格式（逗号分隔，含字段转义）。</summary>
    public static string ToCsv(List<List<string>> matrix)
    {
        StringBuilder sb = new();
        foreach (List<string> row in matrix)
        {
            IEnumerable<string> escapedCells = row.Select(cell =>
            {
                // Cells holding a comma, quote, CR or LF are quoted, with inner quotes doubled:
                // a"b becomes "a""b".
                if (cell.Contains(",") || cell.Contains("\"") || cell.Contains("\n") || cell.Contains("\r"))
                {
                    return "\"" + cell.Replace("\"", "\"\"") + "\"";
                }
                return cell;
            });
            sb.AppendLine(string.Join(",", escapedCells));
        }
        return sb.ToString().TrimEnd();
    }
}
