/*
 * Creates a SimpleActionItem, fills it from an ActionItem through
 * ReflectionHelper.SetObjectWithObject, and returns the new object.
 */
using Prilalio.Utils;
using Quicker.Common;

namespace TalbeTor
{
    public static class ActionItemHelper
    {
        public static SimpleActionItem ToSimpleActionItem(this ActionItem actionItem)
        {
            SimpleActionItem simple = new SimpleActionItem();
            ReflectionHelper.SetObjectWithObject(simple, actionItem,false);
            return simple;
        }
    }
}
