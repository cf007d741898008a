// Stand-in for Steamworks.NET's SteamAPI, SteamUser, SteamFriends, SteamUtils and
// SteamMatchmaking: each call answers from SteamState, which the host sets. While Steam is not
// running they answer as if nothing were known.
using System;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool IsSteamRunning() => SteamState.Running;
    }

    public static class SteamUser
    {
        public static bool BLoggedOn() => SteamState.Running && SteamState.LoggedOn;
    }

    public static class SteamFriends
    {
        // The name Steam knows for the user, "[unknown]" when it knows none.
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return !SteamState.Running ? ""
                : SteamState.PersonaNames.TryGetValue(steamIDFriend.m_SteamID, out string name) ? name : "[unknown]";
        }

        // True when Steam has to fetch the name (or a loading avatar, unless only the name is wanted);
        // PersonaStateChange_t follows when the host provides it (SteamState.SetPersonaName, SetAvatar).
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            return SteamState.Running && (!SteamState.PersonaNames.ContainsKey(steamIDUser.m_SteamID)
                || (!bRequireNameOnly && SteamState.GetAvatarHandle(steamIDUser.m_SteamID) == -1));
        }

        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
        {
            return SteamState.Running && SteamState.Relationships.TryGetValue(steamIDFriend.m_SteamID, out EFriendRelationship relationship)
                ? relationship
                : EFriendRelationship.k_EFriendRelationshipNone;
        }

        // An image handle for SteamUtils: -1 while the avatar is loading, 0 when there is none.
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend) =>
            SteamState.Running ? SteamState.GetAvatarHandle(steamIDFriend.m_SteamID) : 0;

        // With the overlay enabled: recorded in SteamState.OverlayRequests, and the overlay opens
        // (GameOverlayActivated_t with m_bActive 1).
        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID)
        {
            if (SteamUtils.IsOverlayEnabled())
            {
                SteamState.OverlayRequests.Add((pchDialog, steamID));
                SteamState.SetOverlayActive(true);
            }
        }
    }

    public static class SteamUtils
    {
        public static bool IsOverlayEnabled() => SteamState.Running && SteamState.OverlayEnabled;

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            var image = (Width: 0, Height: 0, Rgba: (byte[])null);
            bool found = SteamState.Running && SteamState.Images.TryGetValue(iImage, out image);
            pnWidth = (uint)image.Width;
            pnHeight = (uint)image.Height;
            return found;
        }

        // Copies the image's RGBA bytes; false when the handle is unknown or the buffer too small.
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            if (!SteamState.Running || pubDest == null || !SteamState.Images.TryGetValue(iImage, out var image)
                || nDestBufferSize < image.Rgba.Length || pubDest.Length < image.Rgba.Length)
            {
                return false;
            }

            Array.Copy(image.Rgba, pubDest, image.Rgba.Length);
            return true;
        }
    }

    public static class SteamMatchmaking
    {
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return SteamState.Running && SteamState.LobbyData.TryGetValue((steamIDLobby.m_SteamID, pchKey), out string value)
                ? value ?? ""
                : "";
        }
    }
}
