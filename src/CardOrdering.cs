/*
 * Reorders this object's children around a chosen one and restores the order recorded in Start.
 * SendToFront cancels any pending restore, and SendToBack schedules the restore two frames later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;



public class CardOrdering : MonoBehaviour {

    List<Transform> originalOrder;

	// Use this for initialization
	void Start () {
        originalOrder = new List<Transform>();
        for (int c = transform.childCount, i = 0; i<c; i++)
        {
            originalOrder.Add(transform.GetChild(i));
        }
	}

    Coroutine backToOriginal;
    public void SendToBack()
    {
        backToOriginal = StartCoroutine(ReorderOriginal());
    }

    IEnumerator ReorderOriginal()
    {
        // We need to wait for 2 frames because of local position positions.
        yield return null;
        yield return null;
        for (int i = 0; i < originalOrder.Count; i++)
        {
            originalOrder[i].SetSiblingIndex(i);
        }
        backToOriginal = null;
    }


    /// <summary>
    /// Each step pushes the next neighbour outward on both sides to first sibling, so t ends as the
    /// last sibling with its nearest original neighbours just before it. Example: with children
    /// A,B,C,D,E and t = C, the order goes C A B D E, B C A D E, D B C A E, A D B C E, E A D B C.
    /// </summary>
    public void SendToFront(Transform t)
    {
        if(backToOriginal!=null)
        {
            StopCoroutine(backToOriginal);
            backToOriginal = null;
        }
        // If t was not recorded, startIndex is -1, so before starts at -2 and every recorded child
        // is pushed in turn, again leaving t last.
        int startIndex = originalOrder.IndexOf(t);
        int before = startIndex -1;
        int after = startIndex +1;
        t.SetAsFirstSibling();
        while(true)
        {
            bool barrier = false;
            if(before>=0)
            {
                barrier = true;
                originalOrder[before].SetAsFirstSibling();
                before--;
            }

            if(after<originalOrder.Count)
            {
                barrier = true;
                originalOrder[after].SetAsFirstSibling();
                after++;
            }

            if(!barrier)
            {
                break;
            }
        }
    }
}
