/*
 * Lists installed mods in load order, lets the user toggle and reorder them, and publishes a
 * selected mod to the Steam Workshop. OnStart wires the grid to ModItem and SelectionUpdate, then
 * starts LoadGraphics, which fills the icon cache and redraws the grid once it is done. Reordering
 * and toggling edit the shared ModSettings in place and mark it dirty. PreClose saves it and
 * offers to quit the application. Publishing runs as a coroutine that polls the workshop status
 * every frame, with the confirm and cancel buttons talking to it only through the publish and
 * closePopup flags.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Thea2.General;
using PrinoVio;

namespace Thea2.Client
{
	public class Mods : ScreenBase
	{
		public TMPro.TextMeshProUGUI modName;
		public TMPro.TextMeshProUGUI modDesc;
		public TMPro.TextMeshProUGUI publishModName;
		public TMPro.TextMeshProUGUI publishModDesc;
		public TMPro.TextMeshProUGUI publishAuthor;
		public TMPro.TextMeshProUGUI publishVisibility;
		public TMPro.TextMeshProUGUI currentUpload;

		public Button btMoveUp;
		public Button btMoveDown;
		public Button btPublish;
		public Button btClose;
		public Button btConfirm;
		public Button btCancel;

		public RawImage modIcon;
		public RawImage publishModIcon;

		public GridItemManager modsGrid;

		public Slider sliderTotalUpload;

		public GameObject publishPanel;
		public GameObject uploadProgress;
		public bool closePopup;
		public bool publish;

		/// <summary>
		/// This is the icon cache, keyed by mod name followed by graphic file name (for example
		/// "Foo" and "icon.png" give "Fooicon.png"). A missing key falls back to ImageLibrary's
		/// texture.
		/// </summary>
		Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

		public override void OnStart()
		{
			base.OnStart();
			if (!SteamManager.Instance.steamInitialized)
			{
				btPublish.interactable = false;
			}
			uploadProgress.SetActive(false);
			publishPanel.SetActive(false);
			ModManager.Get();
			modsGrid.CustomDynamicItem(ModItem, GridUpdate);
			modsGrid.onSelectionChange = SelectionUpdate;
			GridUpdate();
			StartCoroutine(LoadGraphics());
		}

		public override IEnumerator PreClose()
		{
			yield return base.PreClose();

			// The popup appears only when Save returns true, and it lets the user quit right away
			// so that the changes take effect.
			if (ModManager.Get().GetModSettings().Save())
				PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_CHANGES_TO_HAVE_EFFECT", "UI_LATER", null, "UI_QUIT", o => Application.Quit(), null);
		}

		protected override bool ButtonClick(Selectable s)
		{
			if (base.ButtonClick(s))
				return true;

			if (s == btClose)
			{
				UIManager.Close(this);
			}
			else if (s == btMoveUp)
			{
				ModSettingsSingle selected = modsGrid.GetSelectedObject<ModSettingsSingle>();
				if (selected != null)
				{
					ModSettings settings = ModManager.Get().GetModSettings();
					// If the selected entry is not in the order list, IndexOf gives -1 and nothing
					// moves, but the grid is still refreshed and marked dirty.
					int index = settings.GetModOrder().IndexOf(selected);
					if (index > 0)
					{
						settings.GetModOrder().RemoveAt(index);
						settings.GetModOrder().Insert(index - 1, selected);

						int pageSize = modsGrid.GetPageSize();
						int indexOffset = modsGrid.GetPageIndexOffset();

						// Keeps the moved item selected across pages; with pageSize 10 and offset
						// 10, moving index 10 up lands at 9, below the offset, so the grid goes to
						// the previous page and selects its slot 9.
						if (index - 1 >= indexOffset)
						{
							modsGrid.SelectItem((index - 1) - indexOffset);
						}
						else
						{
							modsGrid.PrevPage();
							modsGrid.SelectItem(pageSize - 1);
						}
					}
					GridUpdate();
					ModSettings.MakeDirty();
				}
			}
			else if (s == btMoveDown)
			{
				ModSettingsSingle selected = modsGrid.GetSelectedObject<ModSettingsSingle>();
				if (selected != null)
				{
					ModSettings settings = ModManager.Get().GetModSettings();
					int index = settings.GetModOrder().IndexOf(selected);
					if (index < settings.GetModOrder().Count - 1)
					{
						settings.GetModOrder().RemoveAt(index);
						settings.GetModOrder().Insert(index + 1, selected);

						int pageSize = modsGrid.GetPageSize();
						int indexOffset = modsGrid.GetPageIndexOffset();

						// With pageSize 10 and offset 0, moving index 9 down gives 10, which is
						// not below 10, so the grid goes to the next page and selects slot 0.
						if (index + 1 < indexOffset + pageSize)
						{
							modsGrid.SelectItem((index + 1) - indexOffset);
						}
						else
						{
							modsGrid.NextPage();
							modsGrid.SelectItem(0);
						}
					}
					GridUpdate();
					ModSettings.MakeDirty();
				}
			}
			else if (s == btPublish)
			{
				ModSettingsSingle selected = modsGrid.GetSelectedObject<ModSettingsSingle>();
				if (selected != null)
				{
					ModInfo info = ModManager.Get().GetModInfo().Find(o => o.Name == selected.Name);
					// A selection with no matching ModInfo opens no panel, and the click still
					// counts as handled.
					if (info == null)
						return true;
					publishPanel.SetActive(true);
					StartCoroutine(PopulatePublish(info));
				}
			}
			else if (s == btConfirm)
			{
				// While an upload is showing, further confirms are ignored, so PublishMod is not
				// requested twice for one panel.
				if (!uploadProgress.activeSelf)
				{
					uploadProgress.SetActive(true);
					publish = true;
				}
			}
			else if (s == btCancel)
			{
				closePopup = true;
			}
			return true;
		}

		/// <summary>
		/// The flags and progress box are reset first so that the state of a previous panel cannot
		/// close or publish this one at once.
		/// </summary>
		IEnumerator PopulatePublish(ModInfo info)
		{
			closePopup = false;
			publish = false;
			uploadProgress.SetActive(false);

			string fullName = info.Name + info.Graphic;
			if (textures.ContainsKey(fullName))
			{
				publishModIcon.texture = textures[fullName];
			}
			else
			{
				publishModIcon.texture = ImageLibrary.GetFallbackTexture();
			}
			publishModName.text = info.Name;
			publishModDesc.text = info.Description;
			switch (info.Visibility)
			{
				case 0:
					publishVisibility.text = Localization.Get("UI_PUBLIC");
					break;
				case 1:
					publishVisibility.text = Localization.Get("UI_FRIENDS_ONLY");
					break;
				case 2:
					publishVisibility.text = Localization.Get("UI_PRIVATE");
					break;
				default:
					publishVisibility.text = Localization.Get("UI_INCORRECT_VALUE");
					break;
			}

			// The loop runs once per frame until cancel sets closePopup or the workshop reports
			// finished; in both cases the panel is hidden.
			while (!closePopup)
			{
				if (publish)
				{
					publish = false;
					SteamWorkshop.Instance.PublishMod(info);
				}
				SteamWorkshop.WorkshopUpdateStatus status = SteamWorkshop.Instance.GetStatus();
				if (status.finished)
				{
					break;
				}
				currentUpload.text = ((int)status.status).ToString() + "/" + 5.ToString();
				// The status value is read as a stage out of 5; for example, stage 3 shows "3/5"
				// and sets the slider to 60.
				float roundUpload = ((int)status.status) * 100.0f / 5f;
				sliderTotalUpload.value = Mathf.RoundToInt(roundUpload);
				yield return null;
			}
			uploadProgress.SetActive(false);
			publishPanel.SetActive(false);
		}

		void GridUpdate()
		{
			ModSettings settings = ModManager.Get().GetModSettings();
			modsGrid.UpdateGrid(settings.GetModOrder());
			SelectionUpdate(null);
		}

		void SelectionUpdate(object o)
		{
			ModSettingsSingle selected = modsGrid.GetSelectedObject<ModSettingsSingle>();
			UpdateDetails(selected);
		}

		void ModItem(GameObject item, object source, object data, int index)
		{
			ModListItem uiItem = item.GetComponent<ModListItem>();

			ModSettingsSingle set = source as ModSettingsSingle;
			ModInfo target = ModManager.Get().GetModInfo().Find(o => o.Name == set.Name);
			if (target == null)
				return;

			string fullName = target.Name + target.Graphic;
			if (textures.ContainsKey(fullName))
			{
				uiItem.icon.texture = textures[fullName];
			}
			else
			{
				uiItem.icon.texture = ImageLibrary.GetFallbackTexture();
			}
			uiItem.label.text = target.Name;
			// Listeners are removed before isOn is set, because setting isOn fires onValueChanged,
			// which would otherwise run an earlier item's handler on this reused row.
			uiItem.useMod.onValueChanged.RemoveAllListeners();
			uiItem.useMod.isOn = set.Allowed;
			// The lambda captures this row's settings object, so toggling changes that mod's
			// Allowed flag directly.
			uiItem.useMod.onValueChanged.AddListener((bool b) => { set.Allowed = b; ModSettings.MakeDirty(); });
		}

		IEnumerator LoadGraphics()
		{
			foreach (ModInfo info in ModManager.Get().GetModInfo())
			{
				string path = ModManager.Get().GetPath(info);
				if (string.IsNullOrEmpty(path))
				{
					continue;
				}

				path = Path.Combine(path, info.Graphic);
				try
				{
					byte[] rawData = File.ReadAllBytes(path);
					if (rawData != null)
					{
						// The 2x2 size is only a starting size; LoadImage resizes the texture to
						// the decoded image.
						Texture2D texture = new Texture2D(2, 2);
						texture.LoadImage(rawData);
						textures[info.Name + info.Graphic] = texture;
					}
				}
				catch (Exception e)
				{
					// A file that cannot be read is logged and skipped, so that mod keeps the
					// fallback icon.
					Debug.LogWarning(e);
				}
				// Yields after each mod, which spreads the file reads over frames.
				yield return null;
			}
			// Redraws the grid once every icon has been tried, so rows drawn earlier with the
			// fallback pick up the loaded textures.
			GridUpdate();
		}

		void UpdateDetails(ModSettingsSingle set)
		{
			// The detail widgets are looked up by child name on every call instead of through
			// serialized fields.
			var details = base.gameObject.FindByName("ModInfo", false);
			RawImage icon = details.FindByNameGetComponent<RawImage>("ModIcon", false);
			if (set == null)
			{
				icon.texture = ImageLibrary.GetFallbackTexture();
				var title = details.FindByNameGetComponent<TMPro.TextMeshProUGUI>("ModName", false);
				title.text = string.Empty;
				title = details.FindByNameGetComponent<TMPro.TextMeshProUGUI>("ModDesc", false);
				title.text = string.Empty;
			}
			else
			{
				ModInfo target = ModManager.Get().GetModInfo().Find(o => o.Name == set.Name);
				if (target == null)
				{
					// A selected entry whose ModInfo cannot be found is shown like an empty
					// selection.
					UpdateDetails(null);
					return;
				}
				string fullName = target.Name + target.Graphic;
				if (textures.ContainsKey(fullName))
				{
					icon.texture = textures[fullName];
				}
				else
				{
					icon.texture = ImageLibrary.GetFallbackTexture();
				}
				var title = details.FindByNameGetComponent<TMPro.TextMeshProUGUI>("ModName", false);
				title.text = target.Name;
				title = details.FindByNameGetComponent<TMPro.TextMeshProUGUI>("ModDesc", false);
				title.text = target.Description;
			}
		}
	}
}
