// Stand-in for part of the AMP host SDK (ModuleShared): the extension methods the parts call.
using System;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class Extensions
    {
        public static T UnwrapTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();
    }
}
