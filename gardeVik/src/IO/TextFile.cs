/*
 * Holds plain text as a data file with the txt extension; the string form is Contents exactly, so
 * FromString and ToString do no parsing, and attachments default to text/plain.
 */
namespace gardeVik.IO
{
    public class TextFile : DataFile
    {
        public override string Extension => "txt";

        public string Contents { get; set; }

        /// <summary>Initializes a new instance of the TextFile class.</summary>
        public TextFile(string filename) : base(filename) { }

        public override string ToString()
        {
            return Contents;
        }

        public override void FromString(string text)
        {
            Contents = text;
        }

        public override gardeVik.Common.Web.IMultipartFile ToAttachment(string contentType = null)
        {
            return new gardeVik.Common.Web.FileAttachment($"{Filename}.{Extension}", ToString(),
                !string.IsNullOrEmpty(contentType) ? contentType : "text/plain");
        }
    }
}
