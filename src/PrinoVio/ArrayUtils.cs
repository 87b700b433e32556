/*
 * Array helpers: growing a ref array by one element, removing an element by rebuilding the array
 * through a List, and extension wrappers that forward to Array.FindAll, Find and FindIndex.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace PrinoVio
{
public static class ArrayUtils
{
	/// <summary>
	/// A null instance is replaced by new T(), so the array always grows by exactly one non-null
	/// element.
	/// </summary>
	public static void AddAtTheEnd<T>(ref T[] target, T instance = null) where T : class, new()
	{  
		if(instance == null)
			instance = new T();
	
		if( target == null || target.Length == 0 )
		{
			T[] result = new T[1];
			result[0] = instance;
			target = result;
		}
		else
		{
			Array.Resize(ref target, target.Length + 1);            
			target[target.Length - 1] = instance;
		}
	}        

	/// <summary>
	/// Only the first equal element is removed; without a match target is left unchanged and false
	/// is returned.
	/// </summary>
	public static bool Remove<T>(ref T[] target, T instance) where T : class, new()
	{
		if( target == null || instance == null )
		return false;
		List<T> list = new List<T>(target);		
		if( list.Contains(instance) )
		{
			list.Remove(instance);
			target = list.ToArray();
			return true;			
		}
		return false;		
	}



    public static T[] FindAll<T>(this T[] target, Predicate<T> match) {
        return Array.FindAll(target, match);
    }

    public static T Find<T>(this T[] target, Predicate<T> match) {
        return Array.Find(target, match);
    }

    public static int FindIndex<T>(this T[] target, Predicate<T> match) {
        return Array.FindIndex(target, match);
    }
}
}
