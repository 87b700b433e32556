using Unity.Collections;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JalveRa
{
	//Class alike a unity list but which uses unsafe native memory.
	//Currently setting a value over count to not about to become count will result in strideless extreme horror (error)
	//This struct can go in thread.
	public struct MHJList<T> where T : struct
	{
		public bool inUse;
		private NativeArray<T> array;
		/// <summary>
		/// Each copy of this struct keeps its own count, so Add on a copy leaves the original's
		/// Count unchanged.
		/// </summary>
		private int count;
		/// <summary>
		/// With countToSize every slot counts as present; under the default ClearMemory option they
		/// read as default(T).
		/// </summary>
		public MHJList (int size,Allocator a,bool countToSize = false, NativeArrayOptions options = NativeArrayOptions.ClearMemory){
			array = new NativeArray<T>(size,a,options);
			if (countToSize) {
				count = size;
			} else {
				count = 0;
			}
			inUse = false;
		}
			
		public MHJList (T[] data,Allocator a){
			array = new NativeArray<T>(data,a);
			count = data.Length;
			inUse = false;
		}
		public int MaxCount
		{
			get{
				if(array.IsCreated){
					return array.Length;
				}else{
					return 0;
				}
			}
		}
		public bool IsCreated
		{
			get{
				return array.IsCreated;
			}
		}
		public int Count
		{
			get{
				return count;
			}
		}


		//Alias functions for SetCountTo eg for feature reviews
		public void SetTemporarySizeTo(int size){
			SetCountTo (size);
		}

		/// <summary>
		/// Sets the count. Use when we want to access elements of the array where the element is above the value. Technically tricking the array.
		/// </summary>
		/// <param name="size">Size.</param>
		public void SetCountTo(int size){
			// Any size up to MaxCount is accepted, even past written elements; e.g. MaxCount 8
			// allows 8, while 9 is logged and ignored.
			if (MaxCount < size) {
				Debug.LogError ("[ERROR]Size of the array does not allow to set size to "+size+" its maximum size is "+MaxCount);
				return;
			}
			count = size;
		}
			
		//Adds only while there is room left in the array
		public void Add(T value){
			// When full, the value is dropped without error.
			if (MaxCount > Count) {
				array [Count] = value;
				count++;
			}
		}
			
		public void Set(int index, T value){ //Careful! If index is bigger than count this count will not allow to tell it might exist, although it does.
			if (MaxCount > index) {
				// A write past Count still lands, but Count stays put, so Get at that index keeps
				// returning default(T).
				if (index > Count) {
					Debug.LogError ("[ERROR]Accessing array position outside of expected count. Eg by accessing element 10 in an array which had previously created only 6 element. What about elements in between?");
				}
				array [index] = value;
				if (index == Count) {
					count++;
				}
			}
		}
		//Get an element by index
		public T Get(int index){ 
			if (index < Count) {
				return array [index];
			}
			return default (T);
		}

		//Get and Set Indexer for index
		public T this[int i] {
			get {return Get(i);}
			set {Set(i,value);}
		}

		//Dispose the native array if it was created
		public void Destroy(){
			if (array.IsCreated) {
				array.Dispose ();
			}
		}
		//Get a slice of a MHJList
		public NativeSlice<T> GetSlice(int start, int length){
			if (array.IsCreated) {
				NativeSlice<T> slice = new NativeSlice<T> (array, start, length);
				return slice;
			}
			return default (NativeSlice<T>);
		}
		//Return enumerator
		public IEnumerator<T> GetEnumerator(){
			// Walks all MaxCount slots, not only the first Count.
			return array.GetEnumerator ();
		}

		//Use with caution as ToArray has high costs in memory and performance. 
		//Only the elements up to count are returned.
		public T[] Get(){
			// An empty list gives null rather than an empty array.
			if (count < 1) {
				return null;
			}
			return array.Slice (0, count).ToArray ();
		}
	}
}
