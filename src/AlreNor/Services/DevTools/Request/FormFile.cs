namespace AlreNor.Services.DevTools.Request
{
    /// <summary>
    /// A file sent with a request as form data.
    /// </summary>
    public class FormFile
    {
        public byte[] Bytes { get; private set; }
        public string Name { get; private set; }
        public string MimeType { get; private set; }

        public FormFile(byte[] bytes, string name, string mimeType)
        {
            Bytes = bytes;
            Name = name;
            MimeType = mimeType;
        }
    }
}
