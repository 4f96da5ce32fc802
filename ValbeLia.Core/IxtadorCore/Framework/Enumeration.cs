using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValbeLia.IxtadorCore.Framework
{
    /// <summary>
    /// A class-based enumeration: each value is a static instance of T named by a moniker. Values
    /// are kept in the order they are created, and two values may share a moniker.
    /// </summary>
    public abstract class Enumeration<T> where T : Enumeration<T>
    {
        private static readonly List<T> values = new List<T>();

        protected Enumeration(string moniker)
        {
            Moniker = moniker;
            values.Add((T)this);
        }

        public string Moniker { get; private set; }

        /// <summary>
        /// The first value T declares.
        /// </summary>
        public static T DefaultValue
        {
            get { return Values.First(); }
        }

        /// <summary>
        /// The first value with the given moniker, or null when there is none.
        /// </summary>
        public static T Convert(string moniker)
        {
            return Values.FirstOrDefault(value => value.Moniker == moniker);
        }

        public override string ToString()
        {
            return Moniker;
        }

        private static List<T> Values
        {
            get
            {
                // T's static fields create the values; make sure they have run.
                RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
                return values;
            }
        }
    }
}
