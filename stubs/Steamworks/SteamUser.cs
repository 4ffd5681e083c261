// Stand-in for Steamworks.NET (see README): SteamUser, one fixed local user.
namespace Steamworks
{
    public static class SteamUser
    {
        // An individual account in the public universe; account number 1.
        static readonly CSteamID local = new CSteamID(0x0110000100000001UL);

        public static CSteamID GetSteamID()
        {
            return local;
        }
    }
}
