/*
 * Marks a plugin class; PluginManager loads only classes that carry it and checks for duplicates
 * by Id.
 */
using System;

namespace Torritix.Client.Framework.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginInfo : Attribute
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Id { get; set; }
    }
}
