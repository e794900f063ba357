// Stands in for Steamworks.NET (com.rlabrecque.steamworks.net.dll), the Steam sign-in service.
// The signed-in account comes from settings: SR2_STEAM_ID (a 64-bit Steam id) and SR2_STEAM_NAME.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamUser
    {
        /// <summary>A test account's id unless SR2_STEAM_ID names another one.</summary>
        public static CSteamID GetSteamID()
        {
            string id = Environment.GetEnvironmentVariable("SR2_STEAM_ID");
            return new CSteamID { m_SteamID = ulong.TryParse(id, out ulong v) ? v : 76561198000000001UL };
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            string name = Environment.GetEnvironmentVariable("SR2_STEAM_NAME");
            return string.IsNullOrEmpty(name) ? Environment.UserName : name;
        }
    }
}
