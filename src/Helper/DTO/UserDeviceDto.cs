/*
 * Describes one device record for a user. Every time is held as a string, and the key values
 * publicKey and sharedSecretKey are plain string properties.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class UserDeviceDto
    {
        public int id { get; set; }
        public string deviceName { get; set; }
        public string deviceModal { get; set; }
        public string deviceUdid { get; set; }
        public string deviceToken { get; set; }
        public string deviceChannel { get; set; }
        public string deviceFor { get; set; }
        public string osVersion { get; set; }
        public string loginTime { get; set; }
        public string publicKey { get; set; }
        /// <summary>
        /// isPrimary is a plain bool, so a record where it was never set reads as not primary.
        /// </summary>
        public bool isPrimary { get; set; }
        public string dateAdded { get; set; }
        public string dateUpdated { get; set; }
        public string sharedSecretKey { get; set; }
    }
}
