/*
 * Holds one file's bytes together with its name, uploader and time. It is tied to any kind of
 * object through ObjectId plus ObjectTypeName rather than through a typed reference.
 */
using System;

namespace BRIRAVIK.Data
{
    public class Attachment
    {
        public System.Guid Id { get; set; }
        public System.Guid ObjectId { get; set; }
        public string ObjectTypeName { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public string Username { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}
