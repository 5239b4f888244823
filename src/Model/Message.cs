/*
 * Declares the shape of one row of the messages table for a mapper that reads DataAnnotations:
 * each property binds to the column named in its Column attribute, MaxLength caps string lengths,
 * and the database fills in Id. The class carries data only and has no methods, so nothing here
 * keeps its many status flags consistent with one another. With nullable annotations disabled,
 * every string property starts as null, and only IsMediaAvailable and IsVisibleInCallLogs start
 * true.
 */
#nullable disable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model
{
    /// <summary>
    /// The Table and Column attributes fix the stored names, so a C# property can be renamed
    /// freely. Editing a Column string, however, points the property at a different column and
    /// breaks reads of existing rows.
    /// </summary>
    [Table("messages")]
    public class Message
    {
        /// <summary>
        /// Identity generation means the database assigns Id on insert, so an unsaved Message keeps
        /// the int default of 0 until the insert runs.
        /// </summary>
        [Key]
        [Column("id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Column("conversationId")]
        [MaxLength(150)]
        public string ConversationId { get; set; }

        /// <summary>
        /// MaxLength caps Content at 5000 characters, the widest limit in this class.
        /// </summary>
        [Column("content")]
        [MaxLength(5000)]
        public string Content { get; set; }

        /// <summary>
        /// Times such as this one, Created and Time are strings capped at 200 or 250 characters.
        /// SentTime, DeliveredTime, LastDelivered and ImageBlobSavedAt are long? instead, so the
        /// two groups cannot be compared without parsing.
        /// </summary>
        [Column("bubbleMessageAddedTime")]
        [MaxLength(200)]
        public string BubbleMessageAddedTime { get; set; }

        [Column("duration")]
        [MaxLength(200)]
        public string Duration { get; set; }

        [Column("imageMetaData")]
        [MaxLength(150)]
        public string ImageMetaData { get; set; }

        [Column("created")]
        [MaxLength(200)]
        public string Created { get; set; }

        [Column("messageType")]
        [MaxLength(45)]
        public string MessageType { get; set; }

        [Column("renderTime")]
        public int? RenderTime { get; set; }

        /// <summary>
        /// IsMine and the other bool? columns have three states, and null means no value was
        /// stored. A test like IsMine == true treats null as false, while reading .Value on null
        /// throws.
        /// </summary>
        [Column("isMine")]
        public bool? IsMine { get; set; }

        [Column("metaData")]
        [MaxLength(250)]
        public string MetaData { get; set; }

        [Column("time")]
        [MaxLength(250)]
        public string Time { get; set; }

        [Column("type")]
        [MaxLength(150)]
        public string Type { get; set; }

        [Column("user")]
        [MaxLength(250)]
        public string User { get; set; }

        [Column("isMediaUploaded")]
        public bool? IsMediaUploaded { get; set; }

        [Column("isMessageFor")]
        [MaxLength(100)]
        public string IsMessageFor { get; set; }

        [Column("isBubbleMsgSeen")]
        public bool? IsBubbleMsgSeen { get; set; }

        [Column("isMsgSent")]
        public bool? IsMsgSent { get; set; }

        [Column("lastDelivered")]
        public long? LastDelivered { get; set; }

        /// <summary>
        /// Despite its name, IsBubbleTimerFinished is an int? and not a bool, so it can hold any
        /// integer or null.
        /// </summary>
        [Column("isBubbleTimerFinished")]
        public int? IsBubbleTimerFinished { get; set; }

        [Column("isMediaDownloaded")]
        public bool? IsMediaDownloaded { get; set; }

        [Column("isMessageDelivered")]
        public bool? IsMessageDelivered { get; set; }

        /// <summary>
        /// IsMsgDeleted and IsDeleted are separate non-nullable columns that are both false until
        /// set, so code that checks one does not see the other.
        /// </summary>
        [Column("isMsgDeleted")]
        public bool IsMsgDeleted { get; set; }

        [Column("isDeleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// MetaDataForDelete has no MaxLength, and neither do RemainingDeliveredTo, Reactions or
        /// the blob columns below, so its length is bounded only by the column type.
        /// </summary>
        [Column("metaDataForDelete")]
        public string MetaDataForDelete { get; set; }

        [Column("isRepliedMessageDeleted")]
        public bool IsRepliedMessageDeleted { get; set; }

        [Column("isRepliedBubbleMessageSeen")]
        public bool IsRepliedBubbleMessageSeen { get; set; }

        [Column("mediaProgress")]
        public int MediaProgress { get; set; }

        [Column("remainingDeliveredTo")]
        public string RemainingDeliveredTo { get; set; }

        [Column("mediaHash")]
        [MaxLength(200)]
        public string MediaHash { get; set; }

        /// <summary>
        /// The initializer makes a Message built in code start with IsMediaAvailable true, while a
        /// row loaded from the table gets whatever value the column holds.
        /// </summary>
        [Column("isMediaAvailable")]
        public bool IsMediaAvailable { get; set; } = true;

        [Column("isLastMessageSent")]
        public bool? IsLastMessageSent { get; set; }

        [Column("isLastMessageDelivered")]
        public bool? IsLastMessageDelivered { get; set; }

        [Column("showDayChangeBanner")]
        public bool? ShowDayChangeBanner { get; set; }

        [Column("isShowGroupUserName")]
        public bool? IsShowGroupUserName { get; set; }

        [Column("isDecryptionFailed")]
        public bool IsDecryptionFailed { get; set; }

        /// <summary>
        /// MessageHeight, MessageWidth and MessageFont are plain ints that cannot be null, so a
        /// size that was never set reads back as 0 rather than null.
        /// </summary>
        [Column("messageHeight")]
        public int MessageHeight { get; set; }

        [Column("messageWidth")]
        public int MessageWidth { get; set; }

        [Column("messageFont")]
        public int MessageFont { get; set; }

        [Column("forceCalculateMessageHeightFlag")]
        public bool ForceCalculateMessageHeightFlag { get; set; }

        [Column("isMediaUploadingFailed")]
        public bool IsMediaUploadingFailed { get; set; }

        [Column("reactions")]
        public string Reactions { get; set; }

        [Column("allowDownload")]
        public bool AllowDownload { get; set; }

        [Column("edited")]
        public bool Edited { get; set; }

        [Column("isMediaDeliveryFailed")]
        public bool IsMediaDeliveryFailed { get; set; }

        [Column("isMediaDownloading")]
        public bool IsMediaDownloading { get; set; }

        [Column("isMediaDecrypted")]
        public bool IsMediaDecrypted { get; set; }

        [Column("isDownloadClicked")]
        public bool IsDownloadClicked { get; set; }

        [Column("isMediaDownloadFailed")]
        public bool IsMediaDownloadFailed { get; set; }

        /// <summary>
        /// IsRepliedMessageEdited is a string, unlike the bool Edited flag, so it is tested by its
        /// content rather than as true or false.
        /// </summary>
        [Column("isRepliedMessageEdited")]
        public string IsRepliedMessageEdited { get; set; }

        [Column("xaveMeta")]
        public string XaveMeta { get; set; }

        [Column("dotBadge")]
        public int? DotBadge { get; set; }

        [Column("sentTime")]
        public long? SentTime { get; set; }

        [Column("deliveredTime")]
        public long? DeliveredTime { get; set; }

        [Column("myOwnSyncMessage")]
        public bool? MyOwnSyncMessage { get; set; }

        [Column("imgPath")]
        [MaxLength(200)]
        public string ImgPath { get; set; }

        [Column("videoFilePath")]
        [MaxLength(200)]
        public string VideoFilePath { get; set; }

        [Column("voiceFilePath")]
        [MaxLength(200)]
        public string VoiceFilePath { get; set; }

        [Column("filePath")]
        [MaxLength(200)]
        public string FilePath { get; set; }

        [Column("imageBlobId")]
        public string ImageBlobId { get; set; }

        [Column("imageBlobMime")]
        public string ImageBlobMime { get; set; }

        [Column("imageBlobSavedAt")]
        public long? ImageBlobSavedAt { get; set; }

        /// <summary>
        /// ImageBlob, AudioBlob, DocBlob and ThumbnailBlob hold their data as uncapped strings,
        /// while the file path columns above stop at 200 characters.
        /// </summary>
        [Column("imageBlob")]
        public string ImageBlob { get; set; }

        /// <summary>
        /// The HasLocalImage and FileName columns keep a leading capital, unlike the camelCase
        /// names elsewhere, and any raw query must spell them that way.
        /// </summary>
        [Column("HasLocalImage")]
        public bool HasLocalImage { get; set; }

        [Column("audioBlob")]
        public string AudioBlob { get; set; }

        [Column("audioBlobId")]
        public string AudioBlobId { get; set; }

        [Column("hasLocalAudio")]
        public bool HasLocalAudio { get; set; }

        [Column("docBlob")]
        public string DocBlob { get; set; }

        [Column("pdfBlobId")]
        public string PdfBlobId { get; set; }

        [Column("hasLocalPdf")]
        public bool HasLocalPdf { get; set; }

        [Column("FileName")]
        public string FileName { get; set; }

        [Column("translatedText")]
        public string TranslatedText { get; set; }

        [Column("isVideoDownloadingAvailable")]
        public bool IsVideoDownloadingAvailable { get; set; }

        [Column("isVideoDownloaded")]
        public bool IsVideoDownloaded { get; set; }

        [Column("videoCaption")]
        public string VideoCaption { get; set; }

        [Column("imgCaption")]
        public string ImgCaption { get; set; }

        [Column("documentCaption")]
        public string DocumentCaption { get; set; }

        [Column("thumbnailBlob")]
        public string ThumbnailBlob { get; set; }

        [Column("phantomMessage")]
        public bool PhantomMessage { get; set; }

        [Column("hideCallBannerMessage")]
        public bool HideCallBannerMessage { get; set; }

        [Column("groupId")]
        public string GroupId { get; set; }

        [Column("isFavorite")]
        public bool IsFavorite { get; set; }

        [Column("isErased")]
        public bool IsErased { get; set; }

        [Column("messageDeliveryReport")]
        public string MessageDeliveryReport { get; set; }

        [Column("viewOnceOpened")]
        public bool ViewOnceOpened { get; set; }

        [Column("viewOnceOpenedByFriend")]
        public bool ViewOnceOpenedByFriend { get; set; }

        /// <summary>
        /// View-once and bubble state: who has opened the media, whether the sender's timer runs,
        /// whether it is closed, and the bubble's time to live (-5 once expired).
        /// </summary>
        [Column("isMediaOpen")]
        public bool? IsMediaOpen { get; set; }

        [Column("isMediaOpenFriend")]
        public bool? IsMediaOpenFriend { get; set; }

        [Column("senderTimer")]
        public bool? SenderTimer { get; set; }

        [Column("isMediaClosed")]
        public bool? IsMediaClosed { get; set; }

        [Column("isResponseRcved")]
        public bool? IsResponseRcved { get; set; }

        [Column("bubbleMessageTtl")]
        public int? BubbleMessageTtl { get; set; }

        /// <summary>
        /// RecDuration is an uncapped string kept apart from the 200-character Duration column.
        /// </summary>
        [Column("recDuration")]
        public string RecDuration { get; set; }

        [Column("playStatus")]
        public bool? PlayStatus { get; set; }

        /// <summary>
        /// Call-log messages show in the call list until hidden for their conversation.
        /// </summary>
        [Column("isVisibleInCallLogs")]
        public bool IsVisibleInCallLogs { get; set; } = true;
    }
}
