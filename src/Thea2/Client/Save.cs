/*
 * Shows the save-game screen. Before start it reads the metadata of each save file on disk, keeps
 * the ones whose player count matches the current session, and orders them by how recently each
 * file was written. The list feeds savesGrid: selecting a row copies its name into the input
 * field, and each row can delete its save after a confirmation popup. Saving writes the game under
 * the typed name through SaveManager and closes the screen once the result popup is confirmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using PrinoVio;
using Thea2.Server;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Thea2.Server.Save;
using DBDef;

namespace Thea2.Client {
public class Save : ScreenBase {
  // Declare public members (Shown in editor) ==================================================
  public Button btCancel;
  public Button btSave;
  public TextMeshProUGUI gameVersion;
  public TMP_InputField inputSaveName;
  public GridItemManager savesGrid;
  List<string> savePaths;
  /// <summary>
  /// Each entry pairs the number of seconds since the file was last written (t0) with the save's
  /// metadata (t1).
  /// </summary>
  List<PrinoVio.Multitype<double, SaveBlockMeta>> saveData;
  public override IEnumerator PreStart() {
    yield return base.PreStart();
    savePaths = SaveManager.GetSavesFullPaths();
    saveData = new List<PrinoVio.Multitype<double, SaveBlockMeta>>();
    var now = System.DateTime.Now;
    if (savePaths != null && savePaths.Count > 0) {
      foreach (string loop_path in savePaths) {
        SaveBlockMeta loadedSave = SaveManager.LoadXMLData<SaveBlockMeta>(loop_path, true);
        if (loadedSave == null) {
          continue;
        }
        // A save is skipped when a player list exists and the save's player count differs from it;
        // with no player list, every readable save is kept.
        if (ConnectionManager.GetPlayerList() != null && loadedSave.players.Count != ConnectionManager.GetPlayerList().playerIDs.Count) {
          continue; // for now lets only show saves that are for the right number of players
        }
        FileInfo f2 = new FileInfo(loop_path);
        var lastMod = f2.LastWriteTime;
        saveData.Add(new PrinoVio.Multitype<double, SaveBlockMeta>((now - lastMod).TotalSeconds, loadedSave));
      }
    }
    // Sorting by ascending age puts the most recently written save first.
    saveData.Sort(((a, b) => {
      return a.t0.CompareTo(b.t0);
    }));
    yield break;
  }

  // MonoBehaviour methods                ==================================================
  public override void OnStart() // Called when the script is spawned
  {
    // This only logs an error; the screen still opens.
    if (!PhotonManager.IsMaster()) {
        Debug.LogError("[ERROR] Saving screen outside master!!!!");
    }
    base.OnStart();
    gameVersion.text = Localization.Get("UI_BUILD_VER") + DBVersionControl.GetGameVersion() + Environment.NewLine +
    Localization.Get("UI_DB_VER") + " " + DBVersionControl.GetDBVersion();
    savesGrid.CustomDynamicItem(this.SaveRowItem, this.UpdateList);
    savesGrid.onSelectionChange = UpdateName;
    UpdateList();
  }

  private void UpdateList() {
    savesGrid.UpdateGrid(saveData);
  }

  void UpdateName(object o) {
    PrinoVio.Multitype<double, SaveBlockMeta> save = savesGrid.GetSelectedObject<PrinoVio.Multitype<double, SaveBlockMeta>>();
    if (save != null) {
      inputSaveName.text = save.t1.saveName;
    }
  }

  void SaveRowItem(GameObject item, object source, object data, int index) {
    PrinoVio.Multitype<double, SaveBlockMeta> m = source as PrinoVio.Multitype<double, SaveBlockMeta>;
    // Row numbers are 1-based positions in saveData, so they follow the age order.
    int location = saveData.IndexOf(m) + 1;
    TextMeshProUGUI t = item.FindByNameGetComponent<TextMeshProUGUI>("SaveNumber");
    t.text = (location).ToString();
    t = item.FindByNameGetComponent<TextMeshProUGUI>("SaveName");
    t.text = m.t1.saveName;
    t = item.FindByNameGetComponent<TextMeshProUGUI>("SaveDate");
    t.text = m.t1.saveDate;
    t = item.FindByNameGetComponent<TextMeshProUGUI>("Turn");
    t.text = m.t1.turn.ToString();
    t = item.FindByNameGetComponent<TextMeshProUGUI>("GameVersion");
    t.text =  Localization.Get("UI_MADE_IN_GAME_VER") + m.t1.gameVersionID;
    Button deleteSave = item.FindByNameGetComponent<Button>("ButtonDelete");
    if (deleteSave != null) {
      deleteSave.gameObject.SetActive(true);
      deleteSave.onClick.RemoveAllListeners();
      deleteSave.onClick.AddListener(() => {
        PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_SAVE_DELETE_WARNING", "UI_CONFIRM", (o) => {
          // After deletion the entry is also removed from saveData, so the grid redraws without
          // reloading from disk.
          SaveManager.Get().DeleteSaveGame(m.t1);
          saveData.Remove(m);
          UpdateList();
        }, "UI_CANCEL");
      });
    }
  }

  protected override bool ButtonClick(Selectable s) {
    if (base.ButtonClick(s)) {
      return true;
    }
    if (s == btSave) {
      // An empty name stops the save and shows a warning instead.
      if (string.IsNullOrEmpty(inputSaveName.text)) {
        PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_SET_SAVE_NAME", "UI_OK");
      }
      else {
        Saving();
      }
    }
    else if (s == btCancel) {
      UIManager.Close(this);
    }
    return true;
  }
  void Saving() {
    // Both buttons stay disabled, and in either case the screen is closed from the result popup.
    btCancel.interactable = false;
    btSave.interactable = false;
    Exception e = SaveManager.Get().SaveGame(GameInstance.Get().gameUniqueID, inputSaveName.text);
    if (e == null) {
        PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_SAVE_SUCCESSFUL", "UI_OK", CloseMe);
    }
    else {
        // On failure, the exception text itself is shown as the popup message.
        PopupGeneral.OpenPopup(this, "UI_ERROR", e.ToString(), "UI_OK", CloseMe);
    }
  }

  void CloseMe(object o) {
    UIManager.Close(this);
  }
}
}
