namespace gardeVik.Common.Web
{
    /// <summary>
    /// A file attachment made from text contents, sent as UTF-8
    /// </summary>
    public class FileAttachment : IMultipartFile
    {
        public string FileName { get; }

        public string ContentType { get; }

        public byte[] Data { get; }

        /// <summary>
        /// Initializes a new instance of the FileAttachment class
        /// </summary>
        public FileAttachment(string fileName, string contents, string contentType)
        {
            FileName = fileName;
            ContentType = contentType;
            Data = System.Text.Encoding.UTF8.GetBytes(contents ?? string.Empty);
        }
    }
}
