// Stand-in for UnityEngine.InputSystem.Utilities' ReadOnlyArray: a read-only view of an array.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_array;

        public ReadOnlyArray(TValue[] array) { m_array = array; }

        public int Count => m_array?.Length ?? 0;

        /// <summary>
        /// Out-of-range indexes throw array exceptions here; InputSystem throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => m_array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return m_array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
