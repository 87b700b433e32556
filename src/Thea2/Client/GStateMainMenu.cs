/*
 * Main menu game state that adds no behaviour of its own: its Starting and PreClose coroutines
 * only yield to the base State versions.
 */
using System.Collections;
using UnityEngine;

using DBDef;
using Thea2.General;
using PrinoVio;
using Thea2.Common;
using ProtoBuf.Meta;
using Thea2.Server;
using System.Xml.Serialization;

namespace Thea2.Client
{
	public class GStateMainMenu : State
	{
		public GStateMainMenu()
		{
		}

		public override IEnumerator Starting()
		{
			yield return base.Starting();
		}

		public override IEnumerator PreClose()
		{
			yield return base.PreClose();
		}
	}
}
