/*
 * Carries one chat message as a flat property bag with no logic of its own. System.Text.Json
 * attributes decide which properties are left out when it is written. Outside code sets and reads
 * every value, and nothing here ties related fields together, such as the several file paths and
 * blob fields or the two deletion flags.
 */
using System.Text.Json.Serialization;
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class MessageDto
    {
        /// <summary>
        /// id is an int here, while MessageUpdateModel carries id as a string, so copying between
        /// the two needs a conversion.
        /// </summary>
        public int id { get; set; }
        public string conversationId { get; set; }
        public string content { get; set; }
        /// <summary>
        /// Time fields are mixed: these are strings, while lastDelivered, sentTime, deliveredTime
        /// and imageBlobSavedAt are longs, so no single format covers every time field.
        /// </summary>
        public string bubbleMessageAddedTime { get; set; }
        public string duration { get; set; }
        public string imageMetaData { get; set; }
        public string created { get; set; }
        public string messageType { get; set; }
        /// <summary>
        /// Nullable bools and numbers stay null until assigned, so a missing value can be told
        /// apart from false or zero. The non-nullable ones read false or 0 instead.
        /// </summary>
        public int? renderTime { get; set; }
        public bool? isMine { get; set; }
        public string metaData { get; set; }
        public string time { get; set; }
        public string type { get; set; }
        public string user { get; set; }
        public bool? isMediaUploaded { get; set; }
        public string isMessageFor { get; set; }
        public bool? isBubbleMsgSeen { get; set; }
        public bool? isMsgSent { get; set; }
        public long? lastDelivered { get; set; }
        /// <summary>
        /// isBubbleTimerFinished and isDecryptionFailed are ints rather than bools, so they can
        /// hold values other than 0 and 1.
        /// </summary>
        public int? isBubbleTimerFinished { get; set; }
        public bool? isMediaDownloaded { get; set; }
        public bool? isMessageDelivered { get; set; }
        public bool isMsgDeleted { get; set; }
        public bool isDeleted { get; set; }
        public bool isRepliedMessageDeleted { get; set; }
        public bool isRepliedBubbleMessageSeen { get; set; }
        public int mediaProgress { get; set; }
        public string remainingDeliveredTo { get; set; }
        public string mediaHash { get; set; }
        public bool? isLastMessageSent { get; set; }
        public bool? isLastMessageDelivered { get; set; }
        public int isDecryptionFailed { get; set; }
        public bool isMediaUploadingFailed { get; set; }
        public string reactions { get; set; }
        public bool allowDownload { get; set; }
        public bool edited { get; set; }
        public bool isMediaDownloading { get; set; }
        public long? sentTime { get; set; }
        public long? deliveredTime { get; set; }
        public bool? myOwnSyncMessage { get; set; }
        public string imgPath { get; set; }
        public string videoFilePath { get; set; }
        public string voiceFilePath { get; set; }
        public string filePath { get; set; }
        public string imageBlobId { get; set; }
        public string imageBlobMime { get; set; }
        public long? imageBlobSavedAt { get; set; }
        public string imageBlob { get; set; }
        public bool hasLocalImage { get; set; }
        public string audioBlob { get; set; }
        public string audioBlobId { get; set; }
        public bool hasLocalAudio { get; set; }
        public string docBlob { get; set; }
        public string pdfBlobId { get; set; }
        public bool hasLocalPdf { get; set; }
        public string fileName { get; set; }
        public bool isVideoDownloadingAvailable { get; set; }
        public bool isVideoDownloaded { get; set; }
        public string videoCaption { get; set; }
        public string imgCaption { get; set; }
        public string documentCaption { get; set; }

        /// <summary>
        /// WhenWritingNull drops this property from the output JSON while it is null; an empty
        /// string is still written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string messageDeliveryReport { get; set; }

        public string thumbnailBlob { get; set; }
        /// <summary>
        /// These initializers assign false, which is already the bool default, so a new instance
        /// behaves the same with or without them.
        /// </summary>
        public bool hideCallBannerMessage { get; set; } = false;
        public string groupId { get; set; }
        public bool isFavorite { get; set; } = false;
        public bool isErased { get; set; } = false;
        public string metaDataForDelete { get; set; }

        /// <summary>
        /// WhenWritingDefault leaves these two bools out of the JSON while they are false and
        /// writes them only once they are true, so a reader of the output must treat a missing key
        /// as false.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool viewOnceOpened { get; set; } = false;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool viewOnceOpenedByFriend { get; set; } = false;
    }
}
