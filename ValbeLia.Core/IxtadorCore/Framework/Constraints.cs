/*
 * Tests of a single value. IConstraint is the test, and MustEqual accepts one fixed value.
 * MustEqualOneOf accepts any member of a list copied when it is built, so later changes to the
 * source collection have no effect.
 */
using System.Collections.Generic;

namespace ValbeLia.IxtadorCore.Framework.Constraints
{
    public interface IConstraint<T>
    {
        bool IsSatisfiedBy(T value);
    }

    public class MustEqual<T> : IConstraint<T>
    {
        private readonly T expectedValue;

        public MustEqual(T expectedValue)
        {
            this.expectedValue = expectedValue;
        }

        public bool IsSatisfiedBy(T value)
        {
            // This is the static object.Equals, so two nulls match.
            return Equals(expectedValue, value);
        }
    }

    /// <summary>
    /// Satisfied by any of the given values, null included when it is one of them.
    /// </summary>
    public class MustEqualOneOf<T> : IConstraint<T>
    {
        private readonly List<T> allowedValues;

        public MustEqualOneOf(IEnumerable<T> allowedValues)
        {
            this.allowedValues = new List<T>(allowedValues);
        }

        public bool IsSatisfiedBy(T value)
        {
            return allowedValues.Contains(value);
        }
    }
}
