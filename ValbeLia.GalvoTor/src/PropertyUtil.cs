/*
 * Returns the name of the property picked out by a lambda, for example x => x.Name, by delegating
 * to TypeUtil.
 */
using System;
using System.Linq.Expressions;
using ValbeLia.IxtadorCore.Util;

namespace ValbeLia.GalvoTor
{
    public class PropertyUtil
    {
        public static string GetPropertyName<TType>(Expression<Func<TType, object>> propertyExpression)
        {
            return TypeUtil.GetPropertyName(propertyExpression);
        }
    }
}
