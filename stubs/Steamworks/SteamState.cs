// Stand-in for Steamworks.NET's Callback<T> (Create registers a handler, Dispose removes it), and,
// not part of Steamworks, SteamState: the host-facing state that the Steamworks stand-ins answer
// from (whether Steam runs, the user is logged on and the overlay is enabled; persona names,
// relationships and avatars by Steam id; lobby data) and the methods that raise callbacks to every
// registered handler (an exception in one is logged and the rest run). The helpers raise only while
// Running; Raise always delivers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public static class SteamState
    {
        private static readonly Dictionary<ulong, int> AvatarHandles = new Dictionary<ulong, int>();
        private static int _lastImage;

        public static bool Running { get; set; }

        public static bool LoggedOn { get; set; }

        public static bool OverlayEnabled { get; set; }

        private static bool OverlayActive { get; set; }

        public static Dictionary<ulong, string> PersonaNames { get; } = new Dictionary<ulong, string>();

        public static Dictionary<ulong, EFriendRelationship> Relationships { get; } = new Dictionary<ulong, EFriendRelationship>();

        // Lobby metadata by (lobby Steam id, key).
        public static Dictionary<(ulong Lobby, string Key), string> LobbyData { get; } = new Dictionary<(ulong, string), string>();

        // Every dialog that ActivateGameOverlayToUser opened, in order.
        public static List<(string Dialog, CSteamID SteamId)> OverlayRequests { get; } = new List<(string, CSteamID)>();

        internal static Dictionary<int, (int Width, int Height, byte[] Rgba)> Images { get; } = new Dictionary<int, (int, int, byte[])>();

        // Hands the callback to every registered Callback<T>.
        public static void Raise<T>(T param) => Callback<T>.Dispatch(param);

        // Steam learns (or changes) a user's name: PersonaStateChange_t with the name flag.
        public static void SetPersonaName(ulong steamId, string name)
        {
            PersonaNames[steamId] = name;
            RaisePersonaChange(steamId, EPersonaChange.k_EPersonaChangeName);
        }

        // The user's avatar is being fetched: GetLargeFriendAvatar gives -1 until SetAvatar.
        public static void SetAvatarLoading(ulong steamId)
        {
            RemoveAvatar(steamId);
            AvatarHandles[steamId] = -1;
        }

        // Gives the user an avatar (RGBA, 4 bytes a pixel) under a new image handle, which is
        // returned; AvatarImageLoaded_t and PersonaStateChange_t with the avatar flag follow.
        public static int SetAvatar(ulong steamId, int width, int height, byte[] rgba)
        {
            if (width <= 0 || height <= 0 || rgba == null || rgba.Length != width * height * 4)
            {
                throw new ArgumentException("An avatar needs a positive size and width * height * 4 bytes.");
            }

            RemoveAvatar(steamId);
            int image = ++_lastImage;
            Images[image] = (width, height, (byte[])rgba.Clone());
            AvatarHandles[steamId] = image;
            if (Running)
            {
                Raise(new AvatarImageLoaded_t { m_steamID = new CSteamID(steamId) });
            }

            RaisePersonaChange(steamId, EPersonaChange.k_EPersonaChangeAvatar);
            return image;
        }

        // The user has no avatar any more: GetLargeFriendAvatar gives 0.
        private static void RemoveAvatar(ulong steamId)
        {
            if (AvatarHandles.Remove(steamId, out int image))
            {
                Images.Remove(image);
            }
        }

        // The user closes the open overlay: GameOverlayActivated_t with m_bActive 0.
        public static void CloseOverlay()
        {
            if (OverlayActive)
            {
                SetOverlayActive(false);
            }
        }

        // Back to nothing known and Steam not running; registered callbacks stay with their owners.
        public static void Reset()
        {
            Running = LoggedOn = OverlayEnabled = OverlayActive = false;
            PersonaNames.Clear();
            Relationships.Clear();
            LobbyData.Clear();
            OverlayRequests.Clear();
            AvatarHandles.Clear();
            Images.Clear();
        }

        internal static int GetAvatarHandle(ulong steamId) => AvatarHandles.TryGetValue(steamId, out int image) ? image : 0;

        internal static void SetOverlayActive(bool active)
        {
            OverlayActive = active;
            if (Running)
            {
                Raise(new GameOverlayActivated_t { m_bActive = (byte)(active ? 1 : 0) });
            }
        }

        private static void RaisePersonaChange(ulong steamId, EPersonaChange flags)
        {
            if (Running)
            {
                Raise(new PersonaStateChange_t { m_ulSteamID = steamId, m_nChangeFlags = flags });
            }
        }
    }

    public sealed class Callback<T> : IDisposable
    {
        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func ?? throw new ArgumentNullException(nameof(func));
        }

        public delegate void DispatchDelegate(T param);

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            Registered.Add(callback);
            return callback;
        }

        public void Dispose() => Registered.Remove(this);

        // Calls each handler registered now, unless an earlier one disposed it.
        internal static void Dispatch(T param)
        {
            foreach (Callback<T> handler in Registered.ToArray())
            {
                try
                {
                    if (Registered.Contains(handler))
                    {
                        handler._func(param);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }
}
