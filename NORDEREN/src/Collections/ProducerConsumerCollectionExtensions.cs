namespace NORDEREN.Collections {
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	
	public static class ProducerConsumerCollectionExtensions {
		/// <summary>Removes all occurences in the IProducerConsumerCollection</summary>
		/// <typeparam name="T"></typeparam> 
		/// <param name="collection">The ProducerConsumerCollection</param> 
		/// <param name="tests">One or more values to remove</param>
		public static void RemoveAll<T>(this IProducerConsumerCollection<T> collection, params T[] tests) where T:IComparable {
			if (collection == null) throw new ArgumentNullException("collection");
			// No tests means nothing to remove and the collection stays untouched.
			if (tests == null || tests.Length == 0) return;
			List<T> tempBag = new List<T>();

			while (true) {
				T curr;
				if (!collection.TryTake(out curr)) {
					break;
				}
				bool test = false;
				foreach (T t in tests) if((t == null && curr == null) || (t != null && curr != null && t.Equals(curr))) {
					test = true;
					break;
				}
				if(!test) tempBag.Add(curr);
			}
			if (collection is ConcurrentStack<T>) tempBag.Reverse();
			foreach (T b in tempBag)
				collection.TryAdd(b);
		}
		
		/// <summary>Removes all occurences that match a predicate from the IProducerConsumerCollection</summary>
		/// <typeparam name="T"></typeparam> 
		/// <param name="collection">The ProducerConsumerCollection</param> 
		/// <param name="predicate">The Func to determine a test</param>
		public static void RemoveAll<T>(this IProducerConsumerCollection<T> collection, Func<T,bool> predicate) {
			if (collection == null) throw new ArgumentNullException("collection");
			// A null predicate leaves the collection untouched.
			if (predicate == null) return;
			List<T> tempBag = new List<T>();

			while (true) {
				T curr;
				if (!collection.TryTake(out curr)) {
					break;
				}
				if(!predicate(curr)) tempBag.Add(curr);
			}
			if (collection is ConcurrentStack<T>) tempBag.Reverse();
			foreach (T b in tempBag)
				collection.TryAdd(b);
		}
	}
}
