/*
 * Abstract base holding a config entry's local value and a synchronization flag that defaults to
 * true.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    abstract class OwnConfigEntryBase
    {
        public object LocalBaseValue;
        public bool SynchronizedConfig = true;

        public abstract ConfigEntryBase BaseConfig { get; }
    }
}
