using TMPro;
using UnityEngine;

namespace PrinoVio
{
	public static partial class GameObjectUtils
	{
		/// <summary>
		/// Instantiate, then translate the copy's texts: every text (inactive ones included) that
		/// holds a localization key, such as "UI_CLOSE", is replaced by Localization.Get of it;
		/// other texts (numbers, names, empty labels) are left as they are.
		/// </summary>
		public static GameObject InstantiateWithLocalization(this GameObject source, Transform parent)
		{
			GameObject go = Instantiate(source, parent);
			if (go == null)
			{
				return null;
			}
			foreach (TMP_Text label in go.GetComponentsInChildren<TMP_Text>(true))
			{
				if (IsLocalizationKey(label.text))
				{
					label.text = Thea2.General.Localization.Get(label.text);
				}
			}
			return go;
		}

		/// <summary>Keys are upper-case words joined by underscores, digits allowed: "UI_CLOSE", "DES_TAG_2".</summary>
		private static bool IsLocalizationKey(string text)
		{
			if (string.IsNullOrEmpty(text) || text.IndexOf('_') < 0)
			{
				return false;
			}
			bool letter = false;
			foreach (char c in text)
			{
				if (c >= 'A' && c <= 'Z')
				{
					letter = true;
				}
				else if (!(c == '_' || (c >= '0' && c <= '9')))
				{
					return false;
				}
			}
			return letter;
		}
	}
}
