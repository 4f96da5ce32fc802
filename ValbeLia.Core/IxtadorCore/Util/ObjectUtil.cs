namespace ValbeLia.IxtadorCore.Util
{
    public static class ObjectUtil
    {
        /// <summary>
        /// Combines the hash codes of the values in order; a null value counts as 0.
        /// </summary>
        public static int CalculateHashCode(params object[] values)
        {
            unchecked
            {
                int hashCode = 17;
                foreach (var value in values)
                {
                    hashCode = hashCode * 31 + (value == null ? 0 : value.GetHashCode());
                }
                return hashCode;
            }
        }
    }
}
