/*
 * Bounded thread-safe FIFO of non-null references in a ring buffer of Capacity + 1 slots, so one
 * slot stays empty and equal insert and extract indices mean empty. Insert returns false for null
 * or when full, and Extract returns null when empty. ReadButDontExtract and Update address items
 * by position counted from the oldest. Each public operation takes _Locker, and the index setters
 * only accept a step of exactly one, wrapping past Capacity.
 */
using System;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Class gérant les fifo's templates typées
	/// </summary>
	/// <seealso cref="IFifo{T}"/>
	/// <seealso cref="IFifoPatchable{T}"/>
	public class Fifo<T>:IFifoPatchable<T> where T:class
	{
		public Fifo(string fifoName, int depth)
		{
			// Created before Init runs, because Init locks on it.
			_Locker = new object();
			Name = fifoName;
			if (depth <= 0)
			{
				throw new ArgumentOutOfRangeException("depth", "Fifo depth must be positive");
			}
			Capacity = depth;
			Init();
		}

		#region IFifo membres

		public virtual void Clear()
		{
			Init();
		}

		public virtual T Extract()
		{
			T result = null;
			lock (_Locker)
			{
				if (Count > 0)
				{
					result = Table[ExtractIndex];
					Table[ExtractIndex++] = null;
				}
			}
			return result;
		}

		private void Init()
		{
			lock (_Locker)
			{
				// Clear also replaces the array, dropping every stored reference.
				Table = new T[Capacity + 1];
				_InsertIndex = 0;
				_PeakFifoIndex = 0;
				_ExtractIndex = 0;
			}
		}

		public virtual bool Insert(T element)
		{
			bool inserted = false;
			if (element != null)
			{
				lock (_Locker)
				{
					if (Count < Capacity)
					{
						Table[InsertIndex++] = element;
						inserted = true;
					}
				}
			}
			return inserted;
		}

		public virtual T ReadButDontExtract(int index)
		{
			T elementFind = null;
			lock (_Locker)
			{
				if (index >= 0 && Count > index)
				{
					int indice = ExtractIndex + index;
					// Wrap example: with Capacity 4 (5 slots), ExtractIndex 3 and index 2 give 5,
					// which maps to slot 0.
					if (indice > Capacity)
					{
						indice -= (Capacity + 1);
					}
					elementFind = Table[indice];
				}
			}
			return elementFind;
		}

		/// <summary>
		/// Change la valeur d'un element recherché un index valide
		/// </summary>
		public bool Update(int index, T newValue)
		{
			bool elementChanged = false;
			lock (_Locker)
			{
				if (index >= 0 && Count > index)
				{
					int indice = ExtractIndex + index;
					if (indice > Capacity)
					{
						indice -= (Capacity + 1);
					}
					Table[indice] = newValue;
					elementChanged = true;
				}
			}
			return elementChanged;
		}

		private T[] Table { get; set; }

		public int Capacity { get; protected set; }

		public string Name { get; protected set; }

		public int Count
		{
			get
			{
				int val = 0;
				lock (_Locker)
				{
					if (Table != null)
					{
						// With Capacity 4, insert index 1 and extract index 3 give -2, plus 5 = 3
						// items.
						val = _InsertIndex - _ExtractIndex;
						if (val < 0)
						{
							val += (Capacity + 1);
						}
					}
				}
				return val;
			}
		}

		protected int InsertIndex
		{
			get
			{
				return _InsertIndex;
			}
			set
			{
				// Any value other than current + 1 is ignored; _PeakFifoIndex keeps the highest
				// count reached since the last Init.
				if (value == _InsertIndex + 1)
				{
					_InsertIndex = value;
					if (_InsertIndex > Capacity)
					{
						_InsertIndex -= (Capacity + 1);
					}
					int valeur = _InsertIndex - _ExtractIndex;
					if (valeur < 0)
					{
						valeur += (Capacity + 1);
					}
					if (valeur > _PeakFifoIndex)
					{
						_PeakFifoIndex = valeur;
					}
				}
			}
		}

		protected int ExtractIndex
		{
			get
			{
				return _ExtractIndex;
			}
			set
			{
				if (value == _ExtractIndex + 1)
				{
					_ExtractIndex = value;
					if (_ExtractIndex > Capacity)
					{
						_ExtractIndex -= (Capacity + 1);
					}
				}
			}
		}

		int _InsertIndex;
		int _PeakFifoIndex;
		int _ExtractIndex;

		object _Locker;
		#endregion
	}
}
