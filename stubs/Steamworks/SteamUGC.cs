// Stand-in for Steamworks.NET (see README): SteamUGC, the Workshop, kept in a local folder (STEAM_WORKSHOP_DIR).
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public static class SteamUGC
    {
        const int ResultsPerPage = 50;

        sealed class Update
        {
            public ulong item;
            public string title;
            public List<string> tags;
            public string metadata;
            public string content;
            public string preview;
        }

        sealed class Query
        {
            public uint account;
            public uint app;
            public uint page;
            public bool returnMetadata;
            public List<WorkshopItem> results;
        }

        static readonly object gate = new object();
        static ulong lastHandle;
        static readonly Dictionary<ulong, Update> updates = new Dictionary<ulong, Update>();
        static readonly Dictionary<ulong, Query> queries = new Dictionary<ulong, Query>();

        // Host: the Workshop folder; unset, it is $STEAM_WORKSHOP_DIR or a folder under the temp path.
        public static string WorkshopDir
        {
            get { return WorkshopFolder.Root; }
            set { WorkshopFolder.Root = value; }
        }

        /// <summary>
        /// The file type argument is ignored in this stub, while Steam uses it to set what kind of
        /// item is created.
        /// </summary>
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            CreateItemResult_t result = new CreateItemResult_t();
            lock (gate)
            {
                try
                {
                    List<ulong> ids = WorkshopFolder.ItemIds();
                    WorkshopItem item = new WorkshopItem();
                    // Unlike Steam, which assigns the new id on its servers, the id here is one
                    // more than the highest numbered item folder, or 1 when there are none.
                    item.id = ids.Count > 0 ? ids[ids.Count - 1] + 1 : 1;
                    item.app = nConsumerAppId.m_AppId;
                    item.owner = SteamUser.GetSteamID().GetAccountID().m_AccountID;
                    item.created = item.updated = WorkshopFolder.Now();
                    item.Save();
                    result.m_eResult = EResult.k_EResultOK;
                    result.m_nPublishedFileId = new PublishedFileId_t(item.id);
                }
                catch (IOException)
                {
                    result.m_eResult = EResult.k_EResultFail;
                }
                catch (UnauthorizedAccessException)
                {
                    result.m_eResult = EResult.k_EResultFail;
                }
            }
            return Dispatcher.PostResult(result);
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            lock (gate)
            {
                Update update = new Update();
                update.item = nPublishedFileID.m_PublishedFileId;
                updates[++lastHandle] = update;
                return new UGCUpdateHandle_t(lastHandle);
            }
        }

        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle)
        {
            Update update = GetUpdate(handle);
            if (update == null)
            {
                return false;
            }
            update.title = pchTitle ?? string.Empty;
            return true;
        }

        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags)
        {
            Update update = GetUpdate(updateHandle);
            if (update == null)
            {
                return false;
            }
            update.tags = pTags == null ? new List<string>() : new List<string>(pTags);
            return true;
        }

        public static bool SetItemMetadata(UGCUpdateHandle_t handle, string pchMetaData)
        {
            Update update = GetUpdate(handle);
            if (update == null)
            {
                return false;
            }
            update.metadata = pchMetaData ?? string.Empty;
            return true;
        }

        // A folder (copied whole) or, as src/ passes, a single file; it becomes the item's content/ folder.
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
        {
            Update update = GetUpdate(handle);
            if (update == null)
            {
                return false;
            }
            update.content = pszContentFolder;
            return true;
        }

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile)
        {
            Update update = GetUpdate(handle);
            if (update == null)
            {
                return false;
            }
            update.preview = pszPreviewFile;
            return true;
        }

        // Copies content and preview into the item now; the result arrives on the next RunCallbacks.
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            // The change note is ignored in this stub, while Steam records it with the item's
            // update.
            SubmitItemUpdateResult_t result = new SubmitItemUpdateResult_t();
            lock (gate)
            {
                Update update;
                if (updates.TryGetValue(handle.m_UGCUpdateHandle, out update))
                {
                    updates.Remove(handle.m_UGCUpdateHandle);
                    result.m_nPublishedFileId = new PublishedFileId_t(update.item);
                    try
                    {
                        result.m_eResult = Apply(update);
                    }
                    catch (IOException)
                    {
                        result.m_eResult = EResult.k_EResultFail;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        result.m_eResult = EResult.k_EResultFail;
                    }
                }
                else
                {
                    result.m_eResult = EResult.k_EResultInvalidParam;
                }
            }
            return Dispatcher.PostResult(result);
        }

        static EResult Apply(Update update)
        {
            if (!WorkshopFolder.ItemIds().Contains(update.item))
            {
                return EResult.k_EResultFileNotFound;
            }
            WorkshopItem item = WorkshopItem.Load(update.item);
            if (update.content != null)
            {
                bool isDir = Directory.Exists(update.content);
                if (!isDir && !File.Exists(update.content))
                {
                    return EResult.k_EResultFileNotFound;
                }
                if (Directory.Exists(item.ContentDir))
                {
                    Directory.Delete(item.ContentDir, true);
                }
                if (isDir)
                {
                    WorkshopFolder.CopyTree(update.content, item.ContentDir);
                }
                else
                {
                    Directory.CreateDirectory(item.ContentDir);
                    File.Copy(update.content, Path.Combine(item.ContentDir, Path.GetFileName(update.content)), true);
                }
            }
            if (update.preview != null)
            {
                if (!File.Exists(update.preview))
                {
                    return EResult.k_EResultFileNotFound;
                }
                if (item.preview.Length > 0 && File.Exists(Path.Combine(item.Dir, item.preview)))
                {
                    File.Delete(Path.Combine(item.Dir, item.preview));
                }
                item.preview = "preview" + Path.GetExtension(update.preview);
                File.Copy(update.preview, Path.Combine(item.Dir, item.preview), true);
            }
            if (update.title != null)
            {
                item.title = update.title;
            }
            if (update.tags != null)
            {
                item.tags = update.tags;
            }
            if (update.metadata != null)
            {
                item.metadata = update.metadata;
            }
            item.updated = WorkshopFolder.Now();
            item.Save();
            return EResult.k_EResultOK;
        }

        /// <summary>
        /// The list type, matching type, sort order and creator app are ignored, unlike Steam,
        /// which filters and sorts by them. Results are always the account's items for the consumer
        /// app, oldest first.
        /// </summary>
        public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType, EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
        {
            lock (gate)
            {
                Query query = new Query();
                query.account = unAccountID.m_AccountID;
                query.app = nConsumerAppID.m_AppId;
                query.page = unPage;
                queries[++lastHandle] = query;
                return new UGCQueryHandle_t(lastHandle);
            }
        }

        public static bool SetReturnMetadata(UGCQueryHandle_t handle, bool bReturnMetadata)
        {
            Query query = GetQuery(handle);
            if (query == null)
            {
                return false;
            }
            query.returnMetadata = bReturnMetadata;
            return true;
        }

        // The user's published items for the app, oldest first, one page of them.
        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            SteamUGCQueryCompleted_t result = new SteamUGCQueryCompleted_t();
            result.m_handle = handle;
            Query query = GetQuery(handle);
            if (query == null)
            {
                result.m_eResult = EResult.k_EResultInvalidParam;
                return Dispatcher.PostResult(result);
            }
            List<WorkshopItem> matching = new List<WorkshopItem>();
            lock (gate)
            {
                foreach (ulong id in WorkshopFolder.ItemIds())
                {
                    WorkshopItem item = WorkshopItem.Load(id);
                    if (item.owner == query.account && item.app == query.app)
                    {
                        matching.Add(item);
                    }
                }
            }
            matching.Sort((a, b) => a.created != b.created ? a.created.CompareTo(b.created) : a.id.CompareTo(b.id));
            int start = (int)Math.Max(1, query.page) * ResultsPerPage - ResultsPerPage;
            query.results = start < matching.Count ? matching.GetRange(start, Math.Min(ResultsPerPage, matching.Count - start)) : new List<WorkshopItem>();
            result.m_eResult = EResult.k_EResultOK;
            result.m_unNumResultsReturned = (uint)query.results.Count;
            result.m_unTotalMatchingResults = (uint)matching.Count;
            return Dispatcher.PostResult(result);
        }

        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            pDetails = new SteamUGCDetails_t();
            WorkshopItem item = GetResult(handle, index);
            if (item == null)
            {
                return false;
            }
            // Only the id and result are filled in. Steam also fills the title, description, tags
            // and other details, which stay empty here.
            pDetails.m_nPublishedFileId = new PublishedFileId_t(item.id);
            pDetails.m_eResult = EResult.k_EResultOK;
            return true;
        }

        public static bool GetQueryUGCMetadata(UGCQueryHandle_t handle, uint index, out string pchMetadata, uint cchMetadatasize)
        {
            pchMetadata = string.Empty;
            WorkshopItem item = GetResult(handle, index);
            Query query = GetQuery(handle);
            if (item == null || !query.returnMetadata)
            {
                return false;
            }
            // The buffer holds cchMetadatasize - 1 characters and a terminator.
            int max = (int)Math.Max(0, (long)cchMetadatasize - 1);
            pchMetadata = item.metadata.Length > max ? item.metadata.Substring(0, max) : item.metadata;
            return true;
        }

        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle)
        {
            lock (gate)
            {
                return queries.Remove(handle.m_UGCQueryHandle);
            }
        }

        // Every item in the folder counts as subscribed.
        public static uint GetNumSubscribedItems()
        {
            lock (gate)
            {
                return (uint)WorkshopFolder.ItemIds().Count;
            }
        }

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            lock (gate)
            {
                List<ulong> ids = WorkshopFolder.ItemIds();
                uint count = (uint)Math.Min(ids.Count, Math.Min(cMaxEntries, pvecPublishedFileID == null ? 0 : pvecPublishedFileID.Length));
                for (int i = 0; i < count; i++)
                {
                    pvecPublishedFileID[i] = new PublishedFileId_t(ids[i]);
                }
                return count;
            }
        }

        // Installed = the item has content; folder is its content/ folder, timestamp its last update.
        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            punSizeOnDisk = 0;
            pchFolder = string.Empty;
            punTimeStamp = 0;
            lock (gate)
            {
                if (!WorkshopFolder.ItemIds().Contains(nPublishedFileID.m_PublishedFileId))
                {
                    return false;
                }
                WorkshopItem item = WorkshopItem.Load(nPublishedFileID.m_PublishedFileId);
                if (!Directory.Exists(item.ContentDir))
                {
                    return false;
                }
                punSizeOnDisk = WorkshopFolder.Size(item.ContentDir);
                // The path is returned whole and not cut to cchFolderSize, as Steam's fixed-size
                // buffer would cut it.
                pchFolder = item.ContentDir;
                punTimeStamp = item.updated;
                return true;
            }
        }

        static Update GetUpdate(UGCUpdateHandle_t handle)
        {
            lock (gate)
            {
                Update update;
                return updates.TryGetValue(handle.m_UGCUpdateHandle, out update) ? update : null;
            }
        }

        static Query GetQuery(UGCQueryHandle_t handle)
        {
            lock (gate)
            {
                Query query;
                return queries.TryGetValue(handle.m_UGCQueryHandle, out query) ? query : null;
            }
        }

        static WorkshopItem GetResult(UGCQueryHandle_t handle, uint index)
        {
            Query query = GetQuery(handle);
            if (query == null || query.results == null || index >= query.results.Count)
            {
                return null;
            }
            return query.results[(int)index];
        }
    }
}
