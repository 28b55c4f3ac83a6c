namespace gardeVik.Common.Web
{
    /// <summary>
    /// A file sent as one part of a multipart request
    /// </summary>
    public interface IMultipartFile
    {
        /// <summary>
        /// Gets the file name, with its extension
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Gets the MIME type of the contents
        /// </summary>
        string ContentType { get; }

        /// <summary>
        /// Gets the contents
        /// </summary>
        byte[] Data { get; }
    }
}
