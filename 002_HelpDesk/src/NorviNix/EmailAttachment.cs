/*
 * Holds one email attachment's file name, raw bytes and content ID.
 */
using System;

namespace NorviNix
{
    public class EmailAttachment
    {
        public String FileName { get; set; }
        public byte[] FileData { get; set; }
        public String ContentId { get; set; }
    }
}
