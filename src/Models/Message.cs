/*
 * Holds a command message's sender, recipient, command name and payload, where ContentData carries
 * three video-loop strings for an update.
 */
namespace subscribe.Models
{
    public class Message
    {
        public string from { get; set; }
        public string to { get; set; }
        public string command { get; set; }
        public ContentData data { get; set; }
        public string dataString { get; set; }
    }

    public class ContentData
    {
        public string motionVideoLoop { get; set; }
        public string stillVideoLoop { get; set; }
        public string audioVideoLoop { get; set; }
    }
}
