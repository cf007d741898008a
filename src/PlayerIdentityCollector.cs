/*
 * Builds and normalises identity records for remote players. CaptureCurrent keeps each non-local
 * player whose Photon custom properties hold a platform string and a numeric user id.
 * TryNormalizeIdentity canonicalises that pair, rewriting "Steam" to "Windows" and other names to
 * their PlatformFamily enum spelling. Steam identities are recognised by TryGetSteamId, which
 * accepts either spelling with a valid public individual Steam id; their names come from
 * Steamworks persona lookups, while other identities use the sanitised Photon nickname. The
 * remaining helpers compare stored records against normalised identities and choose what to
 * display.
 */
using System;
using System.Collections.Generic;
using Peak.Network;
using Portningsbolaget.Platforms;
using Steamworks;

namespace ClimbInfoTracker
{
    internal static class PlayerIdentityCollector
    {
        private const string PlatformFamilyProperty = "PlatformFamily";
        private const string UserIdProperty = "UserID";
        private const string SteamPlatform = "Steam";
        private const string WindowsPlatformFamily = "Windows";
        private const string UnknownSteamName = "[unknown]";

        internal static List<ClimbPlayerInfo> CaptureCurrent()
        {
            List<ClimbPlayerInfo> players = new List<ClimbPlayerInfo>();
            foreach (Player player in PlayerHandler.GetAllPlayers())
            {
                if (TryCapture(player, out ClimbPlayerInfo playerInfo))
                {
                    players.Add(playerInfo);
                }
            }

            return players;
        }

        internal static bool TryCapture(Player player, out ClimbPlayerInfo playerInfo)
        {
            playerInfo = null;
            if (player == null)
            {
                return false;
            }

            Photon.Realtime.Player owner = player.photonView?.Owner;
            // The local player is never recorded, nor is a player without a Photon owner.
            if (owner == null || owner.IsLocal)
            {
                return false;
            }

            // Missing or non-string properties fail the pattern match; on success, platform and
            // userId are overwritten with their normalised forms.
            if (
                owner.CustomProperties[PlatformFamilyProperty] is not string platform
                || owner.CustomProperties[UserIdProperty] is not string userId
                || !TryNormalizeIdentity(platform, userId, out platform, out userId)
            )
            {
                return false;
            }

            playerInfo = new ClimbPlayerInfo
            {
                Platform = platform,
                PlatformUserId = userId,
                DisplayName = CaptureDisplayName(owner, platform, userId),
            };
            return true;
        }

        private static string CaptureDisplayName(
            Photon.Realtime.Player owner,
            string platform,
            string platformUserId
        )
        {
            if (TryGetSteamId(platform, platformUserId, out CSteamID steamId))
            {
                // Yields an empty name without requesting anything when Steam is not running or
                // the user is not logged on.
                if (!SteamAPI.IsSteamRunning() || !SteamUser.BLoggedOn())
                {
                    return "";
                }

                // Fetch the friend's profile persona, not the local account persona.
                string name = SteamFriends.GetFriendPersonaName(steamId);
                // An empty or "[unknown]" persona triggers a name-only information request, and
                // this capture stores "".
                if (IsValidSteamName(name))
                {
                    return name;
                }

                SteamFriends.RequestUserInformation(steamId, bRequireNameOnly: true);
                return "";
            }

            // Whitespace-only nicknames collapse to "".
            string nickName = NetworkingUtilities.Sanitize(owner.NickName ?? "");
            return string.IsNullOrWhiteSpace(nickName) ? "" : nickName;
        }

