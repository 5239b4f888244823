/*
 * Carries one friend's record as seen by the current user: identity, alias and contact details,
 * public and secret keys, device token, block and friendship state, allow and hide settings, and
 * subscription and app details, with dates kept as strings.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;


namespace BrameNex.Helper.DTO
{
    public class FriendDto
    {
        /// <summary>
        /// The allow settings are strings rather than bools, so no true/false form is enforced
        /// here.
        /// </summary>
        public string? allowCalls { get; set; }

        public string? allowMessages { get; set; }

        public string? allowVideoCalls { get; set; }

        public string? allowVoiceNotes { get; set; }

        public string? allowGroupsInvitation { get; set; }

        public string? deviceToken { get; set; }

        public bool? imHisFriend { get; set; }

        public string? imageUrl { get; set; }

        public bool? isBlockedByFriend { get; set; }

        public bool? isBlockedByMe { get; set; }

        public string? publicKey { get; set; }

        public string? userAlias { get; set; }

        public string? userName { get; set; }

        public string? userNumber { get; set; }

        public string? whatsMyName { get; set; }

        public string? secretKey { get; set; }

        public string? dateModified { get; set; }

        public bool? isInMyContacts { get; set; }
        public bool isSubscribed { get; set; }
        public string? expiryDate { get; set; }
        public string? color { get; set; }
        public string? appVersion { get; set; }
        public bool hideDS { get; set; }
        public bool hideX { get; set; }
        public string? callingMedium { get; set; }
        public bool hideSubsStatus { get; set; }
        public bool hideLastSeen { get; set; }
        /// <summary>
        /// These three flags are nullable ints, unlike the bool flags above, so null, zero and any
        /// other integer are all possible values.
        /// </summary>
        public int? blockUponSsEnabled { get; set; }
        public int? ssBlockEnabled { get; set; }
        public int? isFavorite { get; set; }
    }
}
