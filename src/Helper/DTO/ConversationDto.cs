/*
 * Carries one chat or group conversation record in a flat shape: chat identity and membership,
 * group metadata and keys, mute, pin, lock and theme settings, and request lists. Collections such
 * as users, admins or pendingRequests are each held as a single string, and this class does
 * nothing to parse or check them.
 */
namespace BrameNex.Helper.DTO
{
    public class ConversationDto
    {
        /// <summary>
        /// chatId, pushId and offlineLockedBy are non-nullable strings with no initializer, so a
        /// new instance holds null in them until they are set.
        /// </summary>
        public string chatId { get; set; }
        public string? chatContainIDs { get; set; }
        public string? isChatFor { get; set; }
        public string? creator { get; set; }
        public string? isDeleted { get; set; }
        public string? isFriends { get; set; }
        public bool? isGroup { get; set; }
        public string? isSpam { get; set; }
        public string? users { get; set; }
        public string? created { get; set; }
        public string? updated { get; set; }
        public int? updatedCount { get; set; }
        public bool? isInFriendsSpam { get; set; }
        public string? groupName { get; set; }
        public string? groupDescription { get; set; }
        public string? publicKey { get; set; }
        public string? privateKey { get; set; }
        public string? imageUrl { get; set; }
        public string? groupImage { get; set; }
        public string? sKeyGroupImage { get; set; }
        public string? sharedKey { get; set; }
        public string? groupId { get; set; }
        public string? messageId { get; set; }
        public string? rejectedUsers { get; set; }
        public string? admin { get; set; }
        public string? admins { get; set; }
        public string? leftUsers { get; set; }
        /// <summary>
        /// Non-nullable members such as bubbleMessageTimer, mutedDuration, isMuted and isPinned
        /// default to 0 or false when never set, unlike the nullable fields, which stay null.
        /// </summary>
        public int bubbleMessageTimer { get; set; }
        public string? mutedAt { get; set; }
        public int mutedDuration { get; set; }
        public bool isMuted { get; set; }
        public bool isPinned { get; set; }
        public string pushId { get; set; }
        public bool offlineLocked { get; set; }
        public string offlineLockedBy { get; set; }
        public string? inviteLink { get; set; }
        public string? pendingRequests { get; set; }
        public string? rejectedRequests { get; set; }
        public string? whoCanPost { get; set; }
        public string? invitedAdmins { get; set; }
        public string? removedRequests { get; set; }
        public string? groupParticipants { get; set; }
        public string? groupThemeKey { get; set; }
        public string? backgroundWeb { get; set; }
        public bool isPublicGroup { get; set; }
        public bool isFavorite { get; set; }
        public string? chatLockedFor { get; set; }
        public string? enableChatLock { get; set; }
        public string? blockUponSsFor { get; set; }
        public string? ssUnblockRequestFor { get; set; }
        /// <summary>
        /// messageCount is nullable, so an unknown count stays distinct from zero.
        /// </summary>
        public int? messageCount { get; set; }
    }

}
