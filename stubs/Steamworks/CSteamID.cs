// Stand-in for Steamworks.NET's CSteamID, the Steam enums and the callback structs that src reads:
// the 64-bit id holds the account id (bits 0-31), instance (32-51), account type (52-55) and
// universe (56-63), and IsValid applies Steam's rules for each account type.
using System;

namespace Steamworks
{
    public enum EUniverse
    {
        k_EUniverseInvalid = 0,
        k_EUniversePublic = 1,
        k_EUniverseMax = 5,
    }

    public enum EAccountType
    {
        k_EAccountTypeInvalid = 0,
        k_EAccountTypeIndividual = 1,
        k_EAccountTypeGameServer = 3,
        k_EAccountTypeClan = 7,
        k_EAccountTypeMax = 11,
    }

    public enum EFriendRelationship
    {
        k_EFriendRelationshipNone = 0,
        k_EFriendRelationshipBlocked = 1,
        k_EFriendRelationshipRequestRecipient = 2,
        k_EFriendRelationshipFriend = 3,
        k_EFriendRelationshipRequestInitiator = 4,
        k_EFriendRelationshipIgnored = 5,
        k_EFriendRelationshipIgnoredFriend = 6,
        k_EFriendRelationshipSuggested_DEPRECATED = 7,
        k_EFriendRelationshipMax = 8,
    }

    [Flags]
    public enum EPersonaChange
    {
        k_EPersonaChangeName = 0x0001,
        k_EPersonaChangeAvatar = 0x0040,
    }

    public struct PersonaStateChange_t
    {
        public ulong m_ulSteamID;
        public EPersonaChange m_nChangeFlags;
    }

    public struct AvatarImageLoaded_t
    {
        public CSteamID m_steamID;
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    [Serializable]
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        private uint GetAccountID() => (uint)(m_SteamID & 0xFFFFFFFFUL);

        private uint GetUnAccountInstance() => (uint)((m_SteamID >> 32) & 0xFFFFFUL);

        public EAccountType GetEAccountType() => (EAccountType)((m_SteamID >> 52) & 0xFUL);

        public EUniverse GetEUniverse() => (EUniverse)(m_SteamID >> 56);

        // Type and universe must be real ones; individuals need an account id and an instance of at
        // most 4 (the web instance), clans an account id and instance 0, game servers an account
        // id.
        public bool IsValid()
        {
            EAccountType type = GetEAccountType();
            EUniverse universe = GetEUniverse();
            if (type <= EAccountType.k_EAccountTypeInvalid || type >= EAccountType.k_EAccountTypeMax
                || universe <= EUniverse.k_EUniverseInvalid || universe >= EUniverse.k_EUniverseMax)
            {
                return false;
            }

            return type switch
            {
                EAccountType.k_EAccountTypeIndividual => GetAccountID() != 0 && GetUnAccountInstance() <= 4,
                EAccountType.k_EAccountTypeClan => GetAccountID() != 0 && GetUnAccountInstance() == 0,
                EAccountType.k_EAccountTypeGameServer => GetAccountID() != 0,
                _ => true,
            };
        }

        public override string ToString() => m_SteamID.ToString();
    }
}
