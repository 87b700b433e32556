/*
 * Declares callback signatures; CustomDynamicItemMethod's optional data and index default to null
 * and zero.
 */
using UnityEngine;

namespace Thea2
{
	public delegate void Callback(object o);

	public delegate void CustomDynamicItemMethod(GameObject item, object source, object data = null, int index = 0);

	public delegate void SimpleCallback();
}
