// Stand-in for Steamworks.NET (see README): the result and callback structs src/ receives or declares.
namespace Steamworks
{
    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
        public uint m_unNumResultsReturned;
        public uint m_unTotalMatchingResults;
    }

    public struct SteamUGCDetails_t
    {
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
    }

    public struct ItemInstalled_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
    }

    // Declared by MultiplayerManager; with no Steam network here they never arrive on their own.
    public struct GameRichPresenceJoinRequested_t
    {
    }

    public struct GameLobbyJoinRequested_t
    {
    }

    public struct P2PSessionRequest_t
    {
    }

    public struct P2PSessionConnectFail_t
    {
    }

    public struct LobbyCreated_t
    {
    }

    public struct LobbyEnter_t
    {
    }
}
