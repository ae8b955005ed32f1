/*
 * Static registry of modules, filled with the DeviceInfo instance when the class is first used.
 */
using SelbeRia.Modules;
using System.Collections.Generic;

namespace SelbeRia
{
    public static class ModuleList
    {
        static List<ModuleBase> list = new List<ModuleBase>();
        /// <summary>
        /// Runs once before List is first read, so the list is never empty.
        /// </summary>
        static ModuleList()
        {
            list.Add(DeviceInfo.GetInstance());
        }

        public static List<ModuleBase> List { get { return list; } }

    }
}
