/*
 * One shared instance of the empty registry contract, exposed as its interface.
 */
using Torritix.Client.Framework.Common.Interfaces;

namespace Torritix.Client.Framework.Common
{
    public sealed class RegistryWrapper : IRegistryWrapper
    {
        public static IRegistryWrapper LocalMachine { get; } = new RegistryWrapper();
    }
}
