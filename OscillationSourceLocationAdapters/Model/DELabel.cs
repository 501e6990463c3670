using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Gemstone.Numeric;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// A single label used for classification adapters.
    /// </summary>
    public class DELabel
    {
        /// <summary>
        /// Whether this is currently enabled.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// The area name.
        /// </summary>
        public string Area { get; set; }
        /// <summary>
        /// The name (guid) of the source substation.
        /// </summary>
        public string SourceSubstation { get; set; }
        /// <summary>
        /// The name (guid) of the source generator.
        /// </summary>
        public string SourceGenerator { get; set; }
        /// <summary>
        /// The label over all of the time indexes.
        /// </summary>
        public string[] Label { get; set; }

        /// <summary>
        /// Expects at least four fields: the enabled flag, area, substation and generator. All
        /// later fields become Label. Only the exact text "1" counts as enabled.
        /// </summary>
        public DELabel(string[] row)
        {
            Enabled = row[0] == "1";
            Area = row[1];
            SourceSubstation = row[2];
            SourceGenerator = row[3];
            Label = row.Skip(4).ToArray();
        }

        /// <summary>
        /// Loads from a classification file.
        /// </summary>
        /// <param name="filePath">the path for the file.</param>
        /// <returns>labels and indices.</returns>
        public static (List<DELabel> Labels, Matrix<double>) LoadFromClassificationFile(string filePath)
        {
            List<double[]> matrix = new List<double[]>();
            List<DELabel> labels = new List<DELabel>();
            using (StreamReader sr = new StreamReader(filePath))
            {
                int headExtraStrCnt = 0;
                if (!sr.EndOfStream)
                {
                    // The header's column count beyond five, halved, sets how many extra label
                    // columns each row has, e.g. 9 header columns gives 2. A null line yields 0.
                    headExtraStrCnt = (sr.ReadLine()?.Split(",").Length - 5) / 2 ?? 0;
                }
                while (!sr.EndOfStream)
                {
                    string? line = sr.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        string[] row = line.Split(",");
                        // Columns after the first 5 plus the extra count must all parse as
                        // doubles, or double.Parse throws. Parsing uses the current culture.
                        matrix.Add(row.Skip(5 + headExtraStrCnt).Select(double.Parse).ToArray());
                        // Column 0 is skipped; the next 4 plus extra columns feed the DELabel
                        // constructor, so the extras end up in Label.
                        labels.Add(new DELabel(row.Skip(1).Take(4+headExtraStrCnt).ToArray()));
                    }
                }
            }
            // Matrix rows line up one-to-one with Labels because blank lines are skipped for both.
            return (labels, new Matrix<double>(matrix.ToArray()));
        }
    }
    /// <summary>
    /// A label matched from the label classification group.
    /// </summary>
    public class LabelMatch
    {
        /// <summary>
        /// The label/name itself.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The index in the computed DE.
        /// </summary>
        public int IndexDE { get; set; }

        /// <summary>
        /// The index in the label index.
        /// </summary>
        public int IndexLabel { get; set; }
    }
}
