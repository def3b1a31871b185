/*
 * Declares the contracts the security wrapper uses to reach its host: per-frame updates, logging,
 * string storage and the bundle of services the host supplies.
 */
using DalviRel.Security.Core;

namespace DalviRel.Security.Interfaces
{
    public interface IUpdatable
    {
        void Update();
    }

    public interface ILogger
    {
        void Log(string message);
        void LogError(string message);
        void LogWarning(string message);
    }

    public interface ISaver
    {
        string GetString(string key);
        /// <summary>
        /// Start relies on this form and treats an empty result as a missing client ID.
        /// </summary>
        string GetString(string key, string defaultValue);
        void SetString(string key, string value);
    }

    /// <summary>
    /// What the host application hands the security wrapper.
    /// </summary>
    public interface ISecurityWrapperService
    {
        ILogger Logger { get; }
        ISaver Saver { get; }
        NetworkState NetworkState { get; }
        string PersistentDataPath { get; }
        DebugData DebugData { get; }
        Options Options { get; }
    }
}
