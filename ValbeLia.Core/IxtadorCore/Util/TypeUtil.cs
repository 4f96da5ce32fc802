using System;
using System.Linq.Expressions;

namespace ValbeLia.IxtadorCore.Util
{
    public static class TypeUtil
    {
        /// <summary>
        /// The name of the member that the lambda reads, e.g. "IsEnabled" for x => x.IsEnabled; a
        /// value-type member's conversion to object is looked through.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T, object>> propertyExpression)
        {
            var body = propertyExpression.Body;
            var conversion = body as UnaryExpression;
            if (conversion != null && conversion.NodeType == ExpressionType.Convert)
            {
                body = conversion.Operand;
            }
            return ((MemberExpression)body).Member.Name;
        }
    }
}
