// Stands in for Steamworks.NET (SteamAPI, SteamUtils, SteamRemoteStorage, SteamUserStats) on a machine where the Steam client is not running.
namespace Steamworks
{
    /// <summary>
    /// The Steam client is never running here: Init fails and every query answers as Steam does
    /// when it is absent (false, 0, empty, invalid handles). Nothing throws.
    /// </summary>
    public static class SteamAPI
    {
        public static bool Init()
        {
            return false;
        }

        public static bool IsSteamRunning()
        {
            return false;
        }

        /// <summary>False: the game is not relaunched through Steam.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            return false;
        }

        public static void Shutdown()
        {
        }

        /// <summary>No Steam client, so there are never callbacks to run.</summary>
        public static void RunCallbacks()
        {
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return AppId_t.Invalid;
        }

        /// <summary>
        /// No call can be pending without Steam: every handle counts as completed and failed, so a
        /// caller that polls until completion (SteamManager.SendFileToCloud) stops at once and
        /// sees the failure.
        /// </summary>
        public static bool IsAPICallCompleted(SteamAPICall_t hSteamAPICall, out bool pbFailed)
        {
            pbFailed = true;
            return true;
        }
    }

    /// <summary>Steam Cloud: disabled, empty, and every write or read fails.</summary>
    public static class SteamRemoteStorage
    {
        public static bool IsCloudEnabledForAccount()
        {
            return false;
        }

        public static bool IsCloudEnabledForApp()
        {
            return false;
        }

        public static int GetFileCount()
        {
            return 0;
        }

        public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
        {
            pnFileSizeInBytes = 0;
            return string.Empty;
        }

        public static int GetFileSize(string pchFile)
        {
            return 0;
        }

        public static bool FileExists(string pchFile)
        {
            return false;
        }

        public static bool FileDelete(string pchFile)
        {
            return false;
        }

        public static SteamAPICall_t FileReadAsync(string pchFile, uint nOffset, uint cubToRead)
        {
            return SteamAPICall_t.Invalid;
        }

        public static bool FileReadAsyncComplete(SteamAPICall_t hReadCall, byte[] pvBuffer, uint cubToRead)
        {
            return false;
        }

        public static SteamAPICall_t FileWriteAsync(string pchFile, byte[] pvData, uint cubData)
        {
            return SteamAPICall_t.Invalid;
        }

        public static UGCFileWriteStreamHandle_t FileWriteStreamOpen(string pchFile)
        {
            return UGCFileWriteStreamHandle_t.Invalid;
        }

        public static bool FileWriteStreamWriteChunk(UGCFileWriteStreamHandle_t writeHandle, byte[] pvData, int cubData)
        {
            return false;
        }

        public static bool FileWriteStreamClose(UGCFileWriteStreamHandle_t writeHandle)
        {
            return false;
        }

        public static bool FileWriteStreamCancel(UGCFileWriteStreamHandle_t writeHandle)
        {
            return false;
        }

        public static SteamAPICall_t EnumerateUserPublishedFiles(uint unStartIndex)
        {
            return SteamAPICall_t.Invalid;
        }
    }

    /// <summary>Achievements: none are known and none can be set.</summary>
    public static class SteamUserStats
    {
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            return false;
        }

        public static bool SetAchievement(string pchName)
        {
            return false;
        }

        public static bool ClearAchievement(string pchName)
        {
            return false;
        }

        public static bool StoreStats()
        {
            return false;
        }
    }
}
