/*
 * Wraps a JToken in a given JTokenWrapper subtype by invoking, through Activator, that subtype's
 * constructor with the token.
 */
using Newtonsoft.Json.Linq;
using System;
namespace TalbeTor
{
    #region helper
    public static class JTokenHelper
    {
        /// <summary>
        /// 将 JToken 包装为指定的 JTokenWrapper 类型
        /// </summary>
        public static T ToWrapper<T>(this JToken token) where T : JTokenWrapper
        {
            return (T)Activator.CreateInstance(typeof(T), token);
        }
    }
    #endregion
}
