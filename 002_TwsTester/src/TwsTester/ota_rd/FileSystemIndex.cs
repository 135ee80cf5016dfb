namespace TwsTester.ota_rd
{
    public class FileSystemIndex
    {
        /// <summary>
        /// The image at a file-system table index (0-31): ImageName values are those indexes.
        /// </summary>
        public static FileSystemTable.ImageName getImageName(byte fileIndex)
        {
            return (FileSystemTable.ImageName)fileIndex;
        }
    }
}