        internal static bool TryNormalizeIdentity(
            string platformValue,
            string userIdValue,
            out string platform,
            out string platformUserId
        )
        {
            platform = platformValue?.Trim() ?? "";
            platformUserId = "";
            // After trimming, NumberStyles.None rejects signs, inner whitespace and separators,
            // and zero is rejected too. The id is then rewritten in invariant form, so "007"
            // becomes "7".
            if (
                platform.Length == 0
                || !ulong.TryParse(
                    userIdValue?.Trim(),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out ulong numericId
                )
                || numericId == 0
            )
            {
                return false;
            }

            platformUserId = numericId.ToString(
                System.Globalization.CultureInfo.InvariantCulture
            );
            // "Steam" in any casing is accepted only with a valid Steam id, and is then stored as
            // "Windows".
            if (string.Equals(platform, SteamPlatform, StringComparison.OrdinalIgnoreCase))
            {
                // Reuse the valid-ID checks instead of maintaining another large PLATFORM switch.
                if (!TryGetSteamId(platform, platformUserId, out _))
                {
                    return false;
                }

                platform = WindowsPlatformFamily;
            }
            else
            {
                PlatformUtility.PlatformFamily platformFamily;
                // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers that
                // match no member, and UNKNOWN is refused. The stored platform takes the member's
                // own casing.
                if (
                    !Enum.TryParse(platform, true, out platformFamily)
                    || platformFamily == PlatformUtility.PlatformFamily.UNKNOWN
                    || !Enum.IsDefined(typeof(PlatformUtility.PlatformFamily), platformFamily)
                )
                {
                    return false;
                }

                platform = platformFamily.ToString();
            }

            return true;
        }

        internal static bool MatchesIdentity(
            ClimbPlayerInfo player,
            string normalizedPlatform,
            string normalizedUserId
        )
        {
            // The stored record is normalised before comparing, so a legacy "Steam" record matches
            // "Windows" with the same id; the arguments must already be normalised.
            return TryNormalizeIdentity(
                    player.Platform,
                    player.PlatformUserId,
                    out string platform,
                    out string platformUserId
                )
                && string.Equals(
                    platform,
                    normalizedPlatform,
                    StringComparison.OrdinalIgnoreCase
                )
                && string.Equals(
                    platformUserId,
                    normalizedUserId,
                    StringComparison.Ordinal
                );
        }

        internal static string GetDisplayPlatform(ClimbPlayerInfo player)
        {
            // Any record with a valid Steam id, stored as either "Windows" or "Steam", is shown as
            // "Steam".
            return TryGetSteamId(player.Platform, player.PlatformUserId, out _)
                ? SteamPlatform
                : player.Platform;
        }

        internal static string GetValidDisplayName(ClimbPlayerInfo player)
        {
            string displayName = player.DisplayName;
            // Blank names, and "[unknown]" on Steam identities, come back as "".
            return string.IsNullOrWhiteSpace(displayName)
                || (
                    TryGetSteamId(player.Platform, player.PlatformUserId, out _)
                    && !IsValidSteamName(displayName)
                )
                ? ""
                : displayName;
        }

        internal static bool IsLegacySteamIdentity(ClimbPlayerInfo player)
        {
            // True only for records using the "Steam" spelling with a valid Steam id, as opposed
            // to the normalised "Windows" spelling.
            return string.Equals(
                    player.Platform.Trim(),
                    SteamPlatform,
                    StringComparison.OrdinalIgnoreCase
                )
                && TryGetSteamId(player.Platform, player.PlatformUserId, out _);
        }

        internal static bool IsValidSteamName(string displayName)
        {
            return !string.IsNullOrWhiteSpace(displayName)
                && !string.Equals(displayName, UnknownSteamName, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool TryGetSteamId(
            string platform,
            string platformUserId,
            out CSteamID steamId
        )
        {
            steamId = default;
            // Either platform spelling is accepted, so a "Windows" id that is not a valid public
            // individual Steam id counts as non-Steam.
            if (
                (
                    !string.Equals(
                        platform.Trim(),
                        WindowsPlatformFamily,
                        StringComparison.OrdinalIgnoreCase
                    )
                    && !string.Equals(
                        platform.Trim(),
                        SteamPlatform,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                || !ulong.TryParse(
                    platformUserId.Trim(),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out ulong rawId
                )
            )
            {
                return false;
            }

            steamId = new CSteamID(rawId);
            // Group, anonymous or other non-individual accounts, and ids outside the public
            // universe, fail.
            return steamId.IsValid()
                && steamId.GetEUniverse() == EUniverse.k_EUniversePublic
                && steamId.GetEAccountType() == EAccountType.k_EAccountTypeIndividual;
        }
    }
}
