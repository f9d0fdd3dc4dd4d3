using System.Globalization;

namespace FeverDetection
{
    /// <summary>
    /// One row of the camera software's CSV file: x1,y1,x2,y2 (the face box), measured temperature,
    /// alarm threshold. Example: 120,80,260,240,38.2,37.5
    /// </summary>
    public class CsvFileData
    {
        public int Coordinate_x1;
        public int Coordinate_y1;
        public int Coordinate_x2;
        public int Coordinate_y2;
        public float Temperature;
        public float AlarmThreshold;
    }

    /// <summary>
    /// Throws when the row does not parse; the caller logs it as a CSV file error.
    /// </summary>
    public class CsvFileDataRow
    {
        public readonly CsvFileData CsvFileData;

        public CsvFileDataRow(string line)
        {
            string[] fields = line.Split(',');
            CsvFileData = new CsvFileData()
            {
                Coordinate_x1 = int.Parse(fields[0], CultureInfo.InvariantCulture),
                Coordinate_y1 = int.Parse(fields[1], CultureInfo.InvariantCulture),
                Coordinate_x2 = int.Parse(fields[2], CultureInfo.InvariantCulture),
                Coordinate_y2 = int.Parse(fields[3], CultureInfo.InvariantCulture),
                Temperature = float.Parse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture),
                AlarmThreshold = float.Parse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture)
            };
        }
    }
}
