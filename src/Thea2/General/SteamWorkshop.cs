using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Thea2.General
{
    /// <summary>
    /// The Steam Workshop side of mods: the folders of subscribed workshop items (ModManager loads
    /// them before the local mod folders) and publishing a local mod (the Mods screen polls
    /// GetStatus each frame while its upload panel is open).
    /// The Steamworks layer of this build answers as Steam does when the client is not running and
    /// has no workshop (UGC) interface, so there are no installed items and a publish ends at once,
    /// failed, in the Invalid stage.
    /// </summary>
    public class SteamWorkshop
    {
        /// <summary>The stages of an item update, as Steam reports them; the Mods screen shows the stage out of 5.</summary>
        public enum UpdateStage
        {
            Invalid = 0,
            PreparingConfig = 1,
            PreparingContent = 2,
            UploadingContent = 3,
            UploadingPreviewFile = 4,
            CommittingChanges = 5,
        }

        public struct WorkshopUpdateStatus
        {
            /// <summary>The publish has ended, well or not.</summary>
            public bool finished;
            public UpdateStage status;
        }

        private static SteamWorkshop instance;
        private static readonly object sync = new object();

        private WorkshopUpdateStatus current;

        public static SteamWorkshop Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (sync)
                    {
                        if (instance == null)
                        {
                            instance = new SteamWorkshop();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>Folders of the installed (subscribed) workshop items; none without Steam.</summary>
        public List<string> GetAllInstalledMods()
        {
            List<string> folders = new List<string>();
            if (!SteamAPI.IsSteamRunning())
            {
                return folders;
            }
            // Steam runs, but this build has no workshop interface to list items with.
            Debug.LogWarning("Steam Workshop: no workshop interface in this build; installed items are not listed");
            return folders;
        }

        /// <summary>Starts publishing the mod; its progress and end are read with GetStatus.</summary>
        public void PublishMod(ModInfo info)
        {
            string name = info != null ? info.Name : "(no mod)";
            if (!SteamAPI.IsSteamRunning())
            {
                Debug.LogWarning("Steam Workshop: Steam is not running; " + name + " was not published");
            }
            else
            {
                Debug.LogWarning("Steam Workshop: no workshop interface in this build; " + name + " was not published");
            }
            lock (sync)
            {
                current.finished = true;
                current.status = UpdateStage.Invalid;
            }
        }

        /// <summary>
        /// The state of the last publish. A finished state is reported once: afterwards the status
        /// is idle again (not finished, Invalid stage), so the next upload panel does not close at
        /// once on the previous result.
        /// </summary>
        public WorkshopUpdateStatus GetStatus()
        {
            lock (sync)
            {
                WorkshopUpdateStatus s = current;
                if (current.finished)
                {
                    current = new WorkshopUpdateStatus();
                }
                return s;
            }
        }
    }
}
