/*
 * Stores an output folder and two dataset paths, then hands them to LchConverter when Generate
 * runs. The converter receives the first dataset's directory, both datasets as full paths
 * (relative ones are resolved against the current directory), and the output path unchanged.
 */
using System.IO;

namespace Selvera.Destiny.LchConversion
{
    public class ImageGenerator
    {
        public string OutputPath { get; set; }
        public string Dataset { get; set; }
        public string DatasetLab { get; set; }

        public ImageGenerator(string path,string datasetName, string datasetXYZName)
        {
            OutputPath = path;
            Dataset = datasetName;
            DatasetLab = datasetXYZName;
        }
        public void Generate()
        {
            var generator = new LchConverter(Path.GetDirectoryName(Dataset), Path.GetFullPath(Dataset), Path.GetFullPath(DatasetLab), OutputPath);
            generator.GenerateHuesChromasXYZ();
        }
    }
}
