/*
 * Holds an attachment's name and its raw bytes, both set only through the constructor.
 */
namespace crs.Helpers
{
    public class AttachmentInfo
    {
        public AttachmentInfo(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }
    }
}
